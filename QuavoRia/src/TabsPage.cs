/*
 * Renders a tab bar with one tab per server engine above the current page into a single
 * premultiplied-ARGB frame, and offers helpers that shrink such frames by a fixed factor of 1.2.
 * TabsPage.Compose clears Frame, places the page below the bar at Offset, then paints the tabs,
 * their status captions and a total count. Tab and HitBar share one layout built from Bar, Order
 * and TotalR, so the rectangles that are drawn are also the ones that are hit-tested. Small.Shrink
 * turns a raw frame byte array into a smaller byte array, with an optional overlay drawn on top.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace QuavoRia
{
    internal static class Small
    {
        public const float K = 1.2f;
        public const float MIN_PX = 13.2f;
        /// <summary>
        /// Divides both sides by K and rounds, e.g. 1200x600 becomes 1000x500; Shrink takes its
        /// output size from here.
        /// </summary>
        public static System.Drawing.Size Size(int w, int h)
        {
            return new System.Drawing.Size(
                (int)System.Math.Round(w / K),
                (int)System.Math.Round(h / K));
        }

        /// <summary>
        /// Maps a point into the unscaled space from pixel centres, e.g. 10 gives floor(10.5 * 1.2)
        /// = 12.
        /// </summary>
        public static System.Drawing.Point Up(System.Drawing.Point p)
        {
            return new System.Drawing.Point(
                (int)System.Math.Floor((p.X + 0.5f) * K),
                (int)System.Math.Floor((p.Y + 0.5f) * K));
        }

        /// <summary>
        /// Maps a point back by rounding, e.g. 12 gives round(10.0) = 10, so Down(Up(p)) returns p
        /// for this value.
        /// </summary>
        public static System.Drawing.Point Down(System.Drawing.Point p)
        {
            return new System.Drawing.Point(
                (int)System.Math.Round(p.X / K),
                (int)System.Math.Round(p.Y / K));
        }

        public static bool On = true;
        public static bool Boost = true;
        public static byte[] Shrink(byte[] frame, int w, int h)
        {
            return Shrink(frame, w, h, null);
        }

        /// <summary>
        /// Expects frame to hold w*h tightly packed 4-byte pixels in premultiplied BGRA order. The
        /// big and small bitmaps and outBuf are cached in static fields and are rebuilt only when
        /// the size changes. The returned array is that cached buffer, so the next call with the
        /// same size overwrites its contents.
        /// </summary>
        public static byte[] Shrink(byte[] frame, int w, int h,
            System.Action<System.Drawing.Graphics> overlay)
        {
            System.Drawing.Size sz = Size(w, h);
            if (big == null || big.Width != w || big.Height != h)
            {
                if (big != null) big.Dispose();
                big = new System.Drawing.Bitmap(w, h,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            }
            if (small == null || small.Width != sz.Width || small.Height != sz.Height)
            {
                if (small != null) small.Dispose();
                small = new System.Drawing.Bitmap(sz.Width, sz.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            }
            if (outBuf == null || outBuf.Length != sz.Width * sz.Height * 4)
                outBuf = new byte[sz.Width * sz.Height * 4];
            System.Drawing.Imaging.BitmapData bd = big.LockBits(
                new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                // Copies the source one row at a time because the bitmap stride can be larger than
                // w*4, while the frame has no row padding.
                for (int y = 0; y < h; y++)
                    System.Runtime.InteropServices.Marshal.Copy(frame, y * w * 4,
                        new System.IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), w * 4);
            }
            finally
            {
                big.UnlockBits(bd);
            }
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(small))
            using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
            {
                // SourceCopy replaces the destination pixels outright, so stale contents of the
                // reused small bitmap do not blend into the new frame.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                // TileFlipXY lets the bicubic filter sample mirrored pixels at the image edges
                // instead of transparent ones, which avoids a faded border.
                ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                g.DrawImage(big, new System.Drawing.Rectangle(0, 0, sz.Width, sz.Height),
                    0, 0, w, h, System.Drawing.GraphicsUnit.Pixel, ia);
                if (overlay != null)
                {
                    // The overlay blends over the scaled image, and the scale transform lets the
                    // callback draw in full-size coordinates.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.Default;
                    g.ScaleTransform((float)sz.Width / w, (float)sz.Height / h);
                    overlay(g);
                }
            }
            System.Drawing.Imaging.BitmapData bo = small.LockBits(
                new System.Drawing.Rectangle(0, 0, sz.Width, sz.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                for (int y = 0; y < sz.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(
                        new System.IntPtr(bo.Scan0.ToInt64() + (long)y * bo.Stride),
                        outBuf, y * sz.Width * 4, sz.Width * 4);
            }
            finally
            {
                small.UnlockBits(bo);
            }
            // Bicubic resampling can push a colour channel above its alpha. Clamping each of B, G
            // and R to alpha keeps the data valid premultiplied ARGB, e.g. a pixel with alpha 100
            // and red 104 becomes red 100.
            for (int i = 0; i < outBuf.Length; i += 4)
            {
                byte a = outBuf[i + 3];
                if (outBuf[i] > a) outBuf[i] = a;
                if (outBuf[i + 1] > a) outBuf[i + 1] = a;
                if (outBuf[i + 2] > a) outBuf[i + 2] = a;
            }
            return outBuf;
        }

        public static readonly int[] OldLines = new int[] { 416, 428, 440 };
        public static readonly int[] NewLines = new int[] { 420, 436 };
        public const int LINE_X0 = 257, LINE_X1 = 1083;
        public const int NEWS_ROWS = 3;
        public const int NEWS_ROW_H = 16;
        private static Bitmap big, small;
        private static byte[] outBuf;
    }

    /// <summary>
    /// Owns the composed Frame and three logo bitmaps, and frees them all in Dispose.
    /// </summary>
    internal sealed class TabsPage : IDisposable
    {
        public const int TABH = 50;
        public readonly Bitmap Frame;

        /// <summary>
        /// Converts an engine index into its display slot through Order and places tabs 218 px
        /// apart, each 212 px wide, so neighbouring tabs have a 6 px gap. Engine 2 is in slot 1, so
        /// its tab starts at Bar.X + 224.
        /// </summary>
        public static System.Drawing.Rectangle Tab(int engine)
        {
            int slot = System.Array.IndexOf(Order, engine);
            return new System.Drawing.Rectangle(Bar.X + 6 + slot * 218, Bar.Y + 4, 212, Bar.Height - 8);
        }

        private readonly Bitmap[] logo = new Bitmap[3];

        public TabsPage()
        {
            Frame = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            Frame.SetResolution(96, 96);
            // The logo index matches the engine index; PaintBar draws a tab without a logo when
            // its entry is null.
            logo[0] = ThreeCardPage.Load("cards/logo_classic.png");
            logo[1] = ThreeCardPage.Load("cards/logo_yaksa.png");
            logo[2] = ThreeCardPage.Load("cards/logo_legacy.png");
        }

        public void Dispose() { Frame.Dispose(); foreach (Bitmap bp in logo) if (bp != null) bp.Dispose(); }

        /// <summary>
        /// Centres the page horizontally in the frame width W, using LegacyPage.W for selection 2
        /// and Lay.W otherwise, and places it TABH pixels down, directly below the bar.
        /// </summary>
        public static Point Offset(int sel)
        {
            return new Point((W - (sel == 2 ? LegacyPage.W : Lay.W)) / 2, TABH);
        }

        public void Compose(ViewState v, Bitmap page)
        {
            using (Graphics g = Graphics.FromImage(Frame))
            {
                // The clear and page copy use SourceCopy so the page's own alpha is written as is.
                // Blending is switched back on only for the anti-aliased bar that follows.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.Clear(System.Drawing.Color.Transparent);
                System.Drawing.Point at = Offset(v.Sel);
                if (page != null) g.DrawImageUnscaled(page, at.X, at.Y);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // A failure while painting the bar is logged and swallowed, so the frame still
                // holds the page.
                try { PaintBar(g, v); }
                catch (Exception ex) { Program.Log("tabs-paint", ex); }
            }
        }
        private void PaintBar(Graphics g, ViewState v)
        {
            using (System.Drawing.Drawing2D.GraphicsPath gp = ThreeCardPage.Round(Bar, 14))
            {
                using (System.Drawing.Drawing2D.LinearGradientBrush br =
                    new System.Drawing.Drawing2D.LinearGradientBrush(Bar,
                        System.Drawing.Color.FromArgb(245, 34, 18, 46),
                        System.Drawing.Color.FromArgb(245, 14, 8, 22),
                        System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillPath(br, gp);
                using (System.Drawing.Pen p = new System.Drawing.Pen(
                    System.Drawing.Color.FromArgb(226, 186, 104), 1.4f))
                    g.DrawPath(p, gp);
            }
            // Walks display slots rather than engine indices. Engines that are absent from v.Eng
            // are skipped, which leaves their slot empty.
            for (int slot = 0; slot < 3; slot++)
            {
                int i = Order[slot];
                if (v.Eng == null || i >= v.Eng.Length || v.Eng[i] == null) continue;
                IServerEngine e = v.Eng[i];
                System.Drawing.Rectangle r = Tab(i);
                bool sel = i == v.Sel;
                bool hot = v.Hot == Ids[i];
                // The pressed look applies only while the same tab is both hovered and held down,
                // and it shifts the tab 1 px lower.
                bool down = hot && v.Down == Ids[i];
                if (down) r.Offset(0, 1);
                using (System.Drawing.Drawing2D.GraphicsPath gp = ThreeCardPage.Round(r, 10))
                {
                    // A selected tab gets an accent gradient from Light to Dark plus a bright 2 px
                    // border. Other tabs get a translucent accent fill only when hovered, and a
                    // thin border either way.
                    if (sel)
                    {
                        using (System.Drawing.Drawing2D.LinearGradientBrush br =
                            new System.Drawing.Drawing2D.LinearGradientBrush(r,
                                System.Drawing.Color.FromArgb(255, Light(Accent[i], 30)),
                                System.Drawing.Color.FromArgb(255, Dark(Accent[i])),
                                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                            g.FillPath(br, gp);
                        using (System.Drawing.Pen p = new System.Drawing.Pen(
                            System.Drawing.Color.FromArgb(255, 240, 190), 2f))
                            g.DrawPath(p, gp);
                    }
                    else
                    {
                        if (hot)
                        {
                            using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(
                                System.Drawing.Color.FromArgb(120, Accent[i])))
                                g.FillPath(br, gp);
                        }
                        using (System.Drawing.Pen p = new System.Drawing.Pen(hot
                            ? System.Drawing.Color.FromArgb(240, 204, 128)
                            : System.Drawing.Color.FromArgb(120, 150, 112, 62), 1.1f))
                            g.DrawPath(p, gp);
                    }
                }
                System.Drawing.Bitmap lg = logo[i];
                float x = r.X + 6;
                if (lg != null)
                {
                    // Fits the logo to 26 px high, capped at 78 px wide. For a 200x50 logo the
                    // width would be 104, so it is cut to 78 and the height becomes 19.5.
                    float h = 26;
                    float w = lg.Width * h / lg.Height;
                    if (w > 78) { w = 78; h = lg.Height * w / lg.Width; }
                    using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
                    {
                        // Logos on tabs that are neither selected nor hovered are drawn at 75 %
                        // opacity through the alpha entry of the colour matrix.
                        if (!sel && !hot)
                            ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.75f });
                        g.DrawImage(lg, new System.Drawing.Rectangle((int)x, (int)(r.Y + (r.Height - h) / 2f), (int)w, (int)h),
                            0, 0, lg.Width, lg.Height, System.Drawing.GraphicsUnit.Pixel, ia);
                    }
                    // Name and caption text start 8 px after the logo, or 6 px into the tab when
                    // there is no logo.
                    x += w + 8;
                }
                System.Drawing.RectangleF tr = new System.Drawing.RectangleF(x, r.Y + 1, (r.Right - x) - 4, 18);
                ThreeCardPage.Text(g, Names[i], ThreeCardPage.F(14.5f, 600),
                    sel ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(240, 214, 160),
                    tr, StringAlignment.Near, StringAlignment.Center);
                string cap;
                int level;
                // If ShellLogic.CardPill throws, the tab still draws, with an empty caption and
                // dot level 2.
                try { ShellLogic.CardPill(e, out cap, out level); }
                catch { cap = ""; level = 2; }
                ThreeCardPage.Dot(g, new System.Drawing.RectangleF(x, r.Y + 21.5f, 9, 9), level);
                ThreeCardPage.Text(g, cap, ThreeCardPage.F(11.5f, 400),
                    sel ? System.Drawing.Color.FromArgb(246, 238, 252) : System.Drawing.Color.FromArgb(200, 190, 210),
                    new System.Drawing.RectangleF(x + 13, r.Y + 17, (r.Right - x) - 17, 17),
                    StringAlignment.Near, StringAlignment.Center);
            }
            string label, number;
            int dot;
            // The total block fills TotalR, to the right of the third tab, with a fixed label, a
            // status dot and the number from ThreeCardPage.Total.
            ThreeCardPage.Total(v, out label, out number, out dot);
            ThreeCardPage.Text(g, "ออนไลน์รวม", ThreeCardPage.F(11.5f, 400),
                System.Drawing.Color.FromArgb(200, 190, 210),
                new System.Drawing.RectangleF(TotalR.X, TotalR.Y + 1, TotalR.Width, 16),
                StringAlignment.Center, StringAlignment.Center);
            ThreeCardPage.Dot(g, new System.Drawing.RectangleF(TotalR.X + 8, TotalR.Y + 21, 10, 10), dot);
            ThreeCardPage.Text(g, number, ThreeCardPage.F(14.5f, 600),
                System.Drawing.Color.FromArgb(255, 236, 178),
                new System.Drawing.RectangleF(TotalR.X + 18, TotalR.Y + 15, TotalR.Width - 18, 20),
                StringAlignment.Center, StringAlignment.Center);
        }
        /// <summary>
        /// Adds k to each channel and clamps at 255; the alpha is reset to opaque. Accent 0
        /// (196,140,52) with k 30 gives (226,170,82).
        /// </summary>
        private static System.Drawing.Color Light(System.Drawing.Color c, int k)
        {
            return System.Drawing.Color.FromArgb(
                System.Math.Min(255, c.R + k), System.Math.Min(255, c.G + k), System.Math.Min(255, c.B + k));
        }
        /// <summary>
        /// Scales each channel to two fifths with integer division, so (196,140,52) gives
        /// (78,56,20).
        /// </summary>
        private static System.Drawing.Color Dark(System.Drawing.Color c)
        {
            return System.Drawing.Color.FromArgb(c.R * 2 / 5, c.G * 2 / 5, c.B * 2 / 5);
        }

        /// <summary>
        /// Tab rectangles are tested before the bar as a whole. A point on a present engine's tab
        /// returns that engine's id, any other point on the bar returns "drag", and a point outside
        /// the bar returns null.
        /// </summary>
        public static string HitBar(System.Drawing.Point p, ViewState v)
        {
            for (int i = 0; i < 3; i++)
            {
                if (v.Eng == null || i >= v.Eng.Length || v.Eng[i] == null) continue;
                System.Drawing.Rectangle r = Tab(i);
                if (r.Contains(p)) return Ids[i];
            }
            if (Bar.Contains(p)) return "drag";
            return null;
        }

        /// <summary>
        /// The frame is as wide as the wider page type and as tall as the bar plus the taller page
        /// type.
        /// </summary>
        public static readonly int W = System.Math.Max(LegacyPage.W, Lay.W);
        public static readonly int H = TABH + System.Math.Max(LegacyPage.H, Lay.H);
        /// <summary>
        /// Display order of the engines by slot; Tab depends on every engine index 0 to 2 being
        /// present here.
        /// </summary>
        private static readonly int[] Order = new int[] { 0, 2, 1 };
        private static readonly string[] Ids = new string[] { "tab_classic", "tab_yaksa", "tab_legacy" };
        private static readonly string[] Names = new string[] { "คลาสสิก", "เซิฟ PVP", "3K LEGACY" };
        private static readonly System.Drawing.Color[] Accent = new System.Drawing.Color[]
        {
            System.Drawing.Color.FromArgb(196, 140, 52),
            System.Drawing.Color.FromArgb(200, 52, 44),
            System.Drawing.Color.FromArgb(150, 80, 240)
        };
        /// <summary>
        /// Bar and TotalR read W, so they must stay declared after it, because static fields
        /// initialise in textual order. The bar is 860 px wide, centred, and fits inside the TABH
        /// strip from y 4 to 46.
        /// </summary>
        public static readonly System.Drawing.Rectangle Bar = new System.Drawing.Rectangle(W / 2 - 430, 4, 860, 42);
        /// <summary>
        /// Starts 10 px after the third tab's right edge at Bar.X + 654 and ends 8 px short of the
        /// bar's right edge, which makes it 188 px wide.
        /// </summary>
        public static readonly System.Drawing.Rectangle TotalR = new System.Drawing.Rectangle(
            Bar.X + 6 + 654 + 4, Bar.Y + 4, Bar.Right - (Bar.X + 6 + 654 + 4) - 8, Bar.Height - 8);
    }
}
