/*
 * Renders the three-card page and holds the drawing helpers that the other pages reuse. Compose
 * and HitAt share the same static rectangles and the Order table, so what is drawn in each slot is
 * exactly what a click there reports. Fonts are built once and cached for all callers, and Blank,
 * Round and Text give every page the same cleared, smoothed surface, rounded shapes and
 * single-line trimmed text. Each frame is redrawn from ViewState alone: its engines fill the
 * cards, Cur fills the status line, bar and start button, and Hot and Sel choose the highlights.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace QuavoRia
{
    /// <summary>
    /// The 1398x612 three-card page (classic left, legacy middle, PvP right), and the drawing
    /// helpers the three-card row and the tab bar share: fonts, rounded boxes, status dots, text.
    /// </summary>
    internal sealed class ThreeCardPage : IDisposable
    {
        public const int W = 1398, H = 612;
        public readonly Bitmap Frame;

        public static readonly Rectangle Manage = new Rectangle(48, 536, 150, 44);
        /// <summary>
        /// These rectangles are static, so every instance and the hit test share them.
        /// </summary>
        private static readonly Rectangle Start = new Rectangle(1148, 516, 210, 72);
        private static readonly Rectangle Min = new Rectangle(1314, 14, 32, 32), Close = new Rectangle(1352, 14, 32, 32);
        private static readonly Rectangle Status = new Rectangle(48, 420, 1300, 26), Bar = new Rectangle(48, 454, 1300, 8);
        /// <summary>
        /// Engine shown in each screen slot.
        /// </summary>
        private static readonly int[] Order = { 0, 2, 1 };
        /// <summary>
        /// Cards step 440 px apart: slot 0 starts at x 48, slot 1 at 488, slot 2 at 928, the last
        /// ending at 1348.
        /// </summary>
        private static Rectangle Card(int slot) { return new Rectangle(48 + slot * 440, 86, 420, 300); }
        /// <summary>
        /// The button is inset 70 px each side and sits 20 px above the card bottom: slot 0 gives
        /// (118, 322, 280, 44).
        /// </summary>
        private static Rectangle CardButton(int slot) { Rectangle c = Card(slot); return new Rectangle(c.X + 70, c.Bottom - 64, c.Width - 140, 44); }

        public ThreeCardPage()
        {
            Frame = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            Frame.SetResolution(96, 96);
        }

        public void Dispose() { Frame.Dispose(); }

        public static string HitAt(Point p, ViewState v)
        {
            // Fixed controls are tested before the cards, and close before min.
            if (Close.Contains(p)) return "close";
            if (Min.Contains(p)) return "min";
            if (Start.Contains(p)) return "start";
            if (Manage.Contains(p)) return "manage";
            for (int s = 0; s < 3; s++)
            {
                int i = Order[s];
                // Slots whose engine is missing or beyond the array are skipped, so a click there
                // falls through to "drag".
                if (i >= v.Eng.Length || v.Eng[i] == null) continue;
                // The button lies inside its card, so it must be tested first; ids carry the
                // engine index, not the slot.
                if (CardButton(s).Contains(p)) return "cbtn" + i;
                if (Card(s).Contains(p)) return "card" + i;
            }
            // Any point that is not a control or card counts as a window drag area.
            return "drag";
        }

        public void Compose(ViewState v, string version)
        {
            using (Graphics g = Blank(Frame))
            {
                var all = new Rectangle(0, 0, W, H);
                // Radius 20 on the whole 1398x612 frame gives a corner diameter of 40.
                using (GraphicsPath p = Round(all, 20))
                using (var b = new LinearGradientBrush(all, Color.FromArgb(250, 40, 22, 14), Color.FromArgb(250, 12, 6, 4), LinearGradientMode.Vertical))
                    g.FillPath(b, p);
                Font name = F(20f, 800), cap = F(13f, 600), body = F(12.5f, 400);
                Color cream = Color.FromArgb(250, 240, 220);
                Text(g, "–", cap, cream, Min, StringAlignment.Center, StringAlignment.Center);
                Text(g, "×", cap, cream, Close, StringAlignment.Center, StringAlignment.Center);
                for (int s = 0; s < 3; s++)
                {
                    int i = Order[s];
                    // Same skip rule as HitAt, so an empty slot is neither drawn nor clickable.
                    if (i >= v.Eng.Length || v.Eng[i] == null) continue;
                    var e = v.Eng[i];
                    Rectangle c = Card(s);
                    // The selected card gets a brighter fill and a thicker, lighter border.
                    bool sel = v.Sel == i;
                    using (GraphicsPath p = Round(c, 14))
                    {
                        using (var b = new SolidBrush(sel ? Color.FromArgb(240, 90, 46, 16) : Color.FromArgb(220, 48, 24, 10))) g.FillPath(b, p);
                        using (var pen = new Pen(sel ? Color.FromArgb(255, 226, 140) : Color.FromArgb(150, 88, 28), sel ? 2f : 1.2f)) g.DrawPath(pen, p);
                    }
                    Text(g, e.Profile.Title, name, Color.FromArgb(255, 206, 98), new RectangleF(c.X, c.Y + 20, c.Width, 40), StringAlignment.Center, StringAlignment.Center);
                    string pill; int dot;
                    ShellLogic.CardPill(e, out pill, out dot);
                    Dot(g, new RectangleF(c.X + 120, c.Y + 86, 10, 10), dot);
                    Text(g, pill, cap, cream, new RectangleF(c.X + 136, c.Y + 76, c.Width - 150, 30), StringAlignment.Near, StringAlignment.Center);
                    Rectangle br = CardButton(s);
                    // Hot is matched on the engine index, the same id HitAt returns for this
                    // button.
                    bool hot = v.Hot == "cbtn" + i;
                    using (GraphicsPath p = Round(br, 10))
                    using (var b = new SolidBrush(hot ? Color.FromArgb(250, 160, 80, 20) : Color.FromArgb(240, 110, 50, 14)))
                        g.FillPath(b, p);
                    Text(g, ShellLogic.CardLabel(e, sel), cap, cream, br, StringAlignment.Center, StringAlignment.Center);
                }
                var cur = v.Cur;
                // Without a current engine the status line and progress bar are left undrawn,
                // while the start button below is still drawn from the null engine.
                if (cur != null)
                {
                    Text(g, cur.StatusText ?? "", body, cur.StatusIsError ? Color.FromArgb(255, 150, 125) : cream, Status, StringAlignment.Near, StringAlignment.Center);
                    Text(g, ShellLogic.RightText(cur), body, cream, Status, StringAlignment.Far, StringAlignment.Center);
                    using (var b = new SolidBrush(Color.FromArgb(170, 20, 8, 4))) g.FillRectangle(b, Bar);
                    double fill = ShellLogic.BarFill(cur);
                    // With fill 0.5 the 1300 px bar is painted 650 px wide.
                    if (fill > 0) using (var b = new SolidBrush(Color.FromArgb(255, 240, 170))) g.FillRectangle(b, Bar.X, Bar.Y, (float)(Bar.Width * fill), Bar.Height);
                }
                using (GraphicsPath p = Round(Manage, 10))
                using (var b = new SolidBrush(v.Hot == "manage" ? Color.FromArgb(250, 110, 56, 18) : Color.FromArgb(240, 72, 34, 12)))
                    g.FillPath(b, p);
                Text(g, ShellLogic.ROW_LABELS[2], cap, cream, Manage, StringAlignment.Center, StringAlignment.Center);
                bool en = ShellLogic.StartEnabled(cur);
                using (GraphicsPath p = Round(Start, 16))
                using (var b = new SolidBrush(!en ? Color.FromArgb(220, 52, 48, 46) : v.Hot == "start" ? Color.FromArgb(255, 220, 120, 30) : Color.FromArgb(250, 190, 90, 20)))
                    g.FillPath(b, p);
                Text(g, ShellLogic.StartLabel(cur), F(24f, 800), en ? Color.FromArgb(255, 252, 226) : Color.FromArgb(200, 192, 184), Start, StringAlignment.Center, StringAlignment.Center);
                if (!string.IsNullOrEmpty(version))
                    Text(g, "v" + version, body, Color.FromArgb(150, 142, 134), new RectangleF(Manage.Right + 16, Manage.Y, 300, Manage.Height), StringAlignment.Near, StringAlignment.Center);
                if (!string.IsNullOrEmpty(v.Toast) && v.ToastAlpha > 0)
                    Text(g, v.Toast, cap, Color.FromArgb(Math.Min(255, v.ToastAlpha), 255, 230, 170), new RectangleF(0, 478, W, 30), StringAlignment.Center, StringAlignment.Center);
            }
        }

        // ======== shared drawing helpers ========

        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        /// <summary>
        /// A pixel-sized font: weight 800 is Kanit-800, 600 Kanit-600, anything lower Tahoma. When
        /// Kanit is missing (Art gives Tahoma in its place) 600 and up are bold. Made once per size
        /// and weight and shared, so callers must not dispose it; null when no font works.
        /// </summary>
        public static Font F(float px, int weight)
        {
            // LoadFonts is called on every request so the families are ready before they are
            // chosen.
            Art.LoadFonts();
            // At weight 800 or more the heaviest family is used, at 600 to 799 the medium one, and
            // below 600 the plain fallback.
            FontFamily fam = weight >= 800 ? Art.Kanit800 : weight >= 600 ? Art.Kanit600 : Art.Tahoma;
            if (fam == null) return null;
            // The key combines family name, weight and size to two decimals, so F(12.5f, 400)
            // twice returns the same Font object.
            string key = ShellFonts.Name(fam) + "|" + weight + "|" + px.ToString("0.00");
            Font f;
            // The lock keeps lookup and insert together, so concurrent callers never build the
            // same font twice.
            lock (fonts)
            {
                if (fonts.TryGetValue(key, out f)) return f;
                // Bold is synthesised only for weights of 600 and up whose family is not one of
                // the dedicated weight families, since those already carry their weight.
                FontStyle st = weight >= 600 && ShellFonts.Name(fam).IndexOf("Kanit", StringComparison.OrdinalIgnoreCase) < 0
                    ? FontStyle.Bold : FontStyle.Regular;
                try
                {
                    // If the chosen style is missing, Regular is tried and then Bold.
                    if (!fam.IsStyleAvailable(st)) st = fam.IsStyleAvailable(FontStyle.Regular) ? FontStyle.Regular : FontStyle.Bold;
                    f = new Font(fam, px, st, GraphicsUnit.Pixel);
                }
                catch (Exception e) { ShellFonts.Note("font " + key, e); f = null; }
                // A failed build caches null too, so the same key is not retried and later calls
                // also get null.
                fonts[key] = f;
            }
            return f;
        }

        /// <summary>
        /// Graphics on a page's frame, cleared to transparent and set to draw smoothed shapes and text.
        /// </summary>
        public static Graphics Blank(Bitmap frame)
        {
            Graphics g = Graphics.FromImage(frame);
            // SourceCopy makes the clear overwrite the pixels outright; SourceOver is restored so
            // that later drawing blends.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.Clear(Color.Transparent);
            g.CompositingMode = CompositingMode.SourceOver;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            return g;
        }

        /// <summary>
        /// A rectangle with corners of the given radius, limited to half the shorter side.
        /// </summary>
        public static GraphicsPath Round(Rectangle r, int radius)
        {
            // The diameter is capped by the shorter side: radius 20 on a 32x32 box gives 32, a
            // full circle.
            int d = Math.Min(2 * radius, Math.Min(r.Width, r.Height));
            // A zero or negative diameter, as with a zero radius or an empty rectangle, gives a
            // plain rectangle path.
            if (d <= 0) { var p = new GraphicsPath(); p.AddRectangle(r); return p; }
            return Painter.Round(r, d);
        }

        /// <summary>
        /// A status dot: 0 green, 1 red, anything else grey, with a dark rim and a highlight.
        /// </summary>
        public static void Dot(Graphics g, RectangleF r, int level)
        {
            Color c = level == 0 ? Color.FromArgb(90, 220, 110) : level == 1 ? Color.FromArgb(235, 74, 52) : Color.FromArgb(150, 144, 138);
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rim is the same ellipse grown by 1 px on each side, drawn first so the colour
            // covers its middle.
            using (var b = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) g.FillEllipse(b, r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2);
            using (var b = new SolidBrush(c)) g.FillEllipse(b, r);
            // The highlight sits in the upper left: for a 10x10 dot it starts 2.2 px right and 1.6
            // px down, 3.6 by 3 px.
            using (var b = new SolidBrush(Color.FromArgb(120, 255, 255, 255))) g.FillEllipse(b, r.X + r.Width * 0.22f, r.Y + r.Height * 0.16f, r.Width * 0.36f, r.Height * 0.3f);
            g.SmoothingMode = old;
        }

        /// <summary>
        /// One line in r with the given alignments, cut with an ellipsis when too long. Nothing is
        /// drawn without text or font.
        /// </summary>
        public static void Text(Graphics g, string s, Font f, Color c, RectangleF r, StringAlignment h, StringAlignment v)
        {
            if (string.IsNullOrEmpty(s) || f == null) return;
            // NoWrap keeps the text on one line, and the ellipsis trimming cuts what does not fit.
            using (var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = h, LineAlignment = v, Trimming = StringTrimming.EllipsisCharacter })
            using (var b = new SolidBrush(c))
                g.DrawString(s, f, b, r, sf);
        }

        /// <summary>
        /// The caller's own copy of an embedded picture (Art's cached one must not be disposed), or
        /// null when it cannot be loaded.
        /// </summary>
        public static Bitmap Load(string rel)
        {
            // The Bitmap(Image) constructor copies the picture, so the caller may dispose the
            // result; any load failure becomes null.
            try { return new Bitmap(Art.Img(rel)); }
            catch { return null; }
        }

        /// <summary>
        /// The total online over every card, as ShellLogic.TotalPill.
        /// </summary>
        public static void Total(ViewState v, out string label, out string number, out int dot)
        {
            // Only the engine array is passed through; selection and hover do not affect the
            // total.
            ShellLogic.TotalPill(v.Eng, out label, out number, out dot);
        }
    }
}
