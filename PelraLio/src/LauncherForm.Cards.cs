/*
 * Paints the launcher's two server cards, the news panel with its checkboxes and GM chip, and the
 * small vector icons they share. The drawing reads form state (mainOn, pvpOn, testOn, players,
 * hot, pressed, hoverRow, news) and does not change it, so it can be repeated on any repaint.
 * Every helper that switches on anti-aliasing saves the current smoothing mode and puts it back
 * before it returns, so text drawn afterwards keeps the caller's mode. Clip, transform and
 * text-hint changes are bracketed by Graphics.Save and Restore. Hover and press looks come from
 * comparing hot and pressed with fixed region names such as "card1".
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Windows.Forms;

namespace PelraLio
{
    public partial class LauncherForm : Form
    {
        // ---- custom painters
        /// <summary>
        /// Draws the hover glow and pressed shade on a hexagonal button plate.
        /// </summary>
        void PlateState(Graphics g, Rectangle r, bool hov, bool down)
        {
            // hover: soft glow rings around the hexagon edges
            if (hov && !down)
            {
                var sm = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Four rings run from 4 px outside the plate in to 1 px outside. The alpha
                // 22*(5-i) gives 22 on the outermost ring and 88 on the innermost, so the glow
                // fades outward.
                for (int i = 4; i >= 1; i--)
                {
                    using (var gp = Hex(Rectangle.Inflate(r, i, i)))
                    using (var p = new Pen(Color.FromArgb(22 * (5 - i), 255, 214, 120), 2f))
                        g.DrawPath(p, gp);
                }
                g.SmoothingMode = sm;
                // After the rings, a light cream wash brightens the plate itself.
                TintPlate(g, r, Color.FromArgb(46, 255, 240, 200));
            }
            // pressed: darken the whole plate
            if (down)
                TintPlate(g, r, Color.FromArgb(70, 0, 0, 0));
        }

        // 6-point hexagon plate inside the given bounds
        static GraphicsPath Hex(Rectangle r)
        {
            // The slanted end is 14 px wide, capped at half the height so a short rectangle still
            // makes a hexagon; SEL1 is 44 high, so dx is 14. The points sit 3 px inside the top
            // and bottom and 2 px inside the sides, so the outline stays within r.
            int dx = Math.Min(14, r.Height / 2);
            var gp = new GraphicsPath();
            gp.AddPolygon(new[] {
                new Point(r.X + dx, r.Y + 3), new Point(r.Right - dx, r.Y + 3),
                new Point(r.Right - 2, r.Y + r.Height / 2), new Point(r.Right - dx, r.Bottom - 3),
                new Point(r.X + dx, r.Bottom - 3), new Point(r.X + 2, r.Y + r.Height / 2) });
            // The caller owns the returned path and must dispose it, as PlateState does with
            // using.
            return gp;
        }

        /// <summary>
        /// A small players icon: a dimmed figure behind a solid one,
        /// each drawn as a head circle plus a shoulder arc.
        /// </summary>
        static void People(Graphics g, int x, int y, Color c)
        {
            // From (x,y) the icon covers about 21 by 23 px. The dimmed back figure is drawn first
            // so the solid front figure overlaps it.
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var dim = new SolidBrush(Color.FromArgb(150, c)))
            {
                g.FillEllipse(dim, x + 11, y + 1, 7, 7);
                g.FillPie(dim, x + 8, y + 9, 13, 12, 180, 180);
            }
            using (var solid = new SolidBrush(c))
            {
                g.FillEllipse(solid, x + 3, y + 2, 8, 8);
                g.FillPie(solid, x, y + 11, 14, 12, 180, 180);
            }
            g.SmoothingMode = sm;
        }

        void GlowFrame(Graphics g, Rectangle r, Color c)
        {
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Ten rounded outlines, inset i px, with a corner size of max(4, 16-i). Alpha is
            // c.A*((10-i)/10)^2.2: with c.A 200 the outer ring (i=0) gets 200, i=5 about 43 and
            // i=9 about 1, a fast fade toward the inside.
            for (int i = 9; i >= 0; i--)
            {
                using (var gp = RoundRect(new RectangleF(r.X + i, r.Y + i, r.Width - 2 * i, r.Height - 2 * i), Math.Max(4, 16 - i)))
                using (var p = new Pen(Color.FromArgb((int)(c.A * Math.Pow((10 - i) / 10.0, 2.2)), c), 2f))
                    g.DrawPath(p, gp);
            }
            g.SmoothingMode = sm;
        }

        void DrawClassicCard(Graphics g)
        {
            bool sel = Sel() == 0;
            if (sel)
            {
                // keep the glow inside the card
                var state = g.Save();
                // The outer ring lies 6 px inside the card, and its 2 px pen covers 5 to 7 px
                // inside. Clipping at 5 px keeps that stroke off the card border.
                g.SetClip(Rectangle.Inflate(CARD1, -5, -5));
                GlowFrame(g, Rectangle.Inflate(CARD1, -6, -6), Color.FromArgb(200, 255, 214, 120));
                // Restoring drops the clip, so the pill and button below are drawn unclipped.
                g.Restore(state);
            }
            string label; string count = null; string countTail = null;
            Color lc = Cream; Color cc = OnText;
            // mainOn has three states: null until a probe result arrives, then true or false.
            if (mainOn == null) { label = "กำลังตรวจสอบเซิฟ..."; lc = Grey; }
            else if (mainOn == true)
            {
                // "#,0" groups thousands, so 12345 shows as 12,345. A negative players value means
                // there is no count, and the bare label takes the online colour instead.
                if (players >= 0) { label = "ออนไลน์"; count = players.ToString("#,0"); countTail = "คน"; }
                else { label = "ออนไลน์"; lc = OnText; }
                // The web suffix is joined to an existing tail with a space, or stands alone when
                // no count is shown.
                if (mainWeb) countTail = (countTail == null ? "" : countTail + " ") + "(ผ่านเว็บ)";
            }
            else { label = "ปิดปรับปรุง"; lc = OffText; }
            DrawPill(g, PILL1, mainOn == true ? OnText : (mainOn == false ? OffText : Grey), label, lc, count, cc, countTail);

            // down needs the pointer still over the button, so dragging off a pressed button shows
            // it unpressed.
            bool hov = hot == "card1", down = pressed == "card1" && hov;
            PlateState(g, SEL1, hov, down);
            // Rectangle is a struct, so r is a copy and the 1 px press offset leaves SEL1
            // unchanged.
            var r = SEL1; if (down) r.Offset(1, 1);
            string txt = sel ? "เลือกอยู่" : "เลือกเซิฟ";
            Outlined(g, txt, fSel, r, Color.FromArgb(255, 248, 226), Color.FromArgb(92, 40, 0), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Centred text starts at centre minus half its width; the 12 px tick placed 20 px
            // before that leaves an 8 px gap.
            if (sel) CheckMark(g, r.X + r.Width / 2 - TextWidth(g, txt, fSel) / 2 - 20, r.Y + r.Height / 2 - 6, Color.FromArgb(90, 40, 0), 2.4f);
        }

        void DrawPill(Graphics g, Rectangle r, Color iconCol, string label, Color labelCol, string count, Color countCol, string tail)
        {
            int labelW = TextWidth(g, label, fPill), countW = count == null ? 0 : TextWidth(g, count, fCount), tailW = tail == null ? 0 : TextWidth(g, tail, fPill);
            // The width is a 20 px dot slot, the label, then 8 px plus each optional piece. With
            // label 60, count 30 and tail 40 the total is 166, so in PILL1 (228 wide) drawing
            // starts 31 px in.
            int total = 20 + labelW + (count != null ? 8 + countW : 0) + (tail != null ? 8 + tailW : 0);
            int x = r.X + (r.Width - total) / 2, y = r.Y + r.Height / 2;
            StatusDot(g, x + 6, y, iconCol);
            x += 20;
            TextRenderer.DrawText(g, label, fPill, new Rectangle(x, r.Y, labelW + 2, r.Height), labelCol, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // x moves on by labelW+8 even when there is no count, which gives the same 8 px gap
            // that total counted for the tail.
            x += labelW + 8;
            // The count is outlined, and like the other pieces its box gets 2 px of slack beyond
            // the measured width.
            if (count != null) { Outlined(g, count, fCount, new Rectangle(x, r.Y, countW + 2, r.Height), countCol, Color.FromArgb(0, 40, 0), TextFormatFlags.VerticalCenter); x += countW + 8; }
            if (tail != null) TextRenderer.DrawText(g, tail, fPill, new Rectangle(x, r.Y, tailW + 2, r.Height), Cream, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        static void CheckMark(Graphics g, int x, int y, Color c, float w)
        {
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(p, new[] { new Point(x, y + 6), new Point(x + 4, y + 10), new Point(x + 12, y) });
            g.SmoothingMode = sm;
        }

        // fills the hexagon plate with a translucent tint
        static void TintPlate(Graphics g, Rectangle r, Color c)
        {
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var gp = new GraphicsPath())
            {
                // Same six points as Hex, built inline, so the tint fills exactly the outline that
                // the hover rings trace.
                int d = Math.Min(14, r.Height / 2);
                gp.AddPolygon(new[] { new Point(r.X + d, r.Y + 3), new Point(r.Right - d, r.Y + 3),
                    new Point(r.Right - 2, r.Y + r.Height / 2), new Point(r.Right - d, r.Bottom - 3),
                    new Point(r.X + d, r.Bottom - 3), new Point(r.X + 2, r.Y + r.Height / 2) });
                using (var b = new SolidBrush(c)) g.FillPath(b, gp);
            }
            g.SmoothingMode = sm;
        }

        void DrawPvpCard(Graphics g)
        {
            // When PvpUsable() is true, the open card replaces the whole waiting face.
            if (PvpUsable()) { DrawPvpOpen(g); return; }
            int tw = TextWidth(g, "รอเปิด", fPill);
            // tw+26 is the 16 px clock plus a 10 px gap, centred as one unit in PILL2.
            int x = PILL2.X + (PILL2.Width - (tw + 26)) / 2, y = PILL2.Y + PILL2.Height / 2;
            var sm0 = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(Gold, 2f))
            {
                // Clock face with two hands drawn from its centre at (x+8, y).
                g.DrawEllipse(p, x, y - 8, 16, 16);
                g.DrawLine(p, x + 8, y, x + 8, y - 5);
                g.DrawLine(p, x + 8, y, x + 12, y + 2);
            }
            g.SmoothingMode = sm0;
            TextRenderer.DrawText(g, "รอเปิด", fPill, new Rectangle(x + 26, PILL2.Y, tw + 2, PILL2.Height), Gold, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The waiting face has no hover or press handling; the plate just gets a fixed dark
            // tint.
            TintPlate(g, SEL2, Color.FromArgb(120, 30, 20, 20));
            Outlined(g, "ติดตามเร็วๆ นี้", fSel, SEL2, Color.FromArgb(235, 215, 205), Color.FromArgb(60, 8, 6), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // tilted ribbon, clipped to the card area
            var state = g.Save();
            // Set inside the saved state, so the Restore below also undoes it.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The clip has the same left, top and right as PVPFACE but reaches down to y 440, so
            // the ribbon stays within the card.
            g.SetClip(Rectangle.FromLTRB(512, 197, 831, 440));
            // After the translate and rotate, (0,0) is (786,236) and the x-axis turns 40 degrees
            // clockwise on screen.
            g.TranslateTransform(786, 236); g.RotateTransform(40);
            // Centred on the origin, so the ribbon pivots around its own middle.
            var ribbon = new Rectangle(-80, -12, 160, 24);
            using (var b = new LinearGradientBrush(ribbon, Color.FromArgb(235, 200, 40, 30), Color.FromArgb(235, 110, 10, 8), LinearGradientMode.Vertical))
                g.FillRectangle(b, ribbon);
            using (var p2 = new Pen(Gold, 1.5f)) { g.DrawLine(p2, ribbon.X, ribbon.Y + 1, ribbon.Right, ribbon.Y + 1); g.DrawLine(p2, ribbon.X, ribbon.Bottom - 2, ribbon.Right, ribbon.Bottom - 2); }
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (var b = new SolidBrush(Color.FromArgb(255, 240, 200)))
                g.DrawString("รอเปิด", fBtn, b, new RectangleF(ribbon.X, ribbon.Y + 1, ribbon.Width, ribbon.Height), sf);
            // Brings back the clip, transform, smoothing mode and text rendering hint from before
            // the ribbon.
            g.Restore(state);
        }

        void DrawPvpOpen(Graphics g)
        {
            bool sel = Sel() == 2;
            if (sel)
            {
                var state = g.Save();
                g.SetClip(Rectangle.Inflate(CARD2, -5, -5));
                // Same glow and clip scheme as the classic card, with a warmer colour at alpha
                // 220.
                GlowFrame(g, Rectangle.Inflate(CARD2, -6, -6), Color.FromArgb(220, 255, 150, 70));
                g.Restore(state);
            }
            string label; Color lc = Cream;
            // pvpOn follows the same null, true and false states as mainOn.
            if (pvpOn == null) { label = "กำลังตรวจสอบเซิฟ..."; lc = Grey; }
            else if (pvpOn == true) { label = "ออนไลน์"; lc = OnText; }
            else { label = "ปิดอยู่"; lc = OffText; }
            // The PvP pill has no player count and no tail.
            DrawPill(g, PILL2, pvpOn == true ? OnText : (pvpOn == false ? OffText : Grey), label, lc, null, OnText, null);

            bool selHot = hot == "card2", selDown = pressed == "card2" && selHot;
            PlateState(g, SEL2, selHot, selDown);
            var r = SEL2; if (selDown) r.Offset(1, 1);
            string txt = sel ? "เลือกอยู่" : "เลือกเซิฟ";
            Outlined(g, txt, fSel, r, Color.FromArgb(255, 248, 226), Color.FromArgb(92, 12, 0), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (sel) CheckMark(g, r.X + r.Width / 2 - TextWidth(g, txt, fSel) / 2 - 20, r.Y + r.Height / 2 - 6, Color.FromArgb(255, 226, 150), 2.4f);
        }

        // ================================================================ news
        void DrawNews(Graphics g)
        {
            // small document icon before the heading
            var sm = g.SmoothingMode;
            // sm holds the caller's mode and is restored after the icon and after each row bullet.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new LinearGradientBrush(new Rectangle(ROW_X0, 457, 13, 15), Color.FromArgb(255, 226, 140), Color.FromArgb(190, 120, 30), LinearGradientMode.Vertical))
                g.FillRectangle(b, ROW_X0, 457, 13, 15);
            using (var p = new Pen(Color.FromArgb(120, 60, 10), 1f))
            {
                g.DrawRectangle(p, ROW_X0, 457, 13, 15);
                g.DrawLine(p, 163, 462, 170, 462); g.DrawLine(p, 163, 465, 170, 465); g.DrawLine(p, 163, 468, 168, 468);
            }
            g.SmoothingMode = sm;
            Outlined(g, "ประกาศข่าวสาร", fHead, new Rectangle(180, 455, 140, 18), Color.FromArgb(255, 210, 90), Color.FromArgb(30, 14, 2), TextFormatFlags.VerticalCenter);

            // The GM chip appears only while gmMode is on.
            if (gmMode) DrawGmChip(g);
            DrawAuto(g);
            bool h = hot == "patch";
            // Hovering underlines the link; the font is created for this draw and disposed at
            // once.
            using (var f = Program.F(fNews, h ? FontStyle.Underline : 0))
                TextRenderer.DrawText(g, "โหลดแพตช์เอง", f, PATCH, h ? NewsHover : NewsText, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The two end colours here are replaced by the four-stop InterpolationColors below.
            using (var b = new LinearGradientBrush(new Rectangle(158, 474, 662, 2), Color.FromArgb(0, 214, 168, 80), Color.FromArgb(0, 214, 168, 80), LinearGradientMode.Horizontal))
            {
                // Transparent at both ends, opaque gold from 15% to 85%, so the rule fades in and
                // out.
                b.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, 214, 168, 80), Color.FromArgb(220, 240, 196, 100), Color.FromArgb(220, 240, 196, 100), Color.FromArgb(0, 214, 168, 80) }, Positions = new[] { 0f, 0.15f, 0.85f, 1f } };
                // Only the top 1 px of the 2 px brush rectangle is filled.
                g.FillRectangle(b, 158, 474, 662, 1);
            }

            // Every row slot is laid out even past the last item, so the dividers form a fixed
            // grid; the continue skips content for empty slots.
            for (int i = 0; i < ROWS; i++)
            {
                int y = ROW_Y + i * ROW_H;
                // A divider goes above each row except the first.
                if (i > 0) using (var p = new Pen(Color.FromArgb(40, 120, 140, 170))) g.DrawLine(p, ROW_X0, y, ROW_X1, y);
                if (i >= news.Count) continue;

                var cc = i == hoverRow ? NewsHover : NewsText;
                if (i == hoverRow)
                    using (var b = new LinearGradientBrush(new Rectangle(ROW_X0, y, ROW_X1 - ROW_X0, ROW_H), Color.FromArgb(70, 214, 150, 60), Color.FromArgb(10, 214, 150, 60), LinearGradientMode.Horizontal))
                        g.FillRectangle(b, 158, y + 1, 662, 13);

                // The bullet is a 10 by 10 diamond centred on y+7, with a gold-to-red vertical
                // gradient.
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int by = y + 7;
                using (var b = new LinearGradientBrush(new Rectangle(163, by - 5, 9, 11), Color.FromArgb(255, 220, 110), Color.FromArgb(220, 60, 20), LinearGradientMode.Vertical))
                    g.FillPolygon(b, new[] { new Point(167, by - 5), new Point(172, by), new Point(167, by + 5), new Point(162, by) });
                g.SmoothingMode = sm;

                // A date is shown in brackets; with none, d is empty and no date text is drawn.
                string d = string.IsNullOrEmpty(news[i].date) ? "" : "[ " + news[i].date + " ]";
                int dateW = TextWidth(g, d, fNews) + 2;
                // The title width is 638 minus the date width minus 14; a dateW of 90 leaves 534
                // px, and longer titles end in an ellipsis.
                TextRenderer.DrawText(g, news[i].title ?? "", fNews, new Rectangle(ROW_X0 + 20, y, 638 - dateW - 14, ROW_H), cc, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The date is right-aligned in a box ending at ROW_X1, so dates line up on the
                // right edge.
                if (d.Length > 0) TextRenderer.DrawText(g, d, fNews, new Rectangle(ROW_X1 - dateW, y, dateW + 2, ROW_H), i == hoverRow ? NewsHover : DateText, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        void Box(Graphics g, Rectangle box, bool on, Color edge)
        {
            using (var b = new SolidBrush(Color.FromArgb(30, 24, 20))) g.FillRectangle(b, box);
            using (var p = new Pen(edge)) g.DrawRectangle(p, box);
            // The tick is drawn from the box's top-left corner plus 1 px and fills most of the 11
            // px box.
            if (on) CheckMark(g, box.X + 1, box.Y, Color.FromArgb(255, 210, 90), 2f);
        }

        void DrawAuto(Graphics g)
        {
            bool h = hot == "auto";
            // An 11 px box centred in AUTO's 18 px height starts (18-11)/2 = 3 px down.
            var box = new Rectangle(AUTO.X + 1, AUTO.Y + (AUTO.Height - 11) / 2, 11, 11);
            // The box edge turns to the hover colour together with the label.
            Box(g, box, autoUpd, h ? NewsHover : GoldDim);
            TextRenderer.DrawText(g, "อัปเดตอัตโนมัติ", fNews, new Rectangle(box.Right + 6, AUTO.Y, AUTO.Right - box.Right - 6, AUTO.Height), h ? NewsHover : NewsText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // amber "GM only" chip ------------------------------------------------
        void DrawGmChip(Graphics g)
        {
            var chip = GMCHIP;
            bool h = hot == "gm";
            var sm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var gp = RoundRect(new RectangleF(chip.X + 0.5f, chip.Y + 0.5f, chip.Width - 1, chip.Height - 1), 6))
            {
                // testSrv picks the red gradient with a thicker border; otherwise the chip is dark
                // brown with a 1 px border.
                using (var br = new LinearGradientBrush(chip, testSrv ? Color.FromArgb(190, 40, 26) : Color.FromArgb(54, 30, 26), testSrv ? Color.FromArgb(100, 10, 6) : Color.FromArgb(26, 14, 12), LinearGradientMode.Vertical))
                    g.FillPath(br, gp);
                using (var p = new Pen(h ? Color.FromArgb(255, 230, 150) : Color.FromArgb(214, 168, 80), testSrv ? 1.6f : 1f))
                    g.DrawPath(p, gp);
            }
            g.SmoothingMode = sm;

            var box = new Rectangle(chip.X + 6, chip.Y + 3, 11, 11);
            // The checkbox mirrors testSrv, not gmMode.
            Box(g, box, testSrv, Color.FromArgb(214, 168, 80));
            // The status text follows testOn's three states; the web note is added only when the
            // test server is up through the web.
            string st = testOn == null ? "กำลังตรวจ..." : (testOn == true ? (testWeb ? "ออนไลน์ (ผ่านเว็บ)" : "ออนไลน์") : "ปิดอยู่");
            Color ac = testOn == null ? Grey : (testOn == true ? OnText : OffText);
            const string lbl = "เซิฟทดสอบ (GM)";
            int lw = TextWidth(g, lbl, fBar);
            TextRenderer.DrawText(g, lbl, fBar, new Rectangle(box.Right + 6, chip.Y, lw + 2, chip.Height), Cream, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (var sb = new SolidBrush(ac))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The label box ends at box.Right+8+lw, so the 6 px dot sits 6 px after it, and
                // the status text starts 4 px after the dot.
                g.FillEllipse(sb, box.Right + 14 + lw, chip.Y + 6, 6, 6);
                g.SmoothingMode = sm;
            }
            // The status text fills the rest of the chip up to 4 px from its right edge and ends
            // in an ellipsis when too long.
            TextRenderer.DrawText(g, st, fBar, new Rectangle(box.Right + 24 + lw, chip.Y, chip.Right - (box.Right + 24 + lw) - 4, chip.Height), ac, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
