/*
 * Paints the launcher's lower controls onto a supplied Graphics: the status/progress bar, the
 * three navigation buttons, the play button, the minimize and close discs and the mode banner.
 * DrawBar turns barMode, progress, serverOn and the update flags into a fill fraction and colour
 * pair, then animates the fill with a shine driven by Phase and a sweep band at sweep. It finishes
 * by drawing the status text in two colours split at the fill edge. DrawPlay labels itself through
 * PlayText, which maps launcher state to a label by checking conditions in a fixed priority order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PelraLio {
public partial class LauncherForm : Form {
    void DrawBar(Graphics g) {
        SmoothingMode mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Grows BAR by half a pixel on each side, so the rounded frame and its 1.6 px gradient
        // outline sit just outside the bar rectangle.
        RectangleF outer = new RectangleF(BAR.X - 0.5f, BAR.Y - 0.5f, BAR.Width + 1, BAR.Height + 1);
        using (GraphicsPath cap = RoundRect(outer, 8)) {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(18, 10, 8)))
                g.FillPath(b, cap);
            using (LinearGradientBrush gb = new LinearGradientBrush(Rectangle.Inflate(BAR, 1, 1), Color.FromArgb(255, 226, 140),
                        Color.FromArgb(150, 90, 20), LinearGradientMode.Vertical))
            using (Pen p = new Pen(gb, 1.6f))
                g.DrawPath(p, cap);
        }
        // f is the fill area, 3 px inside BAR on every side. The fill, shine and sweep are all
        // placed relative to it.
        Rectangle f = Rectangle.Inflate(BAR, -3, -3);
        using (Pen inner = new Pen(Color.FromArgb(120, 150, 20, 10), 1f))
            g.DrawRectangle(inner, Rectangle.Inflate(BAR, -2, -2));

        // fill fraction and colours: gold = working/ready, red = failure
        double fill = -1;
        Color c1 = Color.FromArgb(255, 238, 150), c2 = Color.FromArgb(200, 112, 18);
        // A fill of -1 means no fill is drawn. Progress is clamped, so a progress of 1.3 fills
        // exactly 1.
        if (barMode == BarMode.Progress) { fill = Math.Max(0, Math.Min(1, progress)); }
        else if (barMode == BarMode.Error || (barMode == BarMode.Ready && serverOn == false)) {
            fill = 1; c1 = Color.FromArgb(230, 70, 50); c2 = Color.FromArgb(130, 14, 8);
        } else if (barMode == BarMode.Ready && (serverOn == true || updateFailed || skipped)) fill = 1;

        if (fill > 0) {
            // With f.Width 600 and fill 0.25, seg is 150 px.
            int seg = (int)Math.Round(f.Width * fill);
            if (seg > 0) {
                // The width is at least f.Height, so the rounded shape built with f.Height is
                // never narrower than it is tall. With seg 4 and height 14, the shape is 14 px
                // wide.
                RectangleF rr = new RectangleF(f.X, f.Y, Math.Max(seg, (float)f.Height), f.Height);
                using (GraphicsPath cap = RoundRect(rr, f.Height)) {
                    // The brush spans the whole fill area plus 1 px above and below, so the
                    // gradient does not change as the fill grows.
                    using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(f.X, f.Y - 1, f.Width, f.Height + 2), c1, c2, LinearGradientMode.Vertical)) {
                        // Four stops run from c1, through the average of c1 and c2, then c2, to c2
                        // darkened by 15% at the bottom edge.
                        lb.InterpolationColors = new ColorBlend {
                            Colors = new Color[] { c1, Color.FromArgb((c1.R + c2.R) / 2, (c1.G + c2.G) / 2, (c1.B + c2.B) / 2), c2, ControlPaint.Dark(c2, 0.15f) },
                            Positions = new float[] { 0, 0.45f, 0.8f, 1 }
                        };
                        g.FillPath(lb, cap);
                    }
                    // Clipping to the fill shape keeps the 3 px gloss strip and the shine inside
                    // it. The Restore below also removes this clip.
                    var st = g.Save(); g.SetClip(cap);
                    using (SolidBrush gl = new SolidBrush(Color.FromArgb(80, 255, 255, 255)))
                        g.FillRectangle(gl, rr.X, rr.Y, rr.Width, 3);
                    // traveling shine
                    float sx = (float)((Phase * 260) % (rr.Width + 220)) - 110;
                    using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(rr.X + sx, rr.Y, 110, rr.Height), Color.FromArgb(0, 255, 255, 230), Color.FromArgb(130, 255, 255, 230), LinearGradientMode.Horizontal)) {
                        // Peak opacity sits at the band's centre and fades to clear at both sides.
                        lb.SetBlendTriangularShape(0.5f);
                        g.FillRectangle(lb, rr.X + sx, rr.Y, 110, rr.Height);
                    }
                    g.Restore(st);
                }
            }
        }
        // working-state sweep highlight over the unfilled part (row-scanning feel)
        if (ShowSweep()) {
            // The band is 160 px wide and ends at sweep. It is clamped to the bar, and skipped
            // when it lies wholly off either end. The brush below uses the unclamped band, so the
            // taper keeps its shape when cut.
            int x0 = Math.Max(0, sweep - 160), x1 = Math.Min(f.Width, sweep);
            // With sweep 100 and f.Width 600, the drawn band is 0 to 100 while the brush starts at
            // f.X - 60.
            if (x1 > x0) {
                Rectangle sw = new Rectangle(f.X + x0, f.Y, x1 - x0, f.Height);
                using (LinearGradientBrush lb = new LinearGradientBrush(
                           new Rectangle(f.X + sweep - 160, f.Y, 160, f.Height),
                           Color.FromArgb(0, 255, 200, 90), Color.FromArgb(170, 255, 210, 110), LinearGradientMode.Horizontal)) {
                    lb.SetBlendTriangularShape(0.6f);
                    g.FillRectangle(lb, sw);
                }
            }
        }
        // Smoothing is restored before the text, which sets its own rendering hint.
        g.SmoothingMode = mode;

        // Only Progress mode shows a percentage. speedText follows it after three spaces when
        // non-empty.
        string pct = barMode == BarMode.Progress
            ? (100 * Math.Max(0, Math.Min(1, progress))).ToString("0") + "%" + (speedText.Length > 0 ? "   " + speedText : "")
            : "";
        // With no percentage, pw is 0, the status text gets the full width less 24 px, and the
        // percent box has no width.
        int pw = pct.Length == 0 ? 0 : TextWidth(g, pct, fBarBig);
        // The status text gives up the percent width plus 14 px, so it ends in an ellipsis instead
        // of running into the percentage.
        Rectangle textBox = new Rectangle(BAR.X + 12, BAR.Y, BAR.Width - 24 - (pw > 0 ? pw + 14 : 0), BAR.Height);
        // The percent box is right-aligned 12 px from the bar's right edge.
        Rectangle pctBox = new Rectangle(BAR.Right - 12 - pw, BAR.Y, pw + 2, BAR.Height);
        // Uses the same rounding as seg, so the colour change in the text lines up with the fill
        // edge. With no fill, all text takes the off-fill colour.
        int splitX = fill > 0 ? f.X + (int)Math.Round(f.Width * fill) : f.X;
        bool redFill = barMode == BarMode.Error ||
                          (barMode == BarMode.Ready && serverOn == false);
        // The saved state is restored at the end, undoing both the clips and the
        // TextRenderingHint.
        var st2 = g.Save();                               // contrast-swap the text over the fill edge
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        Color onFillC = redFill ? Color.FromArgb(255, 236, 226) : Color.FromArgb(60, 24, 0);
        Color offFillC = statusColor == ErrorText ? Color.FromArgb(255, 150, 125) : Color.FromArgb(250, 238, 214);
        using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap) {
                   LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }) {
            using (SolidBrush onFill = new SolidBrush(onFillC)) using (SolidBrush offFill = new SolidBrush(offFillC)) {
                RectangleF tr = new RectangleF(textBox.X, textBox.Y + 1, textBox.Width, textBox.Height);
                // Widened 4 px on each side so the percentage is not cut to an ellipsis.
                RectangleF pr = new RectangleF(pctBox.X - 4, pctBox.Y + 1, pctBox.Width + 8, pctBox.Height);
                // Each string is drawn twice, once clipped left of splitX in the on-fill colour
                // and once clipped right of it in the off-fill colour. A glyph crossing the edge
                // shows in both colours.
                g.SetClip(Rectangle.FromLTRB(BAR.X, BAR.Y, splitX, BAR.Bottom));
                g.DrawString(statusText, fBarBig, onFill, tr, sf);
                if (pw > 0) g.DrawString(pct, fBarBig, onFill, pr, sf);
                g.SetClip(Rectangle.FromLTRB(splitX, BAR.Y, BAR.Right, BAR.Bottom));
                g.DrawString(statusText, fBarBig, offFill, tr, sf);
                if (pw > 0) g.DrawString(pct, fBarBig, offFill, pr, sf);
            }
        }
        g.Restore(st2);
    }

    // 3 nav buttons: plate + outlined label
    void DrawButtons(Graphics g) {
        // Each button is keyed by a name that is compared with hot and pressed.
        foreach (var kv in new KeyValuePair<string, Rectangle>[] { new KeyValuePair<string, Rectangle>("home", HOME),
                     new KeyValuePair<string, Rectangle>("reg", REG), new KeyValuePair<string, Rectangle>("manage", MANAGE) }) {
            var r = kv.Value;
            // A button shows as down only while it is also hovered, so dragging off a pressed
            // button draws it unpressed.
            bool hov = hot == kv.Key, down = hov && pressed == kv.Key;
            PlateState(g, r, hov, down);
            string text = kv.Key == "home" ? "หน้าแรก" : kv.Key == "reg" ? "สมัครสมาชิก" : "จัดการเกม";
            // Each label starts at a fixed x and is centred in the span ending 9 px before the
            // plate's right edge.
            int tx = kv.Key == "home" ? 204 : kv.Key == "reg" ? 349 : 501;
            Rectangle lr = new Rectangle(tx, r.Y, r.Right - 9 - tx, r.Height);
            if (down) lr.Offset(1, 1);
            Outlined(g, text, fBtn, lr, hov ? Color.FromArgb(255, 226, 150) : Cream, Color.FromArgb(10, 8, 6),
                     TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Returns the first label whose condition holds. While up exists, its download, self-update
    /// and file-check states override everything else. updateFailed is checked before the server
    /// state, so old files still offer the start label even when the server is down.
    /// </summary>
    string PlayText() {
        double pp = 100 * Math.Max(0, Math.Min(1, progress));
        string pct = pp.ToString("0") + "%";
        if (up != null) {
            if (up.Downloading) return (installing ? "ดาวน์โหลด " : "อัปเดต ") + pct;
            if (up.SelfUpdating) return "อัปเดตตัวเปิดเกม";
            // Only a progress strictly between 0 and 1 shows a percentage. A progress of 0 or 1
            // falls through to the checking label.
            if (progress > 0 && progress < 1) return "ตรวจไฟล์ " + pct;
            return "ตรวจสอบ...";
        }
        if (selfUpdating) return "เปิดใหม่...";
        if (makingTest) return "เตรียมทดสอบ";
        if (pendingUp != null) return "มีอัปเดต";
        if (barMode == BarMode.Status) return "ตรวจสอบ...";
        if (!filesOk) return barMode == BarMode.Error ? "ลองใหม่ F5" : "ยังไม่มีเกม";
        if (MaintBlocked()) return "ปิดปรับปรุง";
        if (updateFailed) return "เริ่มเกม";                 // old files work fine, play them
        if (serverOn == false) return "เซิฟปิด";
        if (serverOn == null) return "ตรวจเซิฟ...";
        if (testSrv) return "เข้าเซิฟทดสอบ";
        return Sel() == 2 ? "เข้าเซิฟ PVP" : "เริ่มเกม";
    }

    void DrawPlay(Graphics g) {
        // Hover and press count only when play is enabled, so a disabled button never reacts.
        bool hov = hot == "play" && playEnabled, down = hov && pressed == "play";
        // The centre is nudged 4 px right and 1 px down, plus 1 px each way when pressed.
        PointF c = new PointF(PLAY.X + PLAY.Width / 2f + 4 + (down ? 1 : 0), PLAY.Y + PLAY.Height / 2f + 1 + (down ? 1 : 0));
        string txt = PlayText();
        if (playEnabled) {
            // Alpha is 70 + 90 × playPulse while pulsing, else 70 + 54 = 124. A pulse of 1 gives
            // 160.
            int glow = (int)(70 + 90 * (PulseOn() ? playPulse : 0.6));
            Color gc = down ? Color.FromArgb(90, 255, 200, 90)
                     : hov ? Color.FromArgb(235, 255, 226, 130) : Color.FromArgb(glow, 255, 150, 50);
            // Labels longer than nine characters pass 168 instead of 186.
            Fancy(g, txt, 44, c, txt.Length > 9 ? 168 : 186, new Color[] {
                    Color.FromArgb(255, 252, 226), Color.FromArgb(255, 226, 120), Color.FromArgb(246, 160, 30), Color.FromArgb(170, 70, 10) },
                Color.FromArgb(70, 6, 2), 4.5f, gc);
            if (down) using (SolidBrush v = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                g.FillRectangle(v, Rectangle.FromLTRB(662, 579, 846, 623));
        } else {
            // When disabled, a dark wash, a grey gradient and Color.Empty in place of a glow are
            // used.
            using (SolidBrush v = new SolidBrush(Color.FromArgb(120, 20, 14, 12)))
                g.FillRectangle(v, Rectangle.FromLTRB(662, 579, 846, 623));
            Fancy(g, txt, 40, c, 176, new Color[] { Color.FromArgb(240, 236, 230), Color.FromArgb(200, 192, 184),
                    Color.FromArgb(140, 132, 126) }, Color.FromArgb(40, 30, 28), 4, Color.Empty);
        }
    }

    void DrawCaption(Graphics g) {
        foreach (var kv in new KeyValuePair<string, Rectangle>[] { new KeyValuePair<string, Rectangle>("min", MINB), new KeyValuePair<string, Rectangle>("close", CLOSEB) }) {
            var r = kv.Value;
            bool hov = hot == kv.Key;
            SmoothingMode smOld = g.SmoothingMode;
            // Each disc is filled and rimmed with smoothing off and its glyph drawn antialiased.
            // The caller's mode is put back on every iteration.
            g.SmoothingMode = SmoothingMode.None;
            // Shrunk by 1 px so the ellipse and its rim stay within r.
            var disc = new RectangleF(r.X, r.Y, r.Width - 1, r.Height - 1);
            using (LinearGradientBrush lb = new LinearGradientBrush(disc,
                       hov ? Color.FromArgb(220, 70, 44) : Color.FromArgb(160, 34, 22),
                       hov ? Color.FromArgb(120, 16, 10) : Color.FromArgb(70, 8, 4), LinearGradientMode.Vertical))
                g.FillEllipse(lb, disc);
            using (Pen rim = new Pen(hov ? Color.FromArgb(255, 230, 150) : Color.FromArgb(214, 168, 80), 1.5f))
                g.DrawEllipse(rim, disc);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p = new Pen(Color.FromArgb(255, 240, 214), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                // Close draws an X from two 8 px diagonals. Minimize draws a 10 px bar 1 px below
                // the centre.
                if (kv.Key == "close") { g.DrawLine(p, cx - 4, cy - 4, cx + 4, cy + 4); g.DrawLine(p, cx + 4, cy - 4, cx - 4, cy + 4); }
                else { g.DrawLine(p, cx - 5, cy + 1, cx + 5, cy + 1); }
            }
            g.SmoothingMode = smOld;
        }
    }

    // Banner for test-server, PVP or GM mode.
    void DrawTestBanner(Graphics g) {
        Rectangle r = TESTBANNER;
        SmoothingMode smOld = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset by half a pixel so the 1.2 px outline lies inside r.
        using (GraphicsPath path = RoundRect(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 8)) {
            using (LinearGradientBrush lb = new LinearGradientBrush(r, Color.FromArgb(200, 40, 24),
                       Color.FromArgb(100, 8, 4), LinearGradientMode.Vertical))
                g.FillPath(lb, path);
            using (Pen p = new Pen(Color.FromArgb(255, 220, 130), 1.2f))
                g.DrawPath(p, path);
        }
        g.SmoothingMode = smOld;
        // testSrv takes precedence, then Sel() == 2 gives the PVP text, and otherwise the GM-mode
        // text is shown. NoPrefix keeps any & literal.
        TextRenderer.DrawText(g,
            testSrv ? TEST_HEADER
                    : (Sel() == 2 ? "3KINGDOMES-PVP  :  เซิร์ฟ PVP" : "โหมด GM  (ข้ามปิดปรับปรุง)"),
            fBar, r, Color.FromArgb(255, 240, 210),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
}
