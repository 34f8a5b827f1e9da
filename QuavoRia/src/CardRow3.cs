/*
 * Renders a three-card server picker. The left and right cards are cut from a background image
 * into a cached canvas. The middle card is built on each call from its own art. Each card is
 * scaled into one of three equal slots and given a soft shadow. Apply draws the cards and defers
 * the per-card pill, button label and comparison caption to Painter.Late, while Header and
 * HeaderBg paint the header text and ornament strips. Fwd maps a card's source art to its screen
 * slot and Back inverts that map, so HitAt can pass clicks on the outer cards to ShellLogic.HitAt
 * in unscaled layout coordinates.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuavoRia
{
    internal static class CardRow3
    {
        /// <summary>
        /// Horizontal shift used by EnableWide: the full 254 for the download pause and cancel
        /// rects, and half of it (127) for each link rect.
        /// </summary>
        public const int DX = 254;
        /// <summary>
        /// Areas of the left and right cards in layout coordinates. Canvas copies these out of the
        /// background, and Apply cuts them back out of the canvas at CanvasBox-relative offsets.
        /// </summary>
        static readonly Rectangle CardL = new Rectangle(243, 158, 300, 221);
        static readonly Rectangle CardR = new Rectangle(550, 158, 293, 221);
        /// <summary>
        /// Three equal 280x206 slots 7px apart: DstL at x 243, DstX (the middle, legacy card) at
        /// 243+287=530, and DstR at 243+574=817. These fields can use the constants declared below
        /// because const values are fixed at compile time, unlike static readonly fields, which
        /// initialise in textual order.
        /// </summary>
        public static readonly Rectangle DstL = new Rectangle(X0, TOP, CW, CH);
        public static readonly Rectangle DstX = new Rectangle(X0 + CW + GAP, TOP, CW, CH);
        public static readonly Rectangle DstR = new Rectangle(X0 + 2 * (CW + GAP), TOP, CW, CH);
        /// <summary>
        /// Area in which HitAt reports "drag" for points that miss all three cards.
        /// </summary>
        static readonly Rectangle Band = new Rectangle(226, 150, 891, 232);
        /// <summary>
        /// Origin and size of the cached canvas. Subtracting its X and Y turns layout coordinates
        /// into canvas pixels; for example, CardR's left edge 550 becomes 313.
        /// </summary>
        public static readonly Rectangle CanvasBox = new Rectangle(237, 150, 612, 236);
        /// <summary>
        /// Draw source of the right card, one pixel shorter at the top and bottom than CardR, used
        /// by DrawSrc and DrawDst for card 1.
        /// </summary>
        static readonly Rectangle YaksaSrc = new Rectangle(550, 159, 293, 219);
        public const int CW = 280, CH = 206, GAP = 7, TOP = 158, X0 = 243;

        public static bool On;

        /// <summary>
        /// Legacy card art, loaded by LegacySource and kept for later calls.
        /// </summary>
        static Bitmap legacyArt;
        static Bitmap legacySel;
        /// <summary>
        /// Canvas bitmap allocated once and returned by every Canvas call; disposing it would leave
        /// this field holding a disposed bitmap.
        /// </summary>
        static Bitmap canvas;
        static Bitmap pvpName;
        static Bitmap pvpHead;
        /// <summary>
        /// Set once PvpOver has tried to load its two images, so a missing file is not looked up
        /// again on later calls.
        /// </summary>
        static bool pvpTried;
        /// <summary>
        /// Guards the one-time offset of the ShellLogic rects, because Offset adds to their
        /// position on every call.
        /// </summary>
        static bool rectsMoved;

        public static void EnableWide()
        {
            Lay.Load(Art.ReadText("wide/layout_wide.json"));
            // The layout reload above runs on every call, but the rect offsets accumulate, so they
            // are applied only the first time.
            if (!rectsMoved)
            {
                rectsMoved = true;
                for (int i = 0; i < ShellLogic.LINK_RECTS.Length; i++)
                    ShellLogic.LINK_RECTS[i].Offset(DX / 2, 0);
                ShellLogic.DL_PAUSE_RECT.Offset(DX, 0);
                ShellLogic.DL_CANCEL_RECT.Offset(DX, 0);
            }
            // With boosted small text, replaces the news rows with three rows of Small.NEWS_ROW_H
            // stacked down from the newsText rect, and updates the newsRow table to match.
            if (Small.On && Small.Boost)
            {
                var nt = Lay.R("newsText");
                Lay.NewsRows = new[] { new Rectangle(nt.X, nt.Y, nt.Width, Small.NEWS_ROW_H),
                    new Rectangle(nt.X, nt.Y + Small.NEWS_ROW_H, nt.Width, Small.NEWS_ROW_H),
                    new Rectangle(nt.X, nt.Y + 2 * Small.NEWS_ROW_H, nt.Width, Small.NEWS_ROW_H) };
                var nr = Lay.T("newsRow");
                nr["row_h"] = (double)Small.NEWS_ROW_H;
                // The first row's middle is fixed 8px below the text rect's top, whatever the row
                // height.
                nr["first_row_mid_y"] = nt.Y + 8.0;
            }
        }

        public static Bitmap Canvas(ViewState v)
        {
            if (canvas == null)
            {
                canvas = new Bitmap(CanvasBox.Width, CanvasBox.Height, PixelFormat.Format32bppPArgb);
                canvas.SetResolution(96, 96);
            }
            // The PvP background is used when tab 1 is selected; otherwise the classic one is
            // used.
            Bitmap bg = Art.Img(v.Sel == 1 ? "bg_pvp.png" : "bg_classic.png");
            using (Graphics g = Graphics.FromImage(canvas))
            {
                // SourceCopy with a transparent clear replaces every old pixel, alpha included, so
                // the area outside the two cards stays transparent. Half-pixel offset and
                // nearest-neighbour keep the 1:1 copy exact.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Color.Transparent);
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                // Each card lands at its layout position minus the canvas origin: CardL at (6,8)
                // and CardR at (313,8).
                foreach (Rectangle c in new[] { CardL, CardR })
                    g.DrawImage(bg,
                        new Rectangle(c.X - CanvasBox.X, c.Y - CanvasBox.Y, c.Width, c.Height),
                        c, GraphicsUnit.Pixel);
            }
            return canvas;
        }

        static Rectangle SrcOf(int c) { return c == 1 ? CardR : CardL; }
        /// <summary>
        /// Maps a card index to its screen slot: 0 left, 1 right, 2 middle.
        /// </summary>
        static Rectangle DstOf(int c) { return c == 0 ? DstL : (c == 1 ? DstR : DstX); }

        /// <summary>
        /// Card 2 (legacy) uses CardL's rectangle because its bitmap is built at CardL's size and
        /// read from its own origin.
        /// </summary>
        static Rectangle DrawSrc(int c) { return c == 1 ? YaksaSrc : CardL; }
        static RectangleF DrawDst(int c)
        {
            // Cards 0 and 2 fill their slots. Card 1 keeps YaksaSrc's aspect at the slot height: w
            // = 293*206/219 ≈ 275.6, centred with about 2.2px on each side, which gives x ≈ 819.2.
            if (c != 1) return DstOf(c);
            var sr = YaksaSrc;
            float w = (float)sr.Width * DstR.Height / sr.Height;
            return new RectangleF(DstR.X + (DstR.Width - w) / 2f, DstR.Y, w, DstR.Height);
        }

        /// <summary>
        /// Linear map from a point in the card's draw source to the screen. For card 0, (393,
        /// 268.5) maps to (243+150*280/300, 158+110.5*206/221) = (383, 261).
        /// </summary>
        public static PointF Fwd(PointF p, int c)
        {
            Rectangle s = DrawSrc(c); RectangleF d = DrawDst(c);
            return new PointF(d.X + (p.X - s.X) * d.Width / s.Width,
                              d.Y + (p.Y - s.Y) * d.Height / s.Height);
        }

        static RectangleF Fwd(RectangleF r, int c)
        {
            // Maps the top-left and bottom-right corners, so both edges go through the same scale.
            PointF a = Fwd(r.Location, c);
            PointF b = Fwd(new PointF(r.Right, r.Bottom), c);
            return RectangleF.FromLTRB(a.X, a.Y, b.X, b.Y);
        }

        /// <summary>
        /// Inverse of Fwd, floored to whole layout pixels and clamped inside the draw source, so a
        /// point on a slot's far edge still lands on the last source pixel.
        /// </summary>
        static Point Back(Point p, int c)
        {
            Rectangle s = DrawSrc(c); RectangleF d = DrawDst(c);
            int x = s.X + (int)Math.Floor((p.X - d.X) * s.Width / d.Width);
            int y = s.Y + (int)Math.Floor((p.Y - d.Y) * s.Height / d.Height);
            return new Point(Math.Max(s.X, Math.Min(s.Right - 1, x)),
                             Math.Max(s.Y, Math.Min(s.Bottom - 1, y)));
        }

        // PvP header art and name plate over the right card of the canvas.
        static void PvpOver(Bitmap cards)
        {
            using (Graphics g = Graphics.FromImage(cards))
            {
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.CompositingMode = CompositingMode.SourceOver;
                // Images are looked up only once; a failed load leaves the field null, and that
                // part is skipped on this and later calls.
                if (!pvpTried)
                {
                    pvpTried = true;
                    try { pvpName = Art.Img("card_pvp_name.png"); } catch { pvpName = null; }
                    try { pvpHead = Art.Img("pvp/card_head_pvp.png"); } catch { pvpHead = null; }
                }
                if (pvpHead != null)
                {
                    // The header art is fitted into a 281x78 box set 6px inside the right card,
                    // scaled by the smaller of the two ratios and centred in the box.
                    Rectangle inner = new Rectangle(CardR.X + 6 - CanvasBox.X, CardR.Y + 6 - CanvasBox.Y, 281, 78);
                    float s = Math.Min((float)inner.Width / pvpHead.Width, (float)inner.Height / pvpHead.Height);
                    float w = pvpHead.Width * s, h = pvpHead.Height * s;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(pvpHead, new RectangleF(inner.X + (inner.Width - w) / 2f, inner.Y + (inner.Height - h) / 2f, w, h));
                }
                // The name plate is drawn at its own size, 8px right and 84px down from the right
                // card's corner.
                if (pvpName != null)
                    g.DrawImage(pvpName, new Rectangle(CardR.X + 8 - CanvasBox.X, CardR.Y + 84 - CanvasBox.Y, pvpName.Width, pvpName.Height));
            }
        }

        public static void Apply(Graphics g, Bitmap cards, ViewState v)
        {
            PvpOver(cards);
            // LegacySource returns a new bitmap that is owned here and disposed in the finally
            // block once the cards are drawn; the queued text callbacks do not read it.
            Bitmap legacy = LegacySource(v);
            try
            {
                // These five settings are saved so that the caller's Graphics gets them back after
                // the high-quality settings below.
                CompositingMode cm = g.CompositingMode;
                PixelOffsetMode pm = g.PixelOffsetMode;
                InterpolationMode im = g.InterpolationMode;
                SmoothingMode sm = g.SmoothingMode;
                System.Drawing.Text.TextRenderingHint th = g.TextRenderingHint;
                g.CompositingMode = CompositingMode.SourceOver;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                for (int c = 0; c < 3; c++)
                {
                    // Equals DrawDst(c), since Fwd maps the draw source exactly onto it.
                    RectangleF d = Fwd(DrawSrc(c), c);
                    Shadow(g, d);
                    Rectangle s = DrawSrc(c);
                    Bitmap src = c == 2 ? legacy : cards;
                    // The legacy bitmap starts at CardL's origin, so its source is read from
                    // (0,0). The other cards are read from the canvas at CanvasBox-relative
                    // offsets.
                    Rectangle sr = c == 2 ? new Rectangle(0, 0, s.Width, s.Height)
                        : new Rectangle(s.X - CanvasBox.X, s.Y - CanvasBox.Y, s.Width, s.Height);
                    using (var ia = new ImageAttributes())
                    {
                        // TileFlipXY makes the bicubic filter sample mirrored pixels beyond the
                        // source rectangle instead of transparent ones, which keeps the scaled
                        // card edges from fading.
                        ia.SetWrapMode(WrapMode.TileFlipXY);
                        // The three points are the destination's top-left, top-right and
                        // bottom-left, which DrawImage takes as a parallelogram; here they form an
                        // axis-aligned float rectangle.
                        g.DrawImage(src, new[] { d.Location, new PointF(d.Right, d.Y), new PointF(d.X, d.Bottom) },
                            sr, GraphicsUnit.Pixel, ia);
                    }
                    // A for-loop variable is shared by every closure created in the loop, so each
                    // queued callback captures its own copy; without this, all three callbacks
                    // would see c == 3.
                    int cc = c;
                    Painter.Late(g, gg =>
                    {
                        // Save and Restore keep the settings that CardTexts changes from leaking
                        // into later deferred drawing.
                        GraphicsState st = gg.Save();
                        try { CardTexts(gg, v, cc); }
                        finally { gg.Restore(st); }
                    });
                }
                Painter.Late(g, gg =>
                {
                    GraphicsState st = gg.Save();
                    try { Compare(gg); }
                    finally { gg.Restore(st); }
                });
                g.CompositingMode = cm;
                g.PixelOffsetMode = pm;
                g.InterpolationMode = im;
                g.SmoothingMode = sm;
                g.TextRenderingHint = th;
            }
            finally { if (legacy != null) legacy.Dispose(); }
        }

        // One comparison caption under each card: coloured name, then a dot and the summary.
        static void Compare(Graphics g)
        {
            // With no font available, no captions are drawn.
            Font f = ThreeCardPage.F(CmpPx, 600);
            if (f == null) return;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = PixelOffsetMode.Default;
            // Converts the family's cell ascent from design units into the font's size, so y =
            // CmpBase - ascent puts the top of the ascent CmpBase above the text.
            float ascent = f.FontFamily.GetCellAscent(FontStyle.Regular) * f.Size / f.FontFamily.GetEmHeight(FontStyle.Regular);
            Color[] names = { Color.FromArgb(255, 200, 90), Color.FromArgb(255, 134, 110), Color.FromArgb(216, 168, 255) };
            Color[] edges = { Color.FromArgb(240, 44, 20, 0), Color.FromArgb(240, 50, 4, 0), Color.FromArgb(240, 34, 8, 58) };
            Color body = Color.FromArgb(255, 246, 236, 216);
            using (var sf = (StringFormat)StringFormat.GenericTypographic.Clone())
            using (var sh = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
            {
                // MeasureTrailingSpaces on the typographic format keeps the non-breaking spaces in
                // the measured widths, so the summary starts exactly where the name's measured
                // width ends.
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                for (int i = 0; i < 3; i++)
                {
                    string name = CmpText[i][0];
                    // The separator is two non-breaking spaces on either side of a middle dot, and
                    // the summary's spaces are made non-breaking too.
                    string rest = "\u00A0\u00A0·\u00A0\u00A0" + CmpText[i][1].Replace(' ', '\u00A0');
                    float nw = g.MeasureString(name, f, 1000, sf).Width;
                    float rw = g.MeasureString(rest, f, 1000, sf).Width;
                    // Caption i goes under DstOf(i): classic under the left card, PVP under the
                    // right, and legacy under the middle.
                    Rectangle d = DstOf(i);
                    // Centres the name and summary as one run within the slot width.
                    float x = d.X + (d.Width - nw - rw) / 2f;
                    float y = CmpBase - ascent;
                    using (var eb = new SolidBrush(edges[i]))
                    {
                        // Each part is drawn in three passes: a dark shadow offset 1.3,1.8 down
                        // and right, an eight-direction outline in the card's edge colour, then
                        // the fill in the name or body colour.
                        foreach (var s in new[] { new { t = name, x = x, col = names[i] }, new { t = rest, x = x + nw, col = body } })
                        {
                            g.DrawString(s.t, f, sh, s.x + 1.3f, y + 1.8f, sf);
                            foreach (PointF p in new[] { new PointF(-1.2f, 0), new PointF(1.2f, 0), new PointF(0, -1.2f), new PointF(0, 1.2f), new PointF(-0.9f, -0.9f), new PointF(0.9f, -0.9f), new PointF(-0.9f, 0.9f), new PointF(0.9f, 0.9f) })
                                g.DrawString(s.t, f, eb, s.x + p.X, y + p.Y, sf);
                            using (var fb = new SolidBrush(s.col)) g.DrawString(s.t, f, fb, s.x, y, sf);
                        }
                    }
                }
            }
        }

        // Fills each ornament strip's interior with a linear blend of its two edge columns.
        public static void HeaderBg(Bitmap f)
        {
            foreach (Rectangle r in Ornaments)
            {
                // Strips past the bitmap's right edge are skipped, since LockBits rejects a
                // rectangle outside the bitmap.
                if (r.Right > f.Width) continue;
                // As 32bpp premultiplied, each pixel is four bytes in B,G,R,A order. Blending
                // premultiplied bytes linearly keeps each colour byte at or below its alpha.
                BitmapData bd = f.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
                try
                {
                    byte[] row = new byte[r.Width * 4];
                    for (int y = 0; y < r.Height; y++)
                    {
                        // Row y starts at Scan0 plus y times Stride, computed in 64 bits.
                        IntPtr d = new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride);
                        Marshal.Copy(d, row, 0, row.Length);
                        for (int ch = 0; ch < 4; ch++)
                        {
                            float l = row[ch];
                            float rv = row[row.Length - 4 + ch];
                            // Only inner pixels change, so both end columns keep their values. For
                            // the 82-wide strip, x = 41 gets t = 41/81 ≈ 0.506.
                            for (int x = 1; x < r.Width - 1; x++)
                            {
                                float t = (float)x / (r.Width - 1);
                                row[x * 4 + ch] = (byte)Math.Round(l + (rv - l) * t);
                            }
                        }
                        Marshal.Copy(row, 0, d, row.Length);
                    }
                }
                finally { f.UnlockBits(bd); }
            }
        }

        /// <summary>
        /// Maps the hot element id to a card index, or -1 when the pointer is over none of them.
        /// </summary>
        static int HoverCard(ViewState v)
        {
            switch (v.Hot)
            {
                case "cardL": case "btnL": return 0;
                case "cardR": case "btnR": return 1;
                case "tab_legacy": return 2;
            }
            return -1;
        }

        /// <summary>
        /// Draws the selected tab's header: the name and the first two lines centred in HdrLeft,
        /// and the remaining lines centred vertically in HdrRight. A Sel outside 0..2 draws
        /// nothing.
        /// </summary>
        static void Header(Graphics g, ViewState v)
        {
            int tab = v.Sel;
            if (tab < 0 || tab > 2) return;
            Color[] fills = { Color.FromArgb(255, 206, 98), Color.FromArgb(255, 142, 118), Color.FromArgb(220, 176, 255) };
            Color col = Color.FromArgb(255, 248, 240, 224);
            Color edge = Color.FromArgb(235, 10, 6, 16);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.PixelOffsetMode = PixelOffsetMode.Default;

            string[] text = HdrText[tab];
            var leftLines = new System.Collections.Generic.List<string>();
            var rightLines = new System.Collections.Generic.List<string>();
            for (int i = 0; i < text.Length; i++)
                (i < 2 ? leftLines : rightLines).Add(text[i]);
            var fmt = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            try
            {
                Font nf = ThreeCardPage.F(18f, 800);
                float top = HdrLeft.Y;
                // Without the 18px font, the name is skipped and the left lines start at HdrLeft's
                // top.
                if (nf != null)
                {
                    Line(g, HdrName[tab], nf, fills[tab], edge, HdrLeft.X + HdrLeft.Width / 2f, top, fmt);
                    top += 24f;
                }
                Block(g, leftLines, HdrLeft.X, HdrLeft.Width, top, col, edge, fills[tab], fmt);
                // Centring uses the line count times HdrPitch: two lines give 54 + (56 - 35.2)/2 -
                // 2 = 62.4, and the legacy tab's three lines give 53.6.
                float rtop = HdrRight.Y + (HdrRight.Height - rightLines.Count * HdrPitch) / 2f - 2f;
                Block(g, rightLines, HdrRight.X, HdrRight.Width, rtop, col, edge, fills[tab], fmt);
            }
            finally { fmt.Dispose(); }
        }

        // Shrinks the font in 0.4px steps until the widest line fits, then draws the lines.
        static void Block(Graphics g, System.Collections.Generic.List<string> lines, float x, float w, float top, System.Drawing.Color fill, System.Drawing.Color edge, System.Drawing.Color dot, StringFormat sf)
        {
            float px = HdrPx;
            Font f = null;
            // Tries 14.6, 14.2 and so on down to HdrMinPx. If no size fits, f stays at the last
            // size tried and the lines are drawn anyway, possibly wider than w.
            for (; px >= HdrMinPx; px -= 0.4f)
            {
                f = ThreeCardPage.F(px, 600);
                // A missing font means nothing in the block is drawn.
                if (f == null) return;
                float cw = 0;
                foreach (var ln in lines)
                    cw = Math.Max(cw, g.MeasureString(ln.Replace(' ', '\u00A0'), f).Width);
                if (cw <= w) break;
            }
            for (int i = 0; i < lines.Count; i++)
                Line(g, lines[i], f, fill, edge, x + w / 2f, top + i * HdrPitch, sf);
        }

        /// <summary>
        /// Draws one line in three passes: shadow, eight-way outline, then fill. cx is the centre
        /// because the callers' format uses centre alignment.
        /// </summary>
        static void Line(Graphics g, string s, Font f, System.Drawing.Color fill, System.Drawing.Color edge, float cx, float y, StringFormat sf)
        {
            s = s.Replace(' ', '\u00A0');
            using (var sh = new SolidBrush(Color.FromArgb(170, 0, 0, 0)))
                g.DrawString(s, f, sh, cx + 1.3f, y + 1.8f, sf);
            using (var d = new SolidBrush(edge))
                foreach (PointF p in new[] { new PointF(-1.2f, 0), new PointF(1.2f, 0), new PointF(0, -1.2f), new PointF(0, 1.2f), new PointF(-0.9f, -0.9f), new PointF(0.9f, -0.9f), new PointF(-0.9f, 0.9f), new PointF(0.9f, 0.9f) })
                    g.DrawString(s, f, d, cx + p.X, y + p.Y, sf);
            using (var fb = new SolidBrush(fill)) g.DrawString(s, f, fb, cx, y, sf);
        }

        static void Shadow(Graphics g, RectangleF r)
        {
            // Stacks six black rounded rectangles at alpha 22, from 5px larger than r on each side
            // down to r itself, all shifted 2px down. Overlaps make the shadow darkest under the
            // card, where all six layers cover. The corner radius grows with size, from 7 to 12.
            for (int i = 6; i >= 1; i--)
            {
                RectangleF e = new RectangleF(r.X - i + 1, r.Y - i + 3, r.Width + 2 * i - 2, r.Height + 2 * i - 2);
                using (GraphicsPath p = ThreeCardPage.Round(Rectangle.Round(e), 6 + i))
                using (var b = new SolidBrush(Color.FromArgb(22, 0, 0, 0)))
                    g.FillPath(b, p);
            }
        }

        // Legacy card art with its own hover/pressed button sprite.
        static Bitmap LegacySource(ViewState v)
        {
            // A new CardL-sized bitmap is created on each call, and the caller disposes it.
            Bitmap b = new Bitmap(CardL.Width, CardL.Height, PixelFormat.Format32bppPArgb);
            b.SetResolution(96, 96);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                bool sel = v.Sel == 2;
                bool hov = v.Hot == "tab_legacy";
                bool press = hov && v.Down == "tab_legacy";
                // Loading is retried while legacyArt is null; a failure leaves the card area
                // transparent.
                if (legacyArt == null) { try { legacyArt = Art.Img("card_legacy.png"); legacySel = Art.Img("card_legacy_sel.png"); } catch { legacyArt = null; } }
                Bitmap art = sel && legacySel != null ? legacySel : legacyArt;
                if (art != null) g.DrawImage(art, new Rectangle(0, 0, CardL.Width, CardL.Height));
                // The button sprite appears only when hovered; pressed also needs Down on the tab.
                // For example, the pressed, selected state uses cardbtn_L_pressed_sel.
                if (hov) Spr(g, "cardbtn_L" + (press ? "_pressed" : "_hover") + (sel ? "_sel" : ""), "_legacy");
            }
            return b;
        }

        /// <summary>
        /// Draws a layout sprite from its page-specific file, with the page inserted before ".png".
        /// The sprite is shifted by CardL's origin because the target bitmap starts there, and any
        /// failure leaves the sprite out.
        /// </summary>
        static void Spr(Graphics g, string name, string page)
        {
            try
            {
                SpriteInfo sp = Lay.S(name);
                Bitmap a = Art.Img(sp.File.Replace(".png", page + ".png"));
                if (a != null) g.DrawImage(a, new Rectangle(sp.X - CardL.X, sp.Y - CardL.Y, a.Width, a.Height));
            }
            catch { }
        }

        static void CardTexts(Graphics g, ViewState v, int c)
        {
            // Does nothing without engine state for card c. The legacy card reuses the left card's
            // layout rects, which Fwd with c = 2 places on the middle slot.
            if (v.Eng == null || c >= v.Eng.Length || v.Eng[c] == null) return;
            var e = v.Eng[c];
            bool sel = v.Sel == c;
            string side = c == 1 ? "R" : "L";

            string pill; int dot;
            ShellLogic.CardPill(e, out pill, out dot);
            RectangleF pr = Fwd(Lay.R("card" + side + "_pill"), c);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            bool boosted = Small.On && Small.Boost;
            if (boosted) g.PixelOffsetMode = PixelOffsetMode.Default;
            Font pf = ThreeCardPage.F(boosted ? Small.MIN_PX : 12, 600);
            // Falls back to a width of 80 when no pill font is available.
            float tw = pf != null ? g.MeasureString(pill, pf).Width : 80;
            // Centres the 9px dot, a gap and the pill text as one group: 12px are reserved for the
            // dot and gap, and the text starts 11px after the dot's left edge.
            float dx = pr.X + (pr.Width - tw - 12) / 2f;
            float cy = pr.Y + pr.Height / 2f;
            ThreeCardPage.Dot(g, new RectangleF(dx, cy - 4.5f, 9f, 9f), dot);
            // The pill text is red for dot state 1, green for 0 and grey otherwise.
            ThreeCardPage.Text(g, pill, pf, dot == 1 ? Color.FromArgb(255, 110, 90) : (dot == 0 ? Color.FromArgb(120, 240, 130) : Color.FromArgb(170, 164, 156)),
                new RectangleF(dx + 11, pr.Y - 1, tw + 6, pr.Height + 2), StringAlignment.Near, StringAlignment.Center);

            string press = c == 2 ? "tab_legacy" : "btn" + side;
            // Pressed means hovered and held on this card's button id; the label then moves 1px
            // down.
            bool pressed = v.Hot == press && v.Down == press;
            string label = ShellLogic.CardLabel(e, sel);
            RectangleF br = Fwd(Lay.R("card" + side + "_button"), c);
            if (pressed) br.Offset(0, 1);
            Font bf = null;
            // Falls back to ThreeCardPage's font if ShellUi.F throws or returns null.
            try { bf = ShellUi.F(boosted ? 9.9f : 9.5f, FontStyle.Bold); } catch { }
            if (bf == null) bf = ThreeCardPage.F(12, 600);
            if (boosted) g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            float btw = g.MeasureString(label, bf).Width;
            // When the selected card shows this label, a check mark is drawn before it and the
            // text box moves 7px right.
            bool selLabel = sel && label == "เลือกอยู่";
            RectangleF tr = new RectangleF(br.X + (selLabel ? 7 : 0), br.Y - 1, br.Width, br.Height);
            Color dim = c == 2 ? Color.FromArgb(50, 10, 82) : (c == 1 ? Color.FromArgb(92, 12, 0) : Color.FromArgb(92, 40, 0));
            // Outlines the label in a dark card colour at four side offsets plus one down-right,
            // then draws the light fill.
            foreach (PointF d in new[] { new PointF(-1, 0), new PointF(1, 0), new PointF(0, -1), new PointF(0, 1), new PointF(1, 1) })
                ThreeCardPage.Text(g, label, bf, dim, new RectangleF(tr.X + d.X, tr.Y + d.Y, tr.Width, tr.Height), StringAlignment.Center, StringAlignment.Center);
            ThreeCardPage.Text(g, label, bf, Color.FromArgb(255, 248, 226), tr, StringAlignment.Center, StringAlignment.Center);
            if (selLabel)
            {
                // The check mark starts 13px left of the measured label's left edge, at the box's
                // vertical centre.
                float lx = tr.X + (tr.Width - btw) / 2f - 13;
                float ly = tr.Y + tr.Height / 2f;
                using (var pn = new Pen(Color.FromArgb(255, 248, 226), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pn, new[] { new PointF(lx, ly), new PointF(lx + 3.5f, ly + 3.5f), new PointF(lx + 10, ly - 4) });
            }
        }

        public static string HitAt(Point p, ViewState v)
        {
            // Tests the whole middle slot first as the legacy tab. Points on the outer cards are
            // mapped back into unscaled layout coordinates for ShellLogic.HitAt. Points in the
            // band between or beside cards give "drag", and anything else gives null.
            if (DstX.Contains(p)) return "tab_legacy";
            if (DstL.Contains(p)) return ShellLogic.HitAt(Back(p, 0), v);
            if (DstR.Contains(p)) return ShellLogic.HitAt(Back(p, 1), v);
            return Band.Contains(p) ? "drag" : null;
        }

        /// <summary>
        /// Caption name and summary for each card index, drawn by Compare.
        /// </summary>
        static readonly string[][] CmpText = {
            new[]{ "คลาสสิก", "ฟีลต้นฉบับ ท้าทายฝีมือ" },
            new[]{ "PVP", "แจกของจัดเต็ม ตีกันมันส์" },
            new[]{ "LEGACY", "แฟนตาซี มือใหม่เล่นง่าย เรียนรู้ระบบเกม" }
        };
        /// <summary>
        /// Caption font size, and the screen y used with the font's ascent to place the captions.
        /// </summary>
        public static float CmpPx = 14f, CmpBase = 379f;

        static readonly string[] HdrName = { "เซิฟคลาสสิก", "เซิฟ PVP", "3K LEGACY" };
        /// <summary>
        /// Header lines for each tab: Header puts the first two under the name in HdrLeft and the
        /// rest in HdrRight.
        /// </summary>
        static readonly string[][] HdrText = {
            new[]{ "เหมาะกับผู้เล่นที่มีประสบการณ์",
                "ระบบดั้งเดิม ฟีลต้นฉบับ",
                "ไอเทมหายาก ต้องลงแรงล่า",
                "เล่นยาว ท้าทายฝีมือ" },
            new[]{ "เน้น PVP ล้วนๆ",
                "แจกของจัดเต็ม ใส่กันยับ",
                "ไม่ต้องฟาร์มนาน ลงสนามได้ทันที",
                "ตีกันมันส์ทุกวัน" },
            new[]{ "เซิร์ฟแฟนตาซี มือใหม่เริ่มง่าย",
                "เหมาะสำหรับเรียนรู้ระบบเกมทุกอย่าง",
                "มีระบบช่วยเหลือ ไปทีละขั้น ไม่งง",
                "ไอเทมหาง่าย อัปตัวไว",
                "เน้นวอร์ สงครามเดือด" }
        };
        static readonly RectangleF HdrLeft = new RectangleF(292, 36, 200, 74);
        static readonly RectangleF HdrRight = new RectangleF(846, 54, 150, 56);
        /// <summary>
        /// Block starts at HdrPx and shrinks toward HdrMinPx; HdrPitch is the line spacing in both
        /// header blocks.
        /// </summary>
        public static float HdrPx = 14.6f, HdrMinPx = 12.6f, HdrPitch = 17.6f;
        /// <summary>
        /// Strips whose interiors HeaderBg repaints as a gradient between their end columns.
        /// </summary>
        static readonly Rectangle[] Ornaments = { new Rectangle(244, 72, 82, 13), new Rectangle(1016, 72, 74, 13) };
    }
}
