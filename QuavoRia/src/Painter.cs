/*
 * Builds each window frame in software: it draws the background sheet, card and button sprites,
 * vector-drawn buttons and glyph-path text into one premultiplied 32-bit bitmap. Compose runs the
 * drawing steps in a fixed order, and each step is wrapped by Part, so an exception only records
 * LastError and the rest of the frame still draws. While Defer is set, text and headline drawing
 * on the frame's Graphics is queued in static lists and later replayed by DrawLate onto another
 * Graphics. During replay, plain labels can take hinted DrawString rendering. Text sizes come from
 * layout entries tuned against sample ink widths in Make. Ink widths, fitted strings, row plates
 * and icons are cached, and Dispose releases the cached bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace QuavoRia
{
    /// <summary>
    /// Software renderer. Text is drawn as glyph paths with an optional dark outline; the art is
    /// blitted 1:1 from the sheets.
    /// </summary>
    internal class Painter : IDisposable
    {
        // -------- row plate (taken straight from bg_classic / bg_pvp) --------
        private const int ROW_SRC_X = 250, ROW_SRC_Y = 486, ROW_SRC_W = 390, ROW_SRC_H = 44;
        /// <summary>
        /// ROW_BAND_X is the single sheet column Band samples for the plate background colour of
        /// each row. DrawRow repaints the half-open span ROW_ERASE_X0..ROW_ERASE_X1 with that band
        /// before plates are laid on.
        /// </summary>
        private const int ROW_BAND_X = 380, ROW_ERASE_X0 = 276, ROW_ERASE_X1 = 613;   // 276..<613
        /// <summary>
        /// Plate uses these cap sizes: a left cap CAP_LW wide that starts CAP_L pixels before the
        /// source x, and a right cap CAP_RW wide that starts CAP_R_IN pixels inside the right edge.
        /// </summary>
        private const int CAP_L = 3, CAP_LW = 20, CAP_RW = 20, CAP_R_IN = 15;

        /// <summary>
        /// Source columns in the sheet that Plate cuts caps from. A first row takes its left cap at
        /// HOME_X and a last row takes its right cap at MANAGE_R; other rows use MANAGE_X and
        /// HOME_R.
        /// </summary>
        private const int HOME_X = 259, HOME_R = 375;
        private const int MANAGE_X = 510, MANAGE_R = 628;
        private const int MID_X = 277, MID_X2 = 357;
        /// <summary>
        /// Every Compose draws into this bitmap. It is Lay.W by Lay.H at 96 dpi with premultiplied
        /// alpha, this instance owns it, and Dispose frees it.
        /// </summary>
        public readonly Bitmap Frame;

        /// <summary>
        /// These styles are built once in the constructor. DrawCard, DrawTotal and DrawRow shrink
        /// text through TStyle.At instead of assigning a new Px to these fields.
        /// </summary>
        private readonly TStyle sPill, sTotalLabel, sTotalNum, sCardBtn, sStatus, sNews, sToast, sLink, sDl;
        /// <summary>
        /// Copied from Lay.K when the object is built. It multiplies the outline allowance in Make,
        /// the news marker size, and the edge, glow and shadow widths passed to Fancy.
        /// </summary>
        private readonly float K;
        private static readonly Color Red = Color.FromArgb(255, 110, 90), Grey = Color.FromArgb(170, 164, 156);
        private static readonly Color GoldHover = Color.FromArgb(255, 206, 96);

        /// <summary>
        /// Make adds one line per style here, giving the font, style, size and, when a sample was
        /// measured, the measured and wanted ink and the computed scale.
        /// </summary>
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// Part only ever overwrites this field, so it holds the name and message of the most
        /// recent step that threw, possibly from an earlier frame.
        /// </summary>
        public string LastError = "";

        /// <summary>
        /// LateBegin reads this at the start of each Compose. When it is true, text drawn on the
        /// frame's own Graphics is queued for DrawLate instead of drawn at once.
        /// </summary>
        public static bool Defer;
        /// <summary>
        /// The Graphics that deferral applies to for the current frame. Compose's finally resets it
        /// to null, so deferral never outlasts a Compose call.
        /// </summary>
        private static Graphics lateG;
        /// <summary>
        /// True only while DrawLate runs. Queued actions then draw directly instead of queuing
        /// again, and PaintText may switch to hinted text.
        /// </summary>
        private static bool replaying;

        public Painter()
        {
            K = Lay.K;
            // The fonts have to be loaded before any style is built, because Make measures glyph
            // paths to tune sizes.
            Art.LoadFonts();
            Frame = new Bitmap(Lay.W, Lay.H, PixelFormat.Format32bppPArgb);
            Frame.SetResolution(96, 96);
            // Each Make call reads a layout entry and may rescale the size against a sample ink
            // width, which adds one line to Notes.
            sPill = Make("cardPill");
            sTotalLabel = Make("totalLabel");
            sTotalNum = Make("totalNumber");
            sCardBtn = Make("cardButton");
            sStatus = Make("statusText");
            sNews = Make("newsRow");
            // The toast, link and download styles use fixed Tahoma sizes and are not tuned against
            // a sample.
            sToast = new TStyle(Art.Tahoma, FontStyle.Bold, 12f);
            sLink = new TStyle(Art.Tahoma, FontStyle.Bold, 11.5f); sLink.Stroke = 0.25f;
            sDl = new TStyle(Art.Tahoma, FontStyle.Bold, 10.5f); sDl.Stroke = 0.2f;
            // Dy shifts the vertical placement computed in Text. Stroke adds a pen of that width
            // in the fill colour after the fill in PaintText.
            sPill.Dy = 0.3f; sTotalLabel.Dy = 0.3f;
            sCardBtn.Dy = -0.7f;
            sStatus.Stroke = 0.45f;
            sNews.Stroke = 0.3f;
            // three-card 4K: bump the smallest text a touch
            if (CardRow3.On && Small.On && Small.Boost)
            {
                // Sizes below Small.MIN_PX are raised to that floor and never lowered. For
                // example, with a floor of 13, a 12px style becomes 13px while a 14px style stays
                // as it is.
                foreach (TStyle style in new TStyle[] { sPill, sTotalLabel, sStatus, sNews, sLink, sDl, sToast })
                    if (style.Px < Small.MIN_PX) style.Px = Small.MIN_PX;
                // The total number gets its own floor of 14.7px, separate from Small.MIN_PX.
                if (sTotalNum.Px < 14.7f) sTotalNum.Px = 14.7f;
                sNews.Stroke = 0.2f;
            }
            // DrawNews underlines with this box of bright pixels inside the manualPatch rectangle
            // of the classic sheet. If anything in the scan throws, the box is set to Empty and
            // the underline is skipped.
            try { patchInk = InkBox(Art.Img("bg_classic.png"), Lay.R("manualPatch")); }
            catch { patchInk = Rectangle.Empty; }
        }

        /// <summary>
        /// Only this instance's bitmaps are disposed here: the frame and every cached row, icon and
        /// strip bitmap. The static late queue, the trash list and the hint fonts are shared by all
        /// instances and stay alive.
        /// </summary>
        public void Dispose()
        {
            Frame.Dispose();
            foreach (Bitmap b in rowCache.Values) b.Dispose();
            rowCache.Clear();
            foreach (Bitmap b in midCache.Values) b.Dispose();
            midCache.Clear();
        }

        /// <summary>
        /// Reads the font and size_px of the named entry, then looks for a sample string with a
        /// target ink width. If the target is positive, the sample is measured and the size is
        /// multiplied by target/measured, but only when that ratio lies strictly between 0.85 and
        /// 1.18. For example, a 12px style with target 60 and measured 55 gives x1.091, so the size
        /// becomes about 13.09px. A measured 40 gives x1.5, which is only logged.
        /// </summary>
        private TStyle Make(string name)
        {
            var sm = Lay.T(name);
            string font = Lay.Str(sm, "font");
            var st = new TStyle(Art.Family(font), Art.Style(font), (float)Lay.Num(sm, "size_px"));
            string sample = null;
            double wantInk = 0;
            object o;
            sm.TryGetValue("sample", out o);
            object o2;
            sm.TryGetValue("sample_ink_w", out o2);
            // Two shapes are accepted. One is a numeric sample_ink_w with a separate sample
            // string. The other is a dictionary mapping sample strings to widths, where the first
            // entry with a numeric value is used.
            if (o2 is double && o is string) { sample = (string)o; wantInk = (double)o2; }
            else if (o2 is Dictionary<string, object>)
            {
                foreach (var kv in (Dictionary<string, object>)o2)
                    if (kv.Value is double) { sample = kv.Key; wantInk = (double)kv.Value; break; }
            }
            // An entry with an outline key has 2*K taken from its target, one K for each side,
            // because InkW measures only the bare glyph path.
            if (sm.ContainsKey("outline")) wantInk -= 2 * K;
            if (sample != null && wantInk > 0)
            {
                float ink = InkW(sample, st);
                if (ink > 0)
                {
                    float scale = (float)(wantInk / ink);
                    // The note is written even when the ratio is outside the accepted range and
                    // the size is left unchanged.
                    Notes.Add(name + ": " + ShellFonts.Name(st.Fam) + " " + st.St + " " + st.Px.ToString("0.00") +
                              "px, sample ink " + ink.ToString("0.00") + " want " + wantInk.ToString("0.00") + " -> x" + scale.ToString("0.000"));
                    if (scale > 0.85f && scale < 1.18f) st.Px *= scale;
                    // Every cached width is dropped, including the sample just measured at the old
                    // size.
                    widthCache.Clear();
                }
            }
            else
            {
                Notes.Add(name + ": " + ShellFonts.Name(st.Fam) + " " + st.St + " " + st.Px.ToString("0.00") + "px (no sample)");
            }
            return st;
        }

        /// <summary>
        /// Builds the glyph path at the origin with typographic format, so there is no extra
        /// padding around the string. On failure, the error is noted and the path reset. A retry
        /// runs only when a fallback family exists, is a different object from the current family,
        /// and st.Use accepts it. A failed retry resets the path again, so the caller always gets a
        /// path it must dispose, possibly an empty one, and never an exception.
        /// </summary>
        private static GraphicsPath MakePath(string s, TStyle st)
        {
            var gp = new GraphicsPath();
            try
            {
                gp.AddString(s, st.Fam, (int)st.St, st.Px, PointF.Empty, StringFormat.GenericTypographic);
                return gp;
            }
            catch (Exception e)
            {
                ShellFonts.Note("text '" + ShellFonts.Name(st.Fam) + "'", e);
            }
            try { gp.Reset(); } catch { }
            var fb = ShellFonts.Fallback();
            if (fb != null && !ReferenceEquals(fb, st.Fam) && st.Use(fb))
            {
                // retry with the fallback family; never leave a partially-built path behind
                try { gp.AddString(s, st.Fam, (int)st.St, st.Px, PointF.Empty, StringFormat.GenericTypographic); }
                catch { try { gp.Reset(); } catch { } }
            }
            return gp;
        }

        /// <summary>
        /// Keyed by family name, style, size to three decimals and the text. The whole cache is
        /// dropped once it holds more than 4000 entries.
        /// </summary>
        private readonly Dictionary<string, float> widthCache = new Dictionary<string, float>();
        // width = ink width (path bounds)
        private float InkW(string s, TStyle st)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            string key = ShellFonts.Name(st.Fam) + "|" + (int)st.St + "|" + st.Px.ToString("0.000") + "|" + s;
            float v; if (widthCache.TryGetValue(key, out v)) return v;
            using (var gp = MakePath(s, st)) v = gp.GetBounds().Width;
            if (widthCache.Count > 4000) widthCache.Clear();
            widthCache[key] = v;
            return v;
        }

        // Thai combining marks: a cut must never fall right before one
        private static bool ThaiMark(char c)
        {
            // Matches U+0E31, U+0E34 to U+0E3A and U+0E47 to U+0E4E.
            return c == 0x0E31 || (c >= 0x0E34 && c <= 0x0E3A) || (c >= 0x0E47 && c <= 0x0E4E);
        }

        private readonly Dictionary<string, string> fitCache = new Dictionary<string, string>();
        /// <summary>
        /// Returns s unchanged when it is null-safe and fits, or when maxW is zero or negative.
        /// Otherwise it tries ever shorter prefixes plus "..." and keeps the longest one that fits.
        /// For example, if "ABCDE" is too wide, it tries "ABCD..." and then "ABC...", stopping at
        /// the first that fits. If nothing fits, including a one-character prefix, the result is
        /// "..." alone.
        /// </summary>
        private string Fit(string s, TStyle st, float maxW)
        {
            if (string.IsNullOrEmpty(s) || maxW <= 0 || InkW(s, st) <= maxW) return s ?? "";
            // never trim inside a Thai combining cluster
            string key = st.Px.ToString("0.00") + "|" + (int)maxW + "|" + (int)st.St + "|" + s;
            string hit;
            if (fitCache.TryGetValue(key, out hit)) return hit;
            hit = "...";
            // The cut falls before s[n]. Stepping n back over marks makes s[n] a non-mark, so no
            // mark is ever separated from its base character. Trailing spaces are trimmed before
            // the ellipsis.
            for (int n = s.Length - 1; n > 0; n--)
            {
                while (n > 0 && ThaiMark(s[n])) n--;
                string cand = s.Substring(0, n).TrimEnd() + "...";
                if (InkW(cand, st) <= maxW) { hit = cand; break; }
            }
            // The cache is emptied once it holds more than 500 fitted strings.
            if (fitCache.Count > 500) fitCache.Clear();
            fitCache[key] = hit;
            return hit;
        }

        // -------- one line of text at an anchor: 'l' left, 'm' centre, 'i' ink left edge, else right --------
        private RectangleF Text(Graphics g, string s, TStyle st, Color fill, char anchor, float x, float midY, Color? edge)
        {
            if (string.IsNullOrEmpty(s)) return RectangleF.Empty;
            var path = MakePath(s, st);
            RectangleF b = path.GetBounds();
            float dx;
            switch (anchor)
            {
                case 'm': dx = x - (b.X + b.Width / 2f); break;
                case 'i': dx = x - b.X; break;   // ink left edge at x
                case 'l': dx = x; break;
                case 'r':
                default: dx = x - b.Right; break;
            }
            // The line box (Asc + Desc) * Px is centred on midY and then moved by Dy. For example,
            // Asc 0.9, Desc 0.2, Px 12 and Dy 0.3 give dy = midY - 6.6 + 0.3.
            float dy = midY - (st.Asc + st.Desc) * st.Px / 2f + st.Dy;
            var mm = new Matrix();
            mm.Translate(dx, dy);
            path.Transform(mm);
            mm.Dispose();
            var rr = new RectangleF(b.X + dx, b.Y + dy, b.Width, b.Height);
            // while deferring, the path is drawn after every sprite and disposed with the next frame
            if (Deferring(g))
            {
                // The queued delegate still needs the path, so ownership passes to lateTrash.
                // LateBegin disposes it at the start of the next frame, not here.
                lateTrash.Add(path);
                Late(g, delegate(Graphics gg) { PaintText(gg, path, s, st, fill, edge, dx, dy); });
                return rr;
            }
            try { PaintText(g, path, s, st, fill, edge, dx, dy); }
            finally { path.Dispose(); }
            return rr;
        }

        // edge: a dark pen and offset fills in the edge colour, then the fill and an optional stroke
        private static void PaintText(Graphics g, GraphicsPath path, string s, TStyle st, Color fill, Color? edge, float dx, float dy)
        {
            // on replay, plain labels go through GDI+ text rendering when the transform allows it
            if (replaying && !edge.HasValue && Hinted(g, s, st, fill, dx, dy)) return;
            if (edge.HasValue)
            {
                var ec = edge.Value;
                using (var ed = new Pen(Color.FromArgb(215, ec.R / 3, ec.G / 3, ec.B / 3), 2.7f)
                { LineJoin = LineJoin.Round })
                    g.DrawPath(ed, path);
                using (var eb = new SolidBrush(ec))
                {
                    foreach (var off in new[] { new PointF(-1, 0), new PointF(1, 0), new PointF(0, -1), new PointF(0, 1), new PointF(1, 1) })
                    {
                        GraphicsState sg = g.Save();
                        g.TranslateTransform(off.X, off.Y);
                        g.FillPath(eb, path);
                        g.Restore(sg);
                    }
                }
            }
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (st.Stroke > 0)
                using (var p = new Pen(fill, st.Stroke) { LineJoin = LineJoin.Round })
                    g.DrawPath(p, path);
        }

        /// <summary>
        /// Only the frame's own Graphics is deferred. Drawing on any other Graphics, such as the
        /// three-card canvas, or anything during replay, happens at once.
        /// </summary>
        private static bool Deferring(Graphics g) { return lateG != null && !replaying && ReferenceEquals(g, lateG); }

        // Queues `a` to run after the frame when deferring, else runs it at once.
        public static void Late(Graphics g, Action<Graphics> a)
        {
            // When deferral does not apply, the action runs immediately on the same Graphics.
            if (!Deferring(g)) { a(g); return; }
            // only an identity transform is queued; anything else draws immediately
            using (Matrix m = g.Transform) { if (!m.IsIdentity) { a(g); return; } }
            // the clip in force at the request is re-armed when the action runs
            RectangleF? clip = null;
            // Only the bounding rectangle of a finite clip is kept. Rectangular clips such as
            // those in DrawBar therefore replay exactly, and the queued wrapper restores the
            // target's state afterwards.
            using (Region rg = g.Clip) { if (!rg.IsInfinite(g)) clip = g.ClipBounds; }
            late.Add(delegate(Graphics gg)
            {
                GraphicsState st = gg.Save();
                try { if (clip.HasValue) gg.SetClip(clip.Value); a(gg); }
                finally { gg.Restore(st); }
            });
        }

        /// <summary>
        /// Throws away the previous frame's queue and disposes the paths it kept alive. DrawLate
        /// must therefore run for a frame before the next Compose, or that frame's deferred text is
        /// lost. Deferral is then armed only when Defer is set.
        /// </summary>
        private static void LateBegin(Graphics g)
        {
            late.Clear();
            foreach (IDisposable d in lateTrash)
            {
                try { d.Dispose(); } catch { }
            }
            lateTrash.Clear();
            lateG = Defer ? g : null;
        }

        /// <summary>
        /// Sets the rendering modes on the target and runs every queued action in order. Each
        /// failure is noted separately, so one bad label does not stop the rest. The queue is not
        /// cleared here, so the same frame can be replayed until the next Compose.
        /// </summary>
        public static void DrawLate(Graphics gg)
        {
            replaying = true;
            try
            {
                gg.CompositingMode = CompositingMode.SourceOver;
                gg.PixelOffsetMode = PixelOffsetMode.Half;
                gg.SmoothingMode = SmoothingMode.AntiAlias;
                gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gg.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                foreach (Action<Graphics> a in late)
                {
                    try { a(gg); }
                    catch (Exception e) { ShellFonts.Note("late text", e); }
                }
            }
            finally { replaying = false; }
        }

        /// <summary>
        /// These lists are static and shared by all instances. Only LateBegin clears late and
        /// disposes lateTrash.
        /// </summary>
        private static readonly List<Action<Graphics>> late = new List<Action<Graphics>>();
        private static readonly List<IDisposable> lateTrash = new List<IDisposable>();
        /// <summary>
        /// Keyed by family name, style and device pixel size to two decimals. A font that fails to
        /// build is stored as null so it is not retried.
        /// </summary>
        private static readonly Dictionary<string, Font> hintFonts = new Dictionary<string, Font>();

        // One label drawn with DrawString. Returns false (and the caller keeps its glyph-path
        // rendering) unless the transform is a plain positive scale plus translation and the font
        // can be created.
        private static bool Hinted(Graphics g, string s, TStyle st, Color fill, float dx, float dy)
        {
            float scale;
            PointF origin;
            using (Matrix m = g.Transform)
            {
                float[] e = m.Elements;
                // Elements 1 and 2 are the rotation and shear terms, so any of either, or a
                // non-positive x scale, keeps glyph-path rendering.
                if (Math.Abs(e[1]) > 0.0001f || Math.Abs(e[2]) > 0.0001f || e[0] <= 0f) return false;
                scale = e[0];
                // the path origin in device pixels
                var pts = new PointF[] { new PointF(dx, dy) };
                m.TransformPoints(pts);
                origin = pts[0];
            }
            // em size in device pixels
            float pt = st.Px * scale;
            // For example, an 11.5px style under a scale of 2 needs a 23px font, keyed with
            // "23.00".
            string key = ShellFonts.Name(st.Fam) + "|" + (int)st.St + "|" + pt.ToString("0.00");
            Font fnt;
            if (!hintFonts.TryGetValue(key, out fnt))
            {
                try { fnt = new Font(st.Fam, pt, st.St, GraphicsUnit.Pixel); }
                catch { fnt = null; }
                // Once more than 64 fonts are cached, all of them are disposed and the cache
                // starts over before the new font is stored.
                if (hintFonts.Count > 64)
                {
                    foreach (Font f in hintFonts.Values) if (f != null) f.Dispose();
                    hintFonts.Clear();
                }
                hintFonts[key] = fnt;
            }
            if (fnt == null) return false;
            // The ascent in device pixels is used to put the baseline on a whole pixel.
            float asc = st.Asc * pt;
            var oldG = g.Transform;
            try
            {
                // Drawing happens in device pixels at the origin computed above, so the transform
                // is cleared and restored in the finally.
                g.ResetTransform();
                // non-bold text keeps its spaces from collapsing and takes grid fitting
                bool plain = (st.St & FontStyle.Bold) == 0;
                var oldP = g.PixelOffsetMode;
                // Default pixel offset keeps DrawString anchored where the translation put it
                g.PixelOffsetMode = PixelOffsetMode.Default;
                var oldH = g.TextRenderingHint;
                g.TextRenderingHint = plain ? TextRenderingHint.AntiAliasGridFit : TextRenderingHint.AntiAlias;
                // The baseline origin.Y + asc is rounded and asc taken off again. For example,
                // origin.Y 10.3 and asc 9.6 give round(19.9) = 20, so the text is drawn at y 10.4.
                using (var brush = new SolidBrush(fill))
                    g.DrawString(plain ? s.Replace(' ', '\u00A0') : s, fnt, brush,
                        new PointF((float)Math.Round(origin.X), (float)Math.Round(origin.Y + asc) - asc),
                        StringFormat.GenericTypographic);
                g.TextRenderingHint = oldH;
                g.PixelOffsetMode = oldP;
            }
            finally
            {
                g.Transform = oldG;
                oldG.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Draws the bitmap 1:1 at its own size. Replace uses SourceCopy so the bitmap's alpha
        /// overwrites the target. The mode is always set back to SourceOver, so whatever mode the
        /// caller had is not kept.
        /// </summary>
        private static void Blit(Graphics g, Bitmap b, int x, int y, bool replace)
        {
            g.CompositingMode = replace ? CompositingMode.SourceCopy : CompositingMode.SourceOver;
            g.DrawImage(b, new Rectangle(x, y, b.Width, b.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        /// <summary>
        /// Zero-sized sources are skipped. Unlike Blit, this keeps the caller's compositing mode,
        /// which DrawNews relies on for SourceCopy.
        /// </summary>
        private static void BlitPart(Graphics g, Bitmap b, Rectangle src, int x, int y)
        {
            if (src.Width <= 0 || src.Height <= 0) return;
            g.DrawImage(b, new Rectangle(x, y, src.Width, src.Height), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel);
        }
        private static void Sprite(Graphics g, string name, string page) { Sprite(g, name, page, 0, 0); }
        /// <summary>
        /// Position and replace flag come from the entry returned by Lay.S, with dx and dy added to
        /// the position.
        /// </summary>
        private static void Sprite(Graphics g, string name, string page, int dx, int dy)
        {
            var si = Lay.S(name);
            var im = Art.Sprite(si, page);
            Blit(g, im, si.X + dx, si.Y + dy, si.Replace);
        }

        /// <summary>
        /// Set once in the constructor. An empty box turns off the patch hover underline.
        /// </summary>
        private Rectangle patchInk;
        /// <summary>
        /// Scans every pixel of r with GetPixel and keeps the extent of pixels whose R+G+B is over
        /// 420, returned as a half-open rectangle. For example, bright pixels at x 100..140 and y
        /// 50..55 give (100,50,41,6). When no pixel qualifies, the result is Empty.
        /// </summary>
        private static Rectangle InkBox(Bitmap b, Rectangle r)
        {
            int l = int.MaxValue, t = int.MaxValue, rt = -1, bt = -1;
            for (int y = r.Y; y < r.Bottom; y++)
                for (int x = r.X; x < r.Right; x++)
                {
                    Color c = b.GetPixel(x, y);
                    if (c.R + c.G + c.B > 420) { if (x < l) l = x; if (x > rt) rt = x; if (y < t) t = y; if (y > bt) bt = y; }
                }
            return rt < 0 ? Rectangle.Empty : Rectangle.FromLTRB(l, t, rt + 1, bt + 1);
        }

        /// <summary>
        /// k is the width and height of each corner arc's ellipse, so the corner radius is k/2.
        /// Passing the rectangle's height, as DrawCard does, gives fully round ends.
        /// </summary>
        internal static GraphicsPath Round(RectangleF r, float k)
        {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, k, k, 180, 90);
            p.AddArc(r.Right - k, r.Y, k, k, 270, 90);
            p.AddArc(r.Right - k, r.Bottom - k, k, k, 0, 90);
            p.AddArc(r.X, r.Bottom - k, k, k, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Runs one drawing step and turns any exception into LastError. Whatever the step drew
        /// before throwing stays in the frame.
        /// </summary>
        private void Part(string name, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                // one broken piece must not blank the whole window
                LastError = name + ": " + e.Message;
            }
        }

        // ====================================================================
        public void Compose(ViewState v)
        {
            using (var g = Graphics.FromImage(Frame))
            {
              try
              {
                // The previous frame's queue is cleared and deferral armed before anything draws.
                LateBegin(g);
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.InterpolationMode = InterpolationMode.NearestNeighbor;     // art is 1:1
                g.SmoothingMode = SmoothingMode.AntiAlias;                   // real-coordinate lines take AA

                string page = v.Page;
                // The background goes down with SourceCopy, so its pixels replace whatever the
                // previous frame left where it covers.
                Blit(g, Art.Img(v.BgFile), 0, 0, true);

                Bitmap cardArt = null;
                if (CardRow3.On && v.HasLegacy)
                {
                    // three-card mode: the cards are drawn on their own canvas and applied afterwards
                    cardArt = CardRow3.Canvas(v);
                    using (Graphics cg = Graphics.FromImage(cardArt))
                    {
                        cg.PixelOffsetMode = PixelOffsetMode.Half;
                        cg.InterpolationMode = InterpolationMode.NearestNeighbor;
                        cg.SmoothingMode = SmoothingMode.AntiAlias;
                        cg.TranslateTransform(-CardRow3.CanvasBox.X, -CardRow3.CanvasBox.Y);
                        // Sel 0 or 1 draws the selected sprite for that side. Any other value
                        // draws no selected card.
                        if (v.Sel < 2) Part("card", delegate { Sprite(cg, v.Sel == 0 ? "card_L_selected" : "card_R_selected", page); });
                        Part("cardL", delegate { DrawCard(cg, v, 0); });
                        Part("cardR", delegate { DrawCard(cg, v, 1); });
                    }
                }
                else
                {
                    if (v.Sel < 2) Part("card", delegate { Sprite(g, v.Sel == 0 ? "card_L_selected" : "card_R_selected", page); });
                    Part("cardL", delegate { DrawCard(g, v, 0); });
                    Part("cardR", delegate { DrawCard(g, v, 1); });
                }
                // The steps run in this order, and later steps paint over earlier ones where they
                // overlap.
                Part("total", delegate { DrawTotal(g, v); });
                Part("links", delegate { DrawLinks(g, v); });
                Part("news", delegate { DrawNews(g, v); });
                Part("download buttons", delegate { DrawDl(g, v); });
                Part("bar", delegate { DrawBar(g, v); });
                Part("buttons", delegate { DrawButtons(g, v); });
                Part("start", delegate { DrawStart(g, v); });
                // The card canvas is applied after the start button, so the three-card art sits
                // above every earlier step.
                if (v.HasLegacy && CardRow3.On && cardArt != null)
                    Part("three cards", delegate { CardRow3.Apply(g, cardArt, v); });
                if (v.HasLegacy && !LegacyTab.Hidden && !CardRow3.On)
                    Part("legacy tab", delegate { LegacyTab.Draw(g, v); });
                // Going through Late puts the toast at the end of the deferred queue, so it
                // replays after all other queued text. When it is not deferred, Part catches its
                // errors; when it is, DrawLate does.
                Part("toast", delegate { Late(g, delegate(Graphics gg) { DrawToast(gg, v); }); });
              }
              finally { lateG = null; }   // a thrown part must not leave deferral on for the next frame
            }
        }

        // -------- cards --------
        private static string DotName(string kind, int dot) { return "dot_" + kind + (dot == 1 ? "_red" : dot == 0 ? "_green" : "_grey"); }

        /// <summary>
        /// Draws card c, where 0 is the left side and 1 the right. The pill and the button label
        /// are drawn only outside three-card mode. The hover or pressed sprite is drawn in both
        /// modes, and the busy bar appears only on a card that is not focused.
        /// </summary>
        private void DrawCard(Graphics g, ViewState v, int c)
        {
            string side = c == 0 ? "L" : "R";
            string page = v.Page;
            var eng = v.Eng[c];
            bool focused = v.Sel == c;
            bool three = CardRow3.On && v.HasLegacy;

            if (!three)
            {
                // ---- pill: dot + value, centred in the pill ----
                var pm = Lay.T("cardPill");
                string pill; int pillOut;
                ShellLogic.CardPill(eng, out pill, out pillOut);
                // pillOut picks both the text colour and, through DotName, the dot sprite: 1 is
                // red, 0 uses the layout colour, and anything else is grey.
                Color pc = pillOut == 1 ? Red
                    : pillOut == 0 ? Lay.Col(pm, "color")
                    :                Grey;
                Rectangle dpr = Lay.R("card" + side + "_pillDot"), prr = Lay.R("card" + side + "_pillText");
                PointF pt = Lay.At(pm, side);
                float inkW = (float)Lay.Num(pm, "sample_ink_w");
                // gap is the space the layout leaves between the dot and the sample ink, and
                // center is the midpoint of dot plus sample. For example, dot x 300..310, pill
                // point 350 and sample ink 40 give gap 20 and center 335.
                float gap = pt.X - inkW / 2f - dpr.Right;
                float center = (dpr.X + pt.X + inkW / 2f) / 2f;
                TStyle s = sPill;
                float iw = InkW(pill, s), pw = dpr.Width + gap + iw;
                float room = prr.Width - 6;
                // When dot, gap and text overflow the pill's text rectangle less 6px, only the
                // text is shrunk, so that it fills what is left after the dot and gap.
                if (pw > room) { s = sPill.At(sPill.Px * (room - dpr.Width - gap) / iw); iw = InkW(pill, s); pw = dpr.Width + gap + iw; }
                int dx = (int)Math.Round(center - pw / 2f);
                var pillDot = Lay.S(DotName("card", pillOut));
                // The whole unit is centred on center. The dot keeps its sprite's offset relative
                // to the cardL_pillDot rectangle.
                Blit(g, Art.Sprite(pillDot, page), dx + (pillDot.X - Lay.R("cardL_pillDot").X), pillDot.Y, false);
                Text(g, pill, s, pc, 'i', dx + dpr.Width + gap, pt.Y, null);
            }

            // ---- action button: max text width 122, per-side art from the atlas ------
            string id = "btn" + side;
            // A press only counts on the hovered control, so dn implies hv.
            bool hv = v.Hot == id, dn = hv && v.Down == id;
            if (hv) Sprite(g, "cardbtn_" + side + (dn ? "_pressed" : "_hover") + (focused ? "_sel" : ""), page);
            if (!three)
            {
              var bm = Lay.T("cardButton");
              string label = ShellLogic.CardLabel(eng, focused);
              // b moves the label one pixel down and right while pressed.
              PointF bt = Lay.At(bm, side); int b = dn ? 1 : 0;
              // The per-side outline colour is passed as the edge, so the label gets the dark edge
              // treatment in PaintText.
              Color ol = Lay.Hex(Lay.Str(Lay.Obj(bm, "outline"), side));
              TStyle s = sCardBtn;
              float lw = InkW(label, s);
              // For example, a label measuring 150px is scaled by 122/150, so it ends up about
              // 122px wide.
              if (lw > 122) s = sCardBtn.At(sCardBtn.Px * 122 / lw);
              RectangleF lr = Text(g, label, s, Lay.Col(bm, "color"), 'm', bt.X + b, bt.Y + b, ol);
              // the tick follows the label's ink left edge
              if (focused && label == "เลือกอยู่")
              {
                  var bs = Lay.S("tick_btn_" + side);
                  var avs = Lay.Obj(Lay.Root, "approved_sample_values");
                  float tickDx = bs.X - (float)Lay.Num(avs, "tick_" + side + "_label_start_x");
                  Blit(g, Art.Sprite(bs, page), (int)Math.Round(lr.Left + tickDx), bs.Y + b, false);
              }
            }

            // ---- progress bar on the button ------------------------------------------
            int busy = ShellLogic.BusyPercent(eng);
            if (!focused && busy >= 0)
            {
                Rectangle br = Lay.R("card" + side + "_button");
                // The track is inset 44px on each side, sits 9px above the button bottom and is
                // 3.4px tall.
                var track = new RectangleF(br.X + 44, br.Bottom - 9, br.Width - 88, 3.4f);
                using (var tp = Round(track, track.Height))
                using (var tb = new SolidBrush(Color.FromArgb(170, 20, 8, 4)))
                    g.FillPath(tb, tp);
                // The fill is never narrower than its height, so 0% still shows a round dot. For
                // example, a 112px track at 50% fills 56px.
                float fw = Math.Max(track.Height, track.Width * busy / 100f);
                using (var fp = Round(new RectangleF(track.X, track.Y, fw, track.Height), track.Height))
                using (var fb = new SolidBrush(Color.FromArgb(255, 240, 170)))
                    g.FillPath(fb, fp);
            }
        }

        // -------- total pill --------
        private void DrawTotal(Graphics g, ViewState v)
        {
            var lm = Lay.T("totalLabel");
            var nm = Lay.T("totalNumber");
            string label, number;
            int totalDot;
            // three-card mode totals every card; otherwise the two cards
            if (CardRow3.On && v.HasLegacy) ShellLogic.TotalPill(v.Eng, out label, out number, out totalDot);
            else ShellLogic.TotalPill(v.Eng[0], v.Eng[1], out label, out number, out totalDot);
            Rectangle dotR = Lay.R("totalPillDot"), pillR = Lay.R("totalPill");
            PointF tlp = Lay.At(lm, null), tnp = Lay.At(nm, null);
            // g1 is the layout gap from the dot to the label. g2 is the gap between the end of the
            // sample label ink and the start of the sample number ink, because the number's anchor
            // is the right edge of its sample.
            float g1 = tlp.X - dotR.Right;
            float g2 = tnp.X - (float)Lay.Num(nm, "sample_ink_w") - (tlp.X + (float)Lay.Num(lm, "sample_ink_w"));
            float center = (dotR.X + tnp.X) / 2f;
            float room = pillR.Width - 20;
            float lw = InkW(label, sTotalLabel);
            float nw = InkW(number, sTotalNum);
            float total = dotR.Width + g1 + lw + g2 + nw;
            if (total > room)   // first give up some of the gap between label and number
            {
                // The gap never goes below 7px. For example, with room 150, total 170 and g2 12,
                // g2 becomes 7 and the total 165.
                g2 = Math.Max(7f, g2 - (total - room));
                total = dotR.Width + g1 + lw + g2 + nw;
            }
            TStyle tl = sTotalLabel, tn = sTotalNum;
            if (total > room)   // still too wide (huge speeds): shrink both proportionally
            {
                // Both fonts are scaled by the same factor, so the two texts together fill what is
                // left after the dot and both gaps.
                float scale = (room - dotR.Width - g1 - g2) / (lw + nw);
                tl = tl.At(tl.Px * scale); tn = tn.At(tn.Px * scale);
                lw = InkW(label, tl); nw = InkW(number, tn);
                total = dotR.Width + g1 + lw + g2 + nw;
            }
            int dx = (int)Math.Round(center - total / 2f);
            var dotP = Lay.S(DotName("total", totalDot));
            Blit(g, Art.Sprite(dotP, v.Page), dx + (dotP.X - dotR.X), dotP.Y, false);
            RectangleF lr = Text(g, label, tl, Lay.Col(lm, "color"), 'l', dx + dotR.Width + g1, tlp.Y, null);
            // A number starting with a digit uses the layout colour. Anything else is red when
            // totalDot is 1 and grey otherwise.
            Color numberColor = (number.Length > 0 && char.IsDigit(number[0])) ? Lay.Col(nm, "color")
                : (totalDot == 1 ? Red : Grey);
            Text(g, number, tn, numberColor, 'i', Math.Max(lr.Right + 6, dx + dotR.Width + g1 + lw + g2), tnp.Y, null);
        }

        // ======== link grid ========
        private void DrawLinks(Graphics g, ViewState v)
        {
            for (int i = 0; i < ShellLogic.LINK_RECTS.Length; i++)
            {
                Rectangle cr = ShellLogic.LINK_RECTS[i];
                bool en = ShellLogic.LinkEnabled(v.Cur, i);
                string id = "link_" + ShellLogic.LINK_KEYS[i];
                if (ShellLogic.Hidden(v, id)) continue;
                bool hv = en && v.Hot == id, dn = hv && v.Down == id;
                int d = dn ? 1 : 0;
                // The cell is inset half a pixel on each side, so the plate and its edge pen stay
                // within the cell rectangle.
                var r = new RectangleF(cr.X + 0.5f, cr.Y + 0.5f, cr.Width - 1, cr.Height - 1);
                const float rad = 11f;
                using (var sh = Round(new RectangleF(r.X + 1, r.Y + 2, r.Width, r.Height), rad))
                using (var tb = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                    g.FillPath(tb, sh);
                Color fillTop = !en ? Color.FromArgb(235, 52, 48, 46)
                    : dn ? Color.FromArgb(250, 28, 12, 6)
                    : hv ? Color.FromArgb(250, 74, 34, 14)
                    :      Color.FromArgb(245, 48, 22, 10);
                Color fillBot = !en ? Color.FromArgb(235, 28, 26, 25)
                    : dn ? Color.FromArgb(250, 12, 5, 2)
                    : hv ? Color.FromArgb(250, 30, 12, 5)
                    :      Color.FromArgb(245, 16, 7, 3);
                using (var p = Round(r, rad))
                using (var fb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), fillTop, fillBot, LinearGradientMode.Vertical))
                    g.FillPath(fb, p);
                Color edgeT = !en ? Color.FromArgb(128, 120, 112) : (hv ? Color.FromArgb(255, 232, 150) : Color.FromArgb(236, 190, 100));
                Color edgeB = !en ? Color.FromArgb(78, 72, 66) : Color.FromArgb(150, 88, 28);
                using (var p = Round(r, rad))
                using (var eb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), edgeT, edgeB, LinearGradientMode.Vertical))
                using (var ep = new Pen(eb, hv ? 1.8f : 1.5f))
                    g.DrawPath(ep, p);
                if (en)
                {
                    using (var p = Round(new RectangleF(r.X + 2.5f, r.Y + 2.5f, r.Width - 5, r.Height - 5), rad - 3))
                    using (var ip = new Pen(Color.FromArgb(hv ? 90 : 55, 255, 230, 170), 0.8f))
                        g.DrawPath(ip, p);
                }
                Color tc = !en ? Color.FromArgb(150, 142, 134) : (hv ? GoldHover : Color.FromArgb(255, 240, 200));
                Color ek = !en ? Color.FromArgb(140, 132, 124) : (hv ? Color.FromArgb(255, 220, 120) : Color.FromArgb(240, 196, 96));
                string lab = ShellLogic.LINK_LABELS[i];
                float sz = 13f;
                float gap = 5f;
                // The icon, the gap and the label ink are measured as one unit, and cx is that
                // unit's left edge. A pressed cell shifts the whole unit by one pixel.
                float contentW = sz + gap + InkW(lab, sLink);
                float cx = cr.X + (cr.Width - contentW) / 2f + d, cy = cr.Y + cr.Height / 2f + d;
                // The cell index picks the icon shape.
                LinkIcon(g, i, cx, cy - sz / 2f, sz, ek, !en ? Color.FromArgb(40, 37, 35) : Color.FromArgb(40, 16, 6));
                Text(g, lab, sLink, tc, 'i', cx + sz + gap, cy + 0.5f, null);
            }
        }

        // ======== download buttons: Pause/Resume + Cancel, greyed while unavailable ========
        private void DrawDl(Graphics g, ViewState v)
        {
            var e = v.Cur;
            if (!ShellLogic.DlShown(e)) return;                    // the row is dropped entirely
            bool enP = ShellLogic.DlEnabled(e);
            bool paused = ShellLogic.DlState(e) == 3;
            Rectangle[] cr = { ShellLogic.DL_PAUSE_RECT, ShellLogic.DL_CANCEL_RECT };
            string[] id = { "dl_pause", "dl_cancel" };
            string[] label = { ShellLogic.DlPauseLabel(e), "ยกเลิก" };
            for (int i = 0; i < 2; i++)
            {
                Rectangle bnd = cr[i];
                bool en = enP, hv = en && v.Hot == id[i], dn = hv && v.Down == id[i];
                int d = dn ? 1 : 0;
                var r = new RectangleF(bnd.X + 0.5f, bnd.Y + 0.5f, bnd.Width - 1, bnd.Height - 1);
                const float rad = 9f;
                using (var sh = Round(new RectangleF(r.X + 1, r.Y + 2, r.Width, r.Height), rad))
                using (var tb = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                    g.FillPath(tb, sh);
                bool paBtn = paused && i == 0;   // the Resume button while paused
                Color fillTop = !en ? Color.FromArgb(240, 52, 48, 46) : dn ? Color.FromArgb(252, 28, 12, 6) : hv ? Color.FromArgb(252, 92, 42, 16) : paBtn ? Color.FromArgb(250, 84, 38, 12) : Color.FromArgb(250, 48, 22, 10);
                Color fillBot = !en ? Color.FromArgb(240, 28, 26, 25) : dn ? Color.FromArgb(252, 12, 5, 2) : hv ? Color.FromArgb(252, 36, 14, 5) : paBtn ? Color.FromArgb(250, 40, 16, 4) : Color.FromArgb(250, 16, 7, 3);
                using (var p = Round(r, rad))
                using (var fb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), fillTop, fillBot, LinearGradientMode.Vertical))
                    g.FillPath(fb, p);
                Color edgeT = !en ? Color.FromArgb(128, 120, 112) : hv ? Color.FromArgb(255, 232, 150) : Color.FromArgb(236, 190, 100);
                Color edgeB = !en ? Color.FromArgb(78, 72, 66) : Color.FromArgb(150, 88, 28);
                using (var p = Round(r, rad))
                using (var eb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), edgeT, edgeB, LinearGradientMode.Vertical))
                using (var ep = new Pen(eb, hv ? 1.7f : 1.4f))
                    g.DrawPath(ep, p);
                Color tc = !en ? Color.FromArgb(150, 142, 134) : (hv ? GoldHover : Color.FromArgb(255, 240, 200));
                Color ek = !en ? Color.FromArgb(140, 132, 124) : (hv ? Color.FromArgb(255, 220, 120) : Color.FromArgb(240, 196, 96));
                float sz = 9f;
                float gap = 5f;
                float contentW = sz + gap + InkW(label[i], sDl);
                float cx = bnd.X + (bnd.Width - contentW) / 2f + d, cy = bnd.Y + bnd.Height / 2f + d;
                // Cancel always takes the cross (kind 2). The first button takes the play triangle
                // (kind 1) while paused and the pause bars (kind 0) otherwise.
                DlIcon(g, i == 1 ? 2 : (paused ? 1 : 0), cx, cy - sz / 2f, sz, ek);
                Text(g, label[i], sDl, tc, 'i', cx + sz + gap, cy + 0.5f, null);
            }
        }

        // pause bars, play triangle or a cross
        private static void DlIcon(Graphics g, int kind, float x, float y, float s, Color c)
        {
            using (var pen = new Pen(c, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var br = new SolidBrush(c))
            {
                if (kind == 0) { g.FillRectangle(br, x + s * 0.12f, y, s * 0.28f, s); g.FillRectangle(br, x + s * 0.6f, y, s * 0.28f, s); }
                else if (kind == 1) g.FillPolygon(br, new[] { new PointF(x + s * 0.1f, y), new PointF(x + s, y + s / 2f), new PointF(x + s * 0.1f, y + s) });
                else { g.DrawLine(pen, x + 1, y + 1, x + s - 1, y + s - 1); g.DrawLine(pen, x + s - 1, y + 1, x + 1, y + s - 1); }
            }
        }

        // 0: 'f' badge, 1: people, else: exchange arrows (drawn, not typed as emoji)
        private static void LinkIcon(Graphics g, int kind, float x, float y, float s, Color c, Color dark)
        {
            if (kind == 0)
            {
                using (var tb = Round(new RectangleF(x, y, s, s), 5))
                using (var br = new SolidBrush(c))
                    g.FillPath(br, tb);
                // 'f' takes the dark colour
                using (var gp = new GraphicsPath())
                {
                    // If the glyph path cannot be built, the badge is left without its letter.
                    if (ShellFonts.AddPath(gp, "f", Art.Tahoma, FontStyle.Bold, s * 1.05f))
                    {
                        RectangleF gb = gp.GetBounds();
                        // The letter's ink is centred at 0.62 of the badge width and its bottom is
                        // set 0.2px below the badge bottom.
                        using (var m = new Matrix()) { m.Translate(x + s * 0.62f - (gb.X + gb.Width / 2f), y + s - (gb.Y + gb.Height) + 0.2f); gp.Transform(m); }
                        using (var br = new SolidBrush(dark)) g.FillPath(br, gp);
                    }
                }
            }
            else if (kind == 1)
            {
                using (var c2 = new SolidBrush(Color.FromArgb(c.A * 3 / 4, c)))
                {
                    g.FillEllipse(c2, x + s * 0.56f, y + s * 0.1f, s * 0.32f, s * 0.32f);
                    g.FillPie(c2, x + s * 0.44f, y + s * 0.5f, s * 0.56f, s * 0.7f, 180, 180);
                }
                using (var br = new SolidBrush(c))
                {
                    g.FillEllipse(br, x + s * 0.12f, y + s * 0.06f, s * 0.4f, s * 0.4f);
                    g.FillPie(br, x - s * 0.02f, y + s * 0.52f, s * 0.68f, s * 0.86f, 180, 180);
                }
            }
            else
            {
                using (var pen = new Pen(c, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                using (var br = new SolidBrush(c))
                {
                    float y1 = y + s * 0.32f, y2 = y + s * 0.72f, hd = s * 0.24f;
                    g.DrawLine(pen, x + s * 0.05f, y1, x + s * 0.72f, y1);
                    g.FillPolygon(br, new[] { new PointF(x + s, y1), new PointF(x + s - hd * 1.3f, y1 - hd), new PointF(x + s - hd * 1.3f, y1 + hd) });
                    g.DrawLine(pen, x + s * 0.28f, y2, x + s * 0.95f, y2);
                    g.FillPolygon(br, new[] { new PointF(x, y2), new PointF(x + hd * 1.3f, y2 - hd), new PointF(x + hd * 1.3f, y2 + hd) });
                }
            }
        }

        // -------- news --------
        private void DrawNews(Graphics g, ViewState v)
        {
            var e = v.Cur;
            var nm = Lay.T("newsRow");
            float tx = (float)Lay.Num(nm, "title_x"), dr = (float)Lay.Num(nm, "date_right_x"), y0 = (float)Lay.Num(nm, "first_row_mid_y"), rh = (float)Lay.Num(nm, "row_h");
            Color col = Lay.Col(nm, "color"), hov = Lay.Col(nm, "color_hover"), cd = Lay.Col(nm, "color_date");
            var items = e.News;

            // three-card 4K: the separator lines are restored from the background and redrawn at the
            // new row positions
            if (CardRow3.On && Small.On && Small.Boost)
            {
                Bitmap bg = Art.Img(v.BgFile); int rw = Small.LINE_X1 - Small.LINE_X0;
                CompositingMode oldC = g.CompositingMode;
                g.CompositingMode = CompositingMode.SourceCopy;
                // SourceCopy copies background pixels exactly. Each old separator row is covered
                // by the sheet row three pixels above it, and the first old line's pixels are
                // copied onto each new row.
                foreach (int ly in Small.OldLines) BlitPart(g, bg, new Rectangle(Small.LINE_X0, ly - 3, rw, 1), Small.LINE_X0, ly);
                foreach (int ly in Small.NewLines) BlitPart(g, bg, new Rectangle(Small.LINE_X0, Small.OldLines[0], rw, 1), Small.LINE_X0, ly);
                g.CompositingMode = oldC;
            }
            // A null item is skipped but keeps its slot, so later rows stay at y0 + i * rh.
            int count = items == null ? 0 : Math.Min(items.Count, Lay.NewsRows.Length);
            for (int i = 0; i < count; i++)
            {
                var it = items[i];
                if (it == null) continue;
                Rectangle nrm = Lay.NewsRows[i];
                float mid = y0 + i * rh;
                bool hot = v.Hot == "news" + i;
                if (hot)
                {
                    int rightEdge = ShellLogic.NewsRightLimit(e, i);
                    // The band starts two pixels left of the row and stops at the smaller of the
                    // row width plus 4 and the row's right limit.
                    int n = Math.Min(nrm.Width + 4, rightEdge - (nrm.X - 2));
                    using (var sb = new LinearGradientBrush(new Rectangle(nrm.X - 3, nrm.Y, nrm.Width + 6, nrm.Height), Color.FromArgb(70, 214, 150, 60), Color.FromArgb(10, 214, 150, 60), LinearGradientMode.Horizontal))
                        g.FillRectangle(sb, nrm.X - 2, nrm.Y, n, nrm.Height - 1);
                }
                float bx = nrm.X + 6.3f;
                // The marker is a diamond 5*K wide on each side of its centre and 5*K tall above
                // and below mid.
                float eh = 5f * K, ev = 5f * K;
                using (var mkb = new LinearGradientBrush(new RectangleF(bx - eh, mid - ev - 1, eh * 2, ev * 2 + 2), Color.FromArgb(255, 220, 110), Color.FromArgb(220, 60, 20), LinearGradientMode.Vertical))
                    g.FillPolygon(mkb, new[] { new PointF(bx, mid - ev), new PointF(bx + eh, mid), new PointF(bx, mid + ev), new PointF(bx - eh, mid) });
                int rightLimit = ShellLogic.NewsRightLimit(e, i);
                // int.MaxValue means the row has no right limit. The date is shown only in that
                // case and only when it is not empty.
                string ds = string.IsNullOrEmpty(it.date) || rightLimit != int.MaxValue ? "" : "[ " + it.date + " ]";
                float dsW = InkW(ds, sNews);
                // For example, right edge 600, title x 300 and date ink 80 leave 600 - (80 + 14) -
                // 300 = 206px for the title.
                float maxTitleW = (rightLimit != int.MaxValue ? Math.Min(dr, rightLimit) : dr) - (dsW > 0 ? dsW + 14 : 0) - tx;
                Text(g, Fit(it.title ?? "", sNews, maxTitleW), sNews, hot ? hov : col, 'l', tx, mid, null);
                if (dsW > 0)
                    Text(g, ds, sNews, hot ? hov : cd, 'r', dr, mid, null);
            }
            // auto-update checkbox and the hover marks
            if (e.AutoUpdate) Sprite(g, "tick_box", v.Page);
            // The hover outline is a 1px gold rectangle drawn just inside the checkbox rectangle.
            if (v.Hot == "auto") { Rectangle ab = Lay.R("autoUpdateBox"); using (var p = new Pen(GoldHover, 1f)) g.DrawRectangle(p, ab.X + 0.5f, ab.Y + 0.5f, ab.Width - 1, ab.Height - 1); }
            // The underline sits one pixel under the patch ink but never lower than one pixel
            // above the bottom of the manualPatch rectangle.
            if (v.Hot == "patch" && !patchInk.IsEmpty) using (var b = new SolidBrush(GoldHover)) g.FillRectangle(b, patchInk.X, Math.Min(patchInk.Bottom + 1, Lay.R("manualPatch").Bottom - 1), patchInk.Width, 1);
        }

        // the right-hand text width, the room left for the status line and the strip width
        public void MeasureBar(ViewState v, out float rightW, out float statusRoom, out float strip)
        {
            var sm = Lay.T("statusText");
            var statPt = Lay.At(sm, null);
            var rt = Lay.Obj(sm, "right_text");
            var at = Lay.Pt(rt["at"]);
            string rs = ShellLogic.RightText(v.Cur);
            float rw = InkW(rs, sStatus);
            // the right-hand column may use at most ~46% of the strip; shorter forms are tried first
            float maxRW = (at.X - statPt.X) * 0.46f;
            // The longer form is tried first, then up to two shorter ones, stopping as soon as one
            // fits within 46% of the strip.
            for (int side = 1; side <= 2 && rw > maxRW; side++) { rs = ShellLogic.RightText(v.Cur, side); rw = InkW(rs, sStatus); }
            rightW = rw;
            strip = at.X - statPt.X;
            statusRoom = (rw > 0 ? at.X - rw - 16f : at.X) - statPt.X - 2;
        }

        // ======== status text + right-hand text + progress bar ========
        private void DrawBar(Graphics g, ViewState v)
        {
            var e = v.Cur;
            var sm = Lay.T("statusText");
            // art progress bar, filled to the current fraction
            var fillS = Lay.S("bar_fill");
            var fim = Art.Sprite(fillS, v.Page);
            double fv = ShellLogic.BarFill(e);
            int fillRight = fillS.X;
            if (fv > 0)
            {
                int cap = Lay.BarCap;
                // The fill is at least two caps wide. A fraction of 1 or more blits the whole
                // sprite. Otherwise the sprite's body is cut at w - cap and its own right cap is
                // placed after it. For example, width 300, cap 6 and 0.5 give source 0..144 plus
                // the cap 294..300 drawn at x+144.
                int w = (int)Math.Round(fillS.W * fv);
                if (w < cap * 2) w = cap * 2;
                if (w >= fillS.W) Blit(g, fim, fillS.X, fillS.Y, false);
                else
                {
                    BlitPart(g, fim, new Rectangle(0, 0, w - cap, fillS.H), fillS.X, fillS.Y);
                    BlitPart(g, fim, new Rectangle(fillS.W - cap, 0, cap, fillS.H), fillS.X + w - cap, fillS.Y);
                }
                // With no fill, fillRight stays at the sprite's left edge.
                fillRight = fillS.X + Math.Min(w, fillS.W);
            }

            PointF statPt = Lay.At(sm, null);
            float statX = (float)Lay.Num(sm, "sample_ink_x");
            var rt = Lay.Obj(sm, "right_text");
            var at = Lay.Pt(rt["at"]);
            string right = ShellLogic.RightText(e);
            float rightW = InkW(right, sStatus);
            // <= ~46% of the strip for the right-hand column
            float maxRightW = (at.X - statPt.X) * 0.46f;
            for (int side = 1; side <= 2 && rightW > maxRightW; side++)
            {
                right = ShellLogic.RightText(e, side);
                rightW = InkW(right, sStatus);
            }
            float roomR = (rightW > 0 ? at.X - rightW - 16f : at.X) - statPt.X - 2;
            string status = Fit(e.StatusText ?? "", sStatus, roomR);
            Color onFill = Lay.Col(sm, "color_on_fill"), onTrack = e.StatusIsError ? Lay.Col(sm, "color_error") : Lay.Col(sm, "color_on_track");
            // one colour over the fill, another over the track: the colour flips where the fill ends
            var barR = Lay.R("progressBar");
            // The text is split only when the fill ends strictly inside the bar. cutStart backs up
            // past the end cap, but never more than 4px left of the bar.
            bool split = fillRight > barR.X && fillRight < fillS.X + fillS.W;
            int cutStart = split ? Math.Max(barR.X - 4, fillRight - Lay.BarCap - 1) : fillRight;
            // The clip changes are wrapped in Save and Restore. Under deferral, Late captures each
            // clip's bounds, so the split is kept on replay.
            GraphicsState gs = g.Save();
            if (cutStart > barR.X)
            {
                // Text left of cutStart is drawn in the on-fill colour.
                g.SetClip(Rectangle.FromLTRB(barR.X - 4, barR.Y - 6, cutStart, barR.Bottom + 6));
                Text(g, status, sStatus, onFill, 'i', statX, statPt.Y, null);
                Text(g, right, sStatus, onFill, 'r', at.X, at.Y, null);
            }
            if (split)
            {
                // This band reaches two pixels past the fill end.
                g.SetClip(Rectangle.FromLTRB(cutStart, barR.Y - 6, Math.Min(fillRight + 2, barR.Right + 4), barR.Bottom + 6));
                // over the fill's end cap the text is thickened by one pixel all round
                foreach (var off in new[] { new PointF(-1, 0), new PointF(1, 0), new PointF(0, -1), new PointF(0, 1),
                                            new PointF(-1, -1), new PointF(1, 1), new PointF(-1, 1), new PointF(1, -1) })
                {
                    Text(g, status, sStatus, onFill, 'i', statX + off.X, statPt.Y + off.Y, null);
                    Text(g, right, sStatus, onFill, 'r', at.X + off.X, at.Y + off.Y, null);
                }
            }
            // Everything from cutStart rightwards takes the track colour, or the error colour when
            // the status is an error.
            g.SetClip(Rectangle.FromLTRB(Math.Max(cutStart, barR.X - 4), barR.Y - 6, barR.Right + 4, barR.Bottom + 6));
            Text(g, status, sStatus, onTrack, 'i', statX, statPt.Y, null);
            Text(g, right, sStatus, onTrack, 'r', at.X, at.Y, null);
            g.Restore(gs);
        }

        // ======== row plates + window buttons (hover swaps only) ========
        private void DrawButtons(Graphics g, ViewState v)
        {
            string page = v.Page;
            DrawRow(g, v);
            if (v.Hot == "min") Sprite(g, "min_hover", page);
            if (v.Hot == "close") Sprite(g, "close_hover", page);
        }

        /// <summary>
        /// The sum of absolute RGB differences, with alpha ignored. For example, (10,20,30) against
        /// (12,18,30) gives 4.
        /// </summary>
        private static int Diff(Color a, Color b)
        {
            return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);
        }

        /// <summary>
        /// ICON_SRC are sheet rectangles of the three row icons. ICON_REF_X gives each icon a
        /// column whose pixel on the same line is used as the plate colour to compare against.
        /// </summary>
        private static readonly Rectangle[] ICON_SRC = { new Rectangle(281, 499, 20, 19), new Rectangle(400, 499, 24, 19), new Rectangle(533, 500, 18, 18) };
        private static readonly int[] ICON_REF_X = { 277, 399, 527 };
        /// <summary>
        /// rowCache holds plate sources keyed by page and state, plus icons keyed by page, state
        /// and index. bandCache holds one colour column per page, and midCache one strip per plate
        /// source bitmap.
        /// </summary>
        private readonly Dictionary<string, Bitmap> rowCache = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, Color[]> bandCache = new Dictionary<string, Color[]>();
        private readonly Dictionary<Bitmap, Bitmap> midCache = new Dictionary<Bitmap, Bitmap>();

        /// <summary>
        /// One opaque colour per plate line is sampled at ROW_BAND_X. Pages other than "classic"
        /// read bg_pvp.png.
        /// </summary>
        private Color[] Band(string page)
        {
            Color[] a; if (bandCache.TryGetValue(page, out a)) return a;
            Bitmap bg = Art.Img(page == "classic" ? "bg_classic.png" : "bg_pvp.png");
            a = new Color[ROW_SRC_H];
            for (int y = 0; y < ROW_SRC_H; y++) { Color c = bg.GetPixel(ROW_BAND_X, ROW_SRC_Y + y); a[y] = Color.FromArgb(255, c.R, c.G, c.B); }
            bandCache[page] = a;
            return a;
        }

        /// <summary>
        /// Copies the plate region of the page's sheet. States 1 and 2 lay the hover or pressed
        /// sprites of all three buttons on top, shifted into plate coordinates. Pixels within 4 of
        /// their line's band colour are then made transparent, keeping their RGB. This full
        /// GetPixel and SetPixel pass runs once for each page and state, and the result is cached.
        /// </summary>
        private Bitmap RowSource(string page, int state)
        {
            string k = page + "|" + state;
            Bitmap hit; if (rowCache.TryGetValue(k, out hit)) return hit;
            Bitmap bg = Art.Img(page == "classic" ? "bg_classic.png" : "bg_pvp.png");
            hit = new Bitmap(ROW_SRC_W, ROW_SRC_H, PixelFormat.Format32bppArgb);
            hit.SetResolution(96, 96);
            using (Graphics gg = Graphics.FromImage(hit))
            {
                gg.CompositingMode = CompositingMode.SourceCopy;
                gg.InterpolationMode = InterpolationMode.NearestNeighbor;
                gg.PixelOffsetMode = PixelOffsetMode.Half;
                gg.DrawImage(bg, new Rectangle(0, 0, ROW_SRC_W, ROW_SRC_H), ROW_SRC_X, ROW_SRC_Y, ROW_SRC_W, ROW_SRC_H, GraphicsUnit.Pixel);
                if (state > 0)
                    foreach (string b in new[] { "btn_home", "btn_reg", "btn_manage" })
                    {
                        var si = Lay.S(b + (state == 1 ? "_hover" : "_pressed"));
                        Bitmap im = Art.Sprite(si, page);
                        gg.DrawImage(im, new Rectangle(si.X - ROW_SRC_X, si.Y - ROW_SRC_Y, im.Width, im.Height), 0, 0, im.Width, im.Height, GraphicsUnit.Pixel);
                    }
            }
            Color[] band = Band(page);
            for (int y = 0; y < ROW_SRC_H; y++)
                for (int x = 0; x < ROW_SRC_W; x++)
                {
                    Color c = hit.GetPixel(x, y);
                    if (Diff(c, band[y]) <= 4) hit.SetPixel(x, y, Color.FromArgb(0, c.R, c.G, c.B));
                }
            rowCache[k] = hit;
            return hit;
        }

        // one row icon cut out of its plate: alpha grows with the distance from the plate colour
        // beside it
        private Bitmap RowIcon(string page, int state, int i)
        {
            string k = page + "|" + state + "|icon" + i;
            Bitmap hit; if (rowCache.TryGetValue(k, out hit)) return hit;
            Bitmap src = RowSource(page, state);
            Rectangle s = ICON_SRC[i];
            hit = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppArgb);
            hit.SetResolution(96, 96);
            Color[] band = Band(page);
            for (int y = 0; y < s.Height; y++)
            {
                int ay = s.Y - ROW_SRC_Y + y;
                Color bgEdge = src.GetPixel(ICON_REF_X[i] - ROW_SRC_X, ay);
                // Pixels that RowSource made transparent are compared using the band colour of
                // their line instead.
                if (bgEdge.A == 0) bgEdge = band[ay];
                for (int x = 0; x < s.Width; x++)
                {
                    Color c = src.GetPixel(s.X - ROW_SRC_X + x, ay);
                    if (c.A == 0) c = band[ay];
                    int d = Diff(c, bgEdge);
                    int a = d <= 16 ? 0 : d >= 48 ? 255 : (d - 16) * 255 / 32;
                    hit.SetPixel(x, y, Color.FromArgb(a, c.R, c.G, c.B));
                }
            }
            rowCache[k] = hit;
            return hit;
        }

        /// <summary>
        /// Keyed by the source bitmap reference. Because RowSource caches its bitmaps, each page
        /// and state gets one strip, and Dispose releases it.
        /// </summary>
        private Bitmap RowMid(Bitmap src)
        {
            Bitmap hit; if (midCache.TryGetValue(src, out hit)) return hit;
            hit = new Bitmap(2, ROW_SRC_H, PixelFormat.Format32bppArgb);
            hit.SetResolution(96, 96);
            // interior columns 27 and 107 of the plate, stretched between the caps
            for (int y = 0; y < ROW_SRC_H; y++)
            {
                hit.SetPixel(0, y, src.GetPixel(27, y));
                hit.SetPixel(1, y, src.GetPixel(107, y));
            }
            midCache[src] = hit;
            return hit;
        }

        /// <summary>
        /// sx is a sheet x, turned into plate-bitmap x by subtracting ROW_SRC_X. The slice lands at
        /// dx on the plate's sheet row, at full plate height.
        /// </summary>
        private static void Slice(Graphics g, Bitmap src, int sx, int sw, int dx)
        {
            g.DrawImage(src, new Rectangle(dx, ROW_SRC_Y, sw, ROW_SRC_H), sx - ROW_SRC_X, 0, sw, ROW_SRC_H, GraphicsUnit.Pixel);
        }

        // ======== plate: left cap, stretched interior, right cap ========
        private void Plate(Graphics g, Bitmap src, Rectangle r, bool first, bool last)
        {
            int sx1 = first ? HOME_X : MANAGE_X;
            Slice(g, src, sx1 - CAP_L, CAP_LW, r.X - CAP_L);
            int interior0 = r.X - CAP_L + CAP_LW;
            int interior1 = r.Right - CAP_R_IN;
            if (interior1 > interior0)
            {
                var mid = RowMid(src);
                var oldI = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.Bilinear;   // 2px strip stretched: smooth slide
                using (var wa = new ImageAttributes())
                {
                    wa.SetWrapMode(WrapMode.TileFlipXY);   // no dark samples from beyond the edge
                    g.DrawImage(mid, new Rectangle(interior0, ROW_SRC_Y, interior1 - interior0, ROW_SRC_H), 0, 0, 2, ROW_SRC_H, GraphicsUnit.Pixel, wa);
                }
                g.InterpolationMode = oldI;
            }
            int sx2 = last ? MANAGE_R : HOME_R;
            Slice(g, src, sx2 - CAP_R_IN, CAP_RW, r.Right - CAP_R_IN);
        }

        /// <summary>
        /// The left and right points sit 15.5px below the top, the flat top is 3px down and the
        /// flat bottom 4px up. For example, a 44px-tall plate at y 0 has its points at y 15.5, its
        /// top at 3 and its bottom at 40.
        /// </summary>
        private static GraphicsPath PlateInside(Rectangle r)
        {
            // the inner hexagon of a plate
            float l = r.X, rt = r.Right, t = r.Y + 3, bo = r.Bottom - 4, mid = r.Y + 15.5f;
            var p = new GraphicsPath();
            p.AddPolygon(new[] { new PointF(l + 4, mid), new PointF(l + 13.5f, t), new PointF(rt - 13.5f, t),
                                 new PointF(rt - 3, mid), new PointF(rt - 13.5f, bo), new PointF(l + 13.5f, bo) });
            return p;
        }

        /// <summary>
        /// Built on the first DrawRow call and kept afterwards. The boost floor is checked only at
        /// that moment.
        /// </summary>
        private TStyle sRow;
        /// <summary>
        /// Saves the drawing modes, erases the whole row span with the band colours, then lays a
        /// plate for each visible row from the source that matches its state. Next comes the
        /// separate community overlay, then each row's icon and label. The caller's modes are
        /// restored at the end.
        /// </summary>
        private void DrawRow(Graphics g, ViewState v)
        {
            string page = v.Page;
            if (sRow == null)
            {
                sRow = new TStyle(Art.Tahoma, FontStyle.Bold, 11.5f);
                sRow.Stroke = 0.1f;
                if (CardRow3.On && Small.On && Small.Boost && sRow.Px < Small.MIN_PX) sRow.Px = Small.MIN_PX;
            }
            Color[] band = Band(page);
            CompositingMode oldC = g.CompositingMode;
            InterpolationMode oldI = g.InterpolationMode;
            PixelOffsetMode oldP = g.PixelOffsetMode;
            SmoothingMode oldS = g.SmoothingMode;
            // The erase uses SourceCopy with smoothing off, so the band replaces earlier pixels
            // exactly, one 1px line per plate line.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.SmoothingMode = SmoothingMode.None;
            // erase the row to the plate's background band
            for (int y = 0; y < ROW_SRC_H; y++)
                using (var bb = new SolidBrush(band[y]))
                    g.FillRectangle(bb, ROW_ERASE_X0, ROW_SRC_Y + y, ROW_ERASE_X1 - ROW_ERASE_X0, 1);
            g.CompositingMode = CompositingMode.SourceOver;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;   // plate is a 1:1 blit
            g.PixelOffsetMode = PixelOffsetMode.Half;
            bool comm = ShellLogic.DonateEnabled(v.Cur);
            var cr = ShellLogic.Rows(v);
            // When the last row's rectangle is empty, the row before it takes the end cap.
            bool lastHidden = cr[cr.Length - 1].IsEmpty;   // last row hidden: the one before it takes the end cap
            int count = cr.Length;
            var state = new int[count];
            for (int i = 0; i < count; i++)
            {
                string id = ShellLogic.ROW_IDS[i];
                // Only the donate row can be disabled, and only when DonateEnabled is false.
                bool en = id != "donate" || comm;   // community unavailable greys out
                bool hv = en && v.Hot == id, dn = hv && v.Down == id;
                // A state is stored for every row, hidden ones included, because the overlay and
                // label loops below read it by index. 2 means pressed, 1 hovered and 0 normal.
                state[i] = dn ? 2 : hv ? 1 : 0;
                if (ShellLogic.Hidden(v, id)) continue;
                Plate(g, RowSource(page, state[i]), cr[i], i == 0, i == count - 1 || (lastHidden && i == count - 2));
            }
            // Smoothing is restored before the overlay, so the hexagon uses the caller's smoothing
            // mode.
            g.SmoothingMode = oldS;
            // the separate community plate
            var lastR = ShellLogic.ROW_RECTS[count - 1];
            int ls = state[count - 1];
            bool donHid = ShellLogic.Hidden(v, "donate");
            if (!donHid)
            {
                using (var p = PlateInside(lastR))
                {
                    if (comm)
                    {
                        // The fill colours follow state: brightest on hover, darkest when pressed.
                        Color gtop = ls == 2 ? Color.FromArgb(215, 120, 20, 12) : ls == 1 ? Color.FromArgb(225, 196, 44, 24) : Color.FromArgb(215, 158, 28, 18);
                        Color gbot = ls == 2 ? Color.FromArgb(215, 50, 6, 4) : ls == 1 ? Color.FromArgb(225, 104, 14, 8) : Color.FromArgb(215, 74, 8, 6);
                        using (var gb = new LinearGradientBrush(new RectangleF(lastR.X, lastR.Y + 2, lastR.Width, lastR.Height - 5), gtop, gbot, LinearGradientMode.Vertical))
                            g.FillPath(gb, p);
                        using (var strip = new GraphicsPath())
                        {
                            // The 7px highlight strip is intersected with the hexagon region, so
                            // the gloss never spills outside the plate.
                            strip.AddRectangle(new RectangleF(lastR.X, lastR.Y + 3, lastR.Width, 7));
                            using (var rg = new Region(p))
                            using (var rs = new Region(strip))
                            {
                                rg.Intersect(rs);
                                using (var sb = new LinearGradientBrush(new RectangleF(lastR.X, lastR.Y + 3, lastR.Width, 8), Color.FromArgb(ls == 1 ? 80 : 55, 255, 214, 120), Color.FromArgb(0, 255, 214, 120), LinearGradientMode.Vertical))
                                    g.FillRegion(sb, rg);
                            }
                        }
                        using (var pen = new Pen(Color.FromArgb(ls == 1 ? 210 : 150, 255, 200, 90), 0.9f))
                            g.DrawPath(pen, p);
                    }
                    else
                        using (var ob = new SolidBrush(Color.FromArgb(150, 38, 36, 35)))
                            g.FillPath(ob, p);
                }
            }
            // icons + labels
            for (int i = 0; i < count; i++)
            {
                var r = cr[i];
                string lab = ShellLogic.ROW_LABELS[i];
                bool donateRow = i == count - 1;
                bool rowEnabled = !donateRow || comm;   // donate is greyed when community is unavailable
                if (donateRow && donHid) continue;      // hidden donate row: no plate and no label
                int s = state[i]; int d = s == 2 ? 1 : 0;
                float ix = donateRow ? 16 : ICON_SRC[i].Width - 2;
                float gap = 5;
                TStyle stl = sRow;
                float iw = InkW(lab, stl);
                float room = r.Width - 18;   // keep 9px of clear plate on each side
                // The label shrinks to fit 9px of clear plate on each side, but never below 0.75
                // of its size. For example, room 100, icon 18, gap 5 and label 100 give a factor
                // of 0.77. A 120px label would need 0.64 and is held at 0.75.
                if (ix + gap + iw > room) { stl = sRow.At(sRow.Px * Math.Max(0.75f, (room - ix - gap) / iw)); iw = InkW(lab, stl); }
                // The icon, gap and label are centred together and the left edge is rounded to a
                // whole pixel.
                float icoX = (float)Math.Round(r.X + (r.Width - (ix + gap + iw)) / 2f) + d;
                float textY = r.Y + 15.5f + d;        // pressed: icon and text shift by one pixel
                if (donateRow)
                {
                    GemIcon(g, icoX, textY - 8, ix, rowEnabled, s);   // 16px gem
                }
                else { var im = RowIcon(page, s, i); g.DrawImage(im, new Rectangle((int)icoX - 1, ICON_SRC[i].Y + d, im.Width, im.Height), 0, 0, im.Width, im.Height, GraphicsUnit.Pixel); }
                Color lc = !rowEnabled ? Color.FromArgb(150, 142, 134)
                    : donateRow ? (s == 1 ? Color.FromArgb(255, 236, 150) : Color.FromArgb(255, 218, 110))
                    : s == 2 ? Color.FromArgb(214, 204, 186) : s == 1 ? Color.FromArgb(255, 236, 170) : Color.FromArgb(250, 243, 226);
                Text(g, lab, stl, lc, 'i', icoX + ix + gap, textY, null);
            }
            g.CompositingMode = oldC; g.InterpolationMode = oldI; g.PixelOffsetMode = oldP;
        }

        // ---- gem icon drawn with the client's colour palette ----
        private static void GemIcon(Graphics g, float x, float y, float s, bool en, int state)
        {
            float h = s * 0.92f;
            var ptTL = new PointF(x + s * 0.22f, y + h * 0.06f);
            var ptTR = new PointF(x + s * 0.78f, y + h * 0.06f);
            PointF ptL = new PointF(x, y + h * 0.36f), ptR = new PointF(x + s, y + h * 0.36f);
            var ptB = new PointF(x + s * 0.5f, y + h);
            PointF ptM1 = new PointF(x + s * 0.36f, y + h * 0.36f), ptM2 = new PointF(x + s * 0.64f, y + h * 0.36f);
            var ptK = new PointF(x + s * 0.5f, y + h * 0.06f);
            var outline = new[] { ptTL, ptTR, ptR, ptB, ptL };
            Color fillA = !en ? Color.FromArgb(175, 168, 160) : state == 1 ? Color.FromArgb(255, 250, 200) : Color.FromArgb(255, 240, 160);
            Color fillB = !en ? Color.FromArgb(105, 100, 95) : state == 1 ? Color.FromArgb(240, 160, 40) : Color.FromArgb(214, 136, 28);
            Color edge = !en ? Color.FromArgb(80, 76, 72) : Color.FromArgb(140, 78, 12);
            var oldS = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var outP = new Pen(Color.FromArgb(230, 0, 0, 0), 2.2f) { LineJoin = LineJoin.Round })
                g.DrawPolygon(outP, outline);
            using (var fb = new LinearGradientBrush(new RectangleF(x, y, s, h + 1), fillA, fillB, LinearGradientMode.Vertical))
                g.FillPolygon(fb, outline);
            using (var lb = new SolidBrush(Color.FromArgb(en ? 120 : 60, 255, 255, 235)))
                g.FillPolygon(lb, new[] { ptTL, ptK, ptM1, ptL });
            using (var lb = new SolidBrush(Color.FromArgb(en ? 70 : 40, 255, 255, 235)))
                g.FillPolygon(lb, new[] { ptK, ptTR, ptR, ptM2 });
            using (var sb = new SolidBrush(Color.FromArgb(en ? 60 : 30, 120, 50, 0)))
                g.FillPolygon(sb, new[] { ptM2, ptR, ptB });
            using (var pen = new Pen(edge, 0.8f))
            {
                g.DrawLine(pen, ptL, ptR); g.DrawLine(pen, ptK, ptM1); g.DrawLine(pen, ptK, ptM2);
                g.DrawLine(pen, ptM1, ptB); g.DrawLine(pen, ptM2, ptB);
                g.DrawLine(pen, ptTL, ptM1); g.DrawLine(pen, ptTR, ptM2);
            }
            if (en)
            {
                float sx = x + s * 0.9f, sy = y + h * 0.02f, big = s * 0.2f, small = big * 0.3f;
                using (var sp = new SolidBrush(Color.FromArgb(state == 1 ? 255 : 235, 255, 255, 225)))
                    g.FillPolygon(sp, new[] { new PointF(sx, sy - big), new PointF(sx + small, sy - small), new PointF(sx + big, sy),
                                              new PointF(sx + small, sy + small), new PointF(sx, sy + big), new PointF(sx - small, sy + small),
                                              new PointF(sx - big, sy), new PointF(sx - small, sy - small) });
            }
            g.SmoothingMode = oldS;
        }

        /// <summary>
        /// Picks the start button art by state. Disabled uses the disabled sprite and its own
        /// gradient, edge and size, with the width capped at min(max_width, 176*K) and no glow.
        /// Pressed moves the label by one pixel with a faint glow, and hover uses a strong glow. In
        /// the normal state, a label equal to the specific string uses a pre-drawn sprite instead
        /// of Fancy.
        /// </summary>
        private void DrawStart(Graphics g, ViewState v)
        {
            var e = v.Cur;
            string page = v.Page;
            var sm = Lay.T("startLabel");
            string lab = ShellLogic.StartLabel(e);
            bool en = ShellLogic.StartEnabled(e);
            bool hv = en && v.Hot == "start", dn = hv && v.Down == "start";
            PointF c = Lay.At(sm, null);
            float maxw = (float)Lay.Num(sm, "max_width");
            if (!en)
            {
                Sprite(g, "start_disabled", page);
                var di = Lay.Obj(sm, "disabled");
                Fancy(g, lab, (float)Lay.Num(di, "size_px"), c, Math.Min(maxw, 176 * K), Lay.Cols(di["gradient"]), Lay.Col(di, "edge"), (float)Lay.Num(di, "edge_px") * K, Color.Empty, K);
                return;
            }
            Color[] grad = Lay.Cols(sm["gradient"]);
            Color edge = Lay.Col(sm, "edge");
            float px = (float)Lay.Num(sm, "size_px");
            float edgePx = (float)Lay.Num(sm, "edge_px") * K;
            if (dn)
            {
                Sprite(g, "start_pressed", page);
                Fancy(g, lab, px, new PointF(c.X + 1, c.Y + 1), maxw, grad, edge, edgePx, Color.FromArgb(90, 255, 200, 90), K);
                return;
            }
            if (hv)
            {
                Sprite(g, "start_hover", page);
                Fancy(g, lab, px, c, maxw, grad, edge, edgePx, Color.FromArgb(235, 255, 226, 130), K);
                return;
            }
            if (lab == "เริ่มเกม") Sprite(g, "start_label_play", page);
            else Fancy(g, lab, px, c, maxw, grad, edge, edgePx, Color.FromArgb(115, 255, 150, 50), K);
        }

        /// <summary>
        /// Draws nothing for empty text or alpha of 0 or less, and caps alpha at 255. The box is
        /// centred in the newsText rectangle, 26px tall and 34px wider than the fitted text. Its
        /// fill alpha is a*238/255, so a of 128 gives 119.
        /// </summary>
        private void DrawToast(Graphics g, ViewState v)
        {
            if (string.IsNullOrEmpty(v.Toast) || v.ToastAlpha <= 0) return;
            int a = Math.Min(255, v.ToastAlpha);
            Rectangle nr = Lay.R("newsText");
            float cx = nr.X + nr.Width / 2f, cy = nr.Y + nr.Height / 2f + 1;
            string text = Fit(v.Toast, sToast, nr.Width - 60);
            float w = InkW(text, sToast) + 34, h = 26;
            var box = new RectangleF(cx - w / 2f, cy - h / 2f, w, h);
            using (var p = Round(box, 10))
            {
                using (var bb = new SolidBrush(Color.FromArgb(a * 238 / 255, 20, 6, 4)))
                    g.FillPath(bb, p);
                using (var pen = new Pen(Color.FromArgb(a, 230, 180, 90), 1.2f))
                    g.DrawPath(pen, p);
            }
            Text(g, text, sToast, Color.FromArgb(a, 255, 230, 170), 'm', cx, cy, null);
        }

        // slanted headline text: optional glow, drop shadow, edge pen, vertical gradient fill and a
        // light rim on the upper half
        public static void Fancy(Graphics g, string s, float px, PointF center, float maxW, Color[] grad, Color edge, float edgeW, Color glow, float k)
        {
            if (string.IsNullOrEmpty(s)) return;
            if (Deferring(g))
            {
                Late(g, delegate(Graphics gg) { Fancy(gg, s, px, center, maxW, grad, edge, edgeW, glow, k); });
                return;
            }
            using (var path = new GraphicsPath())
            {
                if (!ShellFonts.AddPath(path, s, Art.Tahoma, FontStyle.Bold, px)) return;
                RectangleF b = path.GetBounds();
                if (b.Width <= 0 || b.Height <= 0) return;
                // For example, a 200px path with maxW 150 is scaled by 0.75, and one narrower than
                // maxW keeps scale 1.
                float sc = Math.Min(1f, maxW / b.Width);
                using (var m = new Matrix())
                {
                    // Each call prepends, so points are first moved to centre the path on the
                    // origin, then scaled, sheared by -0.16 and finally moved to center.
                    m.Translate(center.X, center.Y);
                    m.Shear(-0.16f, 0f);
                    m.Scale(sc, sc);
                    m.Translate(-(b.X + b.Width / 2f), -(b.Y + b.Height / 2f));
                    path.Transform(m);
                }
                RectangleF tb = path.GetBounds();
                var oldS = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (glow.A > 0)
                {
                    for (int i = 7; i >= 1; i--)
                        using (var gp = new Pen(Color.FromArgb(Math.Max(1, glow.A * (8 - i) / 36), glow), edgeW + i * 2.6f * k) { LineJoin = LineJoin.Round })
                            g.DrawPath(gp, path);
                }
                using (var sp = new Pen(Color.FromArgb(120, 0, 0, 0), edgeW + 2.5f * k) { LineJoin = LineJoin.Round })
                {
                    GraphicsState st = g.Save();
                    g.TranslateTransform(1.5f * k, 2f * k);
                    g.DrawPath(sp, path);
                    g.Restore(st);
                }
                using (var ep = new Pen(edge, edgeW) { LineJoin = LineJoin.Round })
                    g.DrawPath(ep, path);
                using (var fb = new LinearGradientBrush(new RectangleF(tb.X, tb.Y - 1, tb.Width, tb.Height + 2), grad[0], grad[grad.Length - 1], LinearGradientMode.Vertical))
                {
                    var pos = new float[grad.Length];
                    // The gradient stops are evenly spaced. For example, three colours sit at 0,
                    // 0.5 and 1.
                    for (int i = 0; i < grad.Length; i++) pos[i] = (float)i / (grad.Length - 1);
                    fb.InterpolationColors = new ColorBlend { Colors = grad, Positions = pos };
                    g.FillPath(fb, path);
                }
                GraphicsState cs = g.Save();
                // The clip is the top 55% of the ink bounds plus a 4px margin, and Save and
                // Restore put back the caller's clip.
                g.SetClip(new RectangleF(tb.X - 4, tb.Y - 4, tb.Width + 8, tb.Height * 0.55f));
                using (var hp = new Pen(Color.FromArgb(110, 255, 255, 240), Math.Max(1f, edgeW * 0.3f)) { LineJoin = LineJoin.Round })
                    g.DrawPath(hp, path);
                g.Restore(cs);
                g.SmoothingMode = oldS;
            }
        }
    }
}
