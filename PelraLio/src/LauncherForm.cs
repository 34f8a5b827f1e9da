/*
 * Draws a shaped launcher window from an embedded image and keeps it on screen through one of two
 * paths. LoadArt splits bg.png into a per-pixel alpha mask and a premultiplied opaque bitmap.
 * BuildBase paints the static card titles into that bitmap once, making it the base layer. Each
 * invalidation is clipped and merged into a dirty-rectangle list. In layered mode, Present redraws
 * each dirty rectangle into the scene through Compose, masks it through Combine into a DIB, and
 * pushes the whole DIB with UpdateLayeredWindow. After repeated push failures the form switches to
 * a magenta colour-key window, where OnPaint applies the same mask instead. AnimTick paces the
 * pulse and bar redraws, and slow-frame timings can turn on lite mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PelraLio
{
    public partial class LauncherForm : Form
    {
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
        /// <summary>
        /// Present calls this with flag 2 and a BLEND whose format is 1, so the per-pixel alpha in
        /// the DIB decides the window shape, and 'fade' scales the whole window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, IntPtr pptDst,
            ref SZ psize, IntPtr hdcSrc, ref PT pprSrc, int crKey, ref BLEND pblend, int dwFlags);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        /// <summary>
        /// The returned bits pointer lets Combine write ARGB rows straight into the bitmap that
        /// memDC holds.
        /// </summary>
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr hdc, ref BIH bmi, int usage, out IntPtr bits, IntPtr section, int offset);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetShortPathName(string longPath, StringBuilder shortPath, int size);
        [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Unicode)]
        static extern void SHChangeNotifyPath(int eventId, int flags, string item1, string item2);

        const int ROW_Y = 476, ROW_H = 14, ROWS = 4;
        const int ROW_X0 = 160, ROW_X1 = 818;
        const int TEST_LOGIN_PORT = 32010;
        const string TEST_HEADER = "TEST SERVER : GM ONLY";
        const TextFormatFlags TF = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        /// <summary>
        /// AnimTick keeps redrawing the bar only in Progress and Ready; the other modes repaint
        /// only when something else invalidates the bar.
        /// </summary>
        enum BarMode { Hidden, Ready, Progress, Done, Busy, Error, Idle, Status }

        BarMode barMode = BarMode.Hidden;
        bool filesOk, installing;
        bool? serverOn, mainOn, testOn;
        bool mainWeb, testWeb;
        int players;
        bool updateFailed;
        int sweep;
        bool autoUpd, skipped;
        Updater pendingUp;
        bool gmMode;
        bool testSrv, pvpSrv;
        bool pvpReading;
        bool? pvpOpen;
        bool? pvpOn;
        string pvpMsg;

        Bitmap pristineArt;
        readonly bool inTestFolder;
        Program.MaintState maint;
        bool gmUnlocked, gmChecking, maintReading;
        readonly Timer maintTimer, animTimer, serverTimer;
        readonly ContextMenuStrip menu;
        readonly ToolTip tip;
        readonly Font fNews, fNewsB, fHead, fSub, fPill, fCount, fSel, fBtn, fBar, fBarBig, fSmall;
        string hot, pressed;
        int hoverRow = -1;
        bool playEnabled;
        string updaterStatus, statusText, speedText;
        Color statusColor;
        double progress;
        readonly Queue<KeyValuePair<DateTime, long>> speedWin;
        List<NewsItem> news;
        Updater up;
        string website, registerUrl, game;
        int loginPort;
        /// <summary>
        /// Per-pixel alpha arrays indexed y * scene width + x; shapeA comes from LoadArt, and
        /// bannerA can only raise it while BannerOn is true.
        /// </summary>
        readonly int[] shapeA, bannerA;
        /// <summary>
        /// baseLayer holds the static art; scene is the working copy that Compose rebuilds per
        /// rectangle before masking.
        /// </summary>
        Bitmap baseLayer, scene;
        /// <summary>
        /// Created on the first layered Present and released in Dispose, with the original object
        /// selected back first.
        /// </summary>
        IntPtr memDC, dib, dibBits, dibOld;
        /// <summary>
        /// Window opacity passed to UpdateLayeredWindow; AnimTick raises it by 51 per tick, so it
        /// climbs from 0 to 255 in five ticks.
        /// </summary>
        byte fade;
        bool layered, needUlw;
        /// <summary>
        /// Kept non-overlapping by AddDirty; emptied by Present, by OnPaint in keyed mode, and by
        /// SwitchToKeyed.
        /// </summary>
        readonly List<Rectangle> dirtyRects;
        bool lite, forceAnim;
        /// <summary>
        /// Environment.TickCount values; AnimTick compares them to throttle frames and to stop
        /// animating after 8 seconds without input.
        /// </summary>
        int lastInput, lastAnim;
        /// <summary>
        /// perfSeen skips warm-up presents; perfFrames counts only the sampled small updates that
        /// feed the lite-mode decision.
        /// </summary>
        int perfFrames, perfSeen;
        long tCompose, tCombine, tUlw, tBar, tPlay;
        double perfMs, perfMax;
        readonly Timer renderTimer;
        readonly Bitmap[] pulseCache;
        string pulseKey;
        double playPulse;
        bool keyed;
        int ulwFails;
        /// <summary>
        /// A value of 0 or more pins the play pulse to that cache frame and enables the pulse even
        /// when the window is not layered.
        /// </summary>
        int previewPulse;
        ToolStripMenuItem miAuto, miCheck, miPatch, miReport, miGm, miUninstall, miClose;
        Manifest lastManifest;
        bool makingTest, selfUpdating;
        string shownMaintLine;

        // ===== STATE =====
        bool PvpUsable() { return pvpOpen == true && !inTestFolder; }

        // 0 = classic, 1 = test, 2 = pvp
        int Sel()
        {
            // Test wins over PVP. PVP is chosen while pvpOpen is true or still null, but not
            // false. Example: testSrv false, pvpSrv true, pvpOpen null and not in the test folder
            // gives 2.
            if (testSrv) return 1;
            if (pvpSrv && pvpOpen != false && !inTestFolder) return 2;
            return 0;
        }

        bool? SelOn()
        {
            switch (Sel())
            {
                // Sel can return 2 while pvpOpen is null, and in that case no on/off state is
                // reported.
                case 2: return pvpOpen == true ? pvpOn : null;
                case 1: return testOn;
            }
            return mainOn;
        }

        bool MaintOn() { return maint != null && maint.on; }
        /// <summary>
        /// Maintenance blocks play unless the test server is selected or GM access is unlocked.
        /// </summary>
        bool MaintBlocked() { return MaintOn() && !testSrv && !gmUnlocked; }
        /// <summary>
        /// Besides drawing the banner, this widens the alpha mask in OnPaint and Combine so the
        /// banner area is visible.
        /// </summary>
        bool BannerOn() { return testSrv || gmUnlocked || Sel() == 2; }

        // ===== EMBEDDED ASSETS =====
        static Stream ResStream(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }

        // bg.png's alpha is a shape mask. Returned separately: in a layered window
        // per-pixel alpha (AC_SRC_ALPHA) requires PREMULTIPLIED colour.
        static int[] LoadArt(out Bitmap flat, out int outW, out int outH)
        {
            int w; int h;
            using (Bitmap raw = new Bitmap(ResStream("bg.png")))
            {
                w = raw.Width; h = raw.Height;
                // Redrawing into a fresh 32bpp ARGB bitmap makes LockBits read ARGB ints whatever
                // pixel format the PNG was stored in.
                Bitmap norm = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                using (Graphics nb = Graphics.FromImage(norm))
                {   // copy, not blend
                    nb.CompositingMode = CompositingMode.SourceCopy;
                    nb.DrawImage(raw, new Rectangle(0, 0, w, h));
                }
                BitmapData bd = norm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] px = new int[w * h];
                Marshal.Copy(bd.Scan0, px, 0, px.Length);
                norm.UnlockBits(bd);
                norm.Dispose();
                int[] mask = new int[w * h];
                int[] pre = new int[w * h];
                for (int i = 0; i < px.Length; i++)
                {
                    // Premultiplies each channel by alpha and forces the stored alpha to 255.
                    // Example: red 200 at alpha 128 becomes 200*128/255 = 100.
                    int c = px[i], a = (c >> 24) & 255;
                    mask[i] = a;
                    pre[i] = (int)(0xFF000000u | (uint)(((c >> 16) & 255) * a / 255) << 16 | (uint)(((c >> 8) & 255) * a / 255) << 8 | (uint)((c & 255) * a / 255));
                }
                // An RGB format with the alpha ignored, so the flat bitmap is opaque and the shape
                // lives only in the returned mask.
                flat = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                BitmapData fd = flat.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                Marshal.Copy(pre, 0, fd.Scan0, pre.Length);
                flat.UnlockBits(fd);
                outW = w; outH = h;
                return mask;
            }
        }

        // ===== WINDOW =====
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Read again when RecreateHandle runs, which is how SwitchToKeyed drops the
                // layered style.
                if (layered) cp.ExStyle |= 0x80000;   // WS_EX_LAYERED
                return cp;
            }
        }

        /// <summary>
        /// Left empty so nothing erases the window; every pixel comes from the scene.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }

        /// <summary>
        /// Runs at most once, guarded by 'keyed'. Opacity goes to 255 because the colour-key path
        /// has no fade, and magenta pixels become see-through.
        /// </summary>
        void SwitchToKeyed()
        {
            if (keyed) return;
            keyed = true;
            layered = false;
            fade = 255;
            Program.CrashLog("window", new Exception("layered window failed -> classic colour-key window"));
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            if (IsHandleCreated) RecreateHandle();
            dirtyRects.Clear();
            Invalidate();
        }

        // ===== PAINT =====
        // The static scene lives in 'baseLayer'; the cards repaint from it plus hover/status.
        protected override void OnPaint(PaintEventArgs e)
        {
            // Only the colour-key window paints here; layered mode draws through Present instead.
            if (!keyed) return;
            Rectangle r = Rectangle.Intersect(e.ClipRectangle, new Rectangle(0, 0, scene.Width, scene.Height));
            if (r.IsEmpty) return;
            try
            {
                using (Graphics g = Graphics.FromImage(scene)) Compose(g, r);
                BitmapData sd = scene.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                int[] row = new int[r.Width];
                int sw = scene.Width;
                int key = Color.Magenta.ToArgb();
                for (int y = 0; y < r.Height; y++)
                {
                    IntPtr p = new IntPtr(sd.Scan0.ToInt64() + (long)y * sd.Stride);
                    Marshal.Copy(p, row, 0, r.Width);
                    int o = (r.Y + y) * sw + r.X;
                    // Rows crossing the maintenance panel make that panel fully opaque regardless
                    // of the art's own mask.
                    bool maintRow = MaintBlocked() && r.Y + y >= MAINTP.Y && r.Y + y < MAINTP.Bottom;
                    for (int x = 0; x < row.Length; x++)
                    {
                        int a = shapeA[o + x];
                        if (BannerOn() && bannerA[o + x] > a) a = bannerA[o + x];
                        if (maintRow && r.X + x >= MAINTP.X && r.X + x < MAINTP.Right) a = 255;
                        // Alpha is thresholded at half: 127 turns into the magenta key, 128 stays
                        // opaque. The scene is overwritten in place, but the next Compose of this
                        // area redraws it from baseLayer.
                        if (a < 128) row[x] = key;
                    }
                    Marshal.Copy(row, 0, p, r.Width);
                }
                scene.UnlockBits(sd);
                e.Graphics.DrawImage(scene, r, r, GraphicsUnit.Pixel);
            }
            catch (Exception ex) { Program.CrashLog("paint-keyed", ex); }
            // WM_PAINT has handled the area, so the pending rectangles are dropped rather than
            // left for Present.
            dirtyRects.Clear();
        }

        protected override void OnInvalidated(InvalidateEventArgs e)
        {
            base.OnInvalidated(e);
            // The rectangle is clipped to a fixed 977×651 area before it is recorded.
            Rectangle r = Rectangle.Intersect(e.InvalidRect, new Rectangle(0, 0, 977, 651));
            if (r.IsEmpty) return;
            AddDirty(r);
        }

        /// <summary>
        /// Merges the new rectangle with any overlapping one and restarts the scan, because the
        /// grown rectangle may now hit entries checked earlier. Example: with (0,0,10,10) and
        /// (20,0,10,10) stored, adding (5,0,20,10) gives (0,0,25,10), then (0,0,30,10). Rectangles
        /// that only touch are not merged.
        /// </summary>
        void AddDirty(Rectangle r)
        {
            for (int i = 0; i < dirtyRects.Count; i++)
            {
                if (dirtyRects[i].IntersectsWith(r))
                {
                    r = Rectangle.Union(r, dirtyRects[i]);
                    dirtyRects.RemoveAt(i);
                    i = -1;
                }
            }
            dirtyRects.Add(r);
        }

        /// <summary>
        /// Restores the base pixels and then draws the sections in order, so later sections (play,
        /// caption, banner) land on top of earlier ones. Each section is skipped unless it overlaps
        /// the clip.
        /// </summary>
        void Compose(Graphics g, Rectangle clip)
        {
            g.SetClip(clip);
            // Writes bitmap bits directly, not through g, so it must run before any drawing into
            // this clip.
            CopyBase(clip);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            if (clip.IntersectsWith(CARD1)) Guard("card1", delegate { DrawClassicCard(g); });
            if (clip.IntersectsWith(CARD2)) Guard("card2", delegate { DrawPvpCard(g); });
            if (MaintBlocked() && clip.IntersectsWith(MAINTR)) Guard("maint", delegate { DrawMaint(g); });
            if (clip.IntersectsWith(NEWSR)) Guard("news", delegate { DrawNews(g); });
            // The bar and the play/buttons group are timed separately into tBar and tPlay for the
            // perf log.
            Stopwatch sw = Stopwatch.StartNew();
            if (clip.IntersectsWith(Rectangle.Inflate(BAR, 3, 3))) Guard("bar", delegate { DrawBar(g); });
            tBar += sw.ElapsedTicks;
            sw.Reset();
            sw.Start();
            if (clip.IntersectsWith(BUTTONS)) Guard("buttons", delegate { DrawButtons(g); });
            if (clip.IntersectsWith(PLAYR)) Guard("play", delegate { DrawPlayCached(g); });
            tPlay += sw.ElapsedTicks;
            if (clip.IntersectsWith(CAPTION)) Guard("caption", delegate { DrawCaption(g); });
            if (BannerOn() && clip.IntersectsWith(TESTBANNER)) Guard("test", delegate { DrawTestBanner(g); });
            g.ResetClip();
        }

        void CopyBase(Rectangle r)
        {
            // The rectangle is copied row by row using each bitmap's own stride, after clipping it
            // to the scene bounds.
            r = Rectangle.Intersect(r, new Rectangle(0, 0, scene.Width, scene.Height));
            if (r.IsEmpty) return;
            BitmapData bd = baseLayer.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            BitmapData sd = scene.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            byte[] line = new byte[r.Width * 4];
            for (int y = 0; y < r.Height; y++)
            {
                Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), line, 0, line.Length);
                Marshal.Copy(line, 0, new IntPtr(sd.Scan0.ToInt64() + (long)y * sd.Stride), line.Length);
            }
            baseLayer.UnlockBits(bd);
            scene.UnlockBits(sd);
        }

        bool PulseOn()
        {
            // The pulse runs only while play is enabled and neither hovered nor pressed, outside
            // lite mode and outside self-update or test creation, and only when layered or a
            // preview frame is pinned.
            return (layered || previewPulse >= 0) && !lite && playEnabled && hot != "play" && pressed != "play" && !selfUpdating && !makingTest;
        }

        // The pulsing play button is cached per animation step and rebuilt when its text or server changes.
        void DrawPlayCached(Graphics g)
        {
            if (!PulseOn()) { DrawPlay(g); return; }
            // A change in the button text or the selected server disposes every cached frame,
            // because each frame bakes both in.
            string key = PlayText() + "|" + Sel();
            if (key != pulseKey)
            {
                for (int i = 0; i < pulseCache.Length; i++)
                    if (pulseCache[i] != null) { pulseCache[i].Dispose(); pulseCache[i] = null; }
                pulseKey = key;
            }
            // Maps the phase at three times speed onto a cache slot. Example: with 8 slots,
            // Phase*3 mod 2π equal to π gives slot 4.
            int n = previewPulse >= 0 ? previewPulse : (int)(Phase * 3 % (2 * Math.PI) / (2 * Math.PI) * pulseCache.Length) % pulseCache.Length;
            if (pulseCache[n] == null)
            {
                Bitmap frame = new Bitmap(PLAYR.Width, PLAYR.Height, PixelFormat.Format32bppRgb);
                using (Graphics pg = Graphics.FromImage(frame))
                {
                    pg.CompositingMode = CompositingMode.SourceCopy;
                    // Each frame starts from the base pixels under the button; the translate lets
                    // DrawPlay keep using form coordinates.
                    pg.DrawImage(baseLayer, new Rectangle(0, 0, PLAYR.Width, PLAYR.Height), PLAYR, GraphicsUnit.Pixel);
                    pg.CompositingMode = CompositingMode.SourceOver;
                    pg.TranslateTransform(-PLAYR.X, -PLAYR.Y);
                    // Slot n stores brightness 0.5 + 0.5·sin(2πn/length), so slot 0 is at half
                    // brightness.
                    playPulse = 0.5 + 0.5 * Math.Sin(n * 2 * Math.PI / pulseCache.Length);
                    DrawPlay(pg);
                }
                pulseCache[n] = frame;
            }
            CompositingMode old = g.CompositingMode;
            // SourceCopy makes the cached frame replace the scene pixels instead of blending over
            // what is already there.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImageUnscaled(pulseCache[n], PLAYR.X, PLAYR.Y);
            g.CompositingMode = old;
        }

        // ===== PER-PIXEL PRESENT =====
        // Applies the shape mask (plus banner and maintenance panel) to the scene and writes ARGB into the DIB.
        void Combine(IntPtr dst, Rectangle r, bool straight)
        {
            int sw = scene.Width;
            BitmapData sd = scene.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            int[] row = new int[r.Width];
            for (int y = 0; y < r.Height; y++)
            {
                Marshal.Copy(new IntPtr(sd.Scan0.ToInt64() + (long)y * sd.Stride), row, 0, r.Width);
                int o = (r.Y + y) * sw + r.X;
                bool maintRow = MaintBlocked() && r.Y + y >= MAINTP.Y && r.Y + y < MAINTP.Bottom;
                for (int x = 0; x < row.Length; x++)
                {
                    int a = shapeA[o + x], c = row[x];
                    if (BannerOn() && bannerA[o + x] > a) a = bannerA[o + x];
                    if (maintRow && r.X + x >= MAINTP.X && r.X + x < MAINTP.Right) a = 255;
                    // Fully opaque pixels only gain the alpha byte and fully clear ones become 0,
                    // which skips the division.
                    if (a >= 255) row[x] = c | unchecked((int)0xFF000000);
                    else if (a == 0) row[x] = 0;
                    else
                    {
                        int cr = Math.Min((c >> 16) & 255, a), cg = Math.Min((c >> 8) & 255, a), cb = Math.Min(c & 255, a);
                        if (straight) { cr = cr * 255 / a; cg = cg * 255 / a; cb = cb * 255 / a; }
                        row[x] = a << 24 | cr << 16 | cg << 8 | cb;
                    }
                }
                // The DIB offset uses the scene width, so the DIB must match the scene size and
                // run top-down.
                Marshal.Copy(row, 0, new IntPtr(dst.ToInt64() + o * 4L), row.Length);
            }
            scene.UnlockBits(sd);
        }

        void Present()
        {
            if (!IsHandleCreated || IsDisposed || WindowState == FormWindowState.Minimized) return;
            // In keyed mode OnPaint does the drawing, so pending rectangles are simply dropped.
            if (!layered) { dirtyRects.Clear(); return; }
            if (dirtyRects.Count == 0 && !needUlw) return;
            Rectangle[] rects = dirtyRects.ToArray();
            dirtyRects.Clear();
            int area = 0;
            foreach (Rectangle r in rects) area += r.Width * r.Height;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                int w = scene.Width, h = scene.Height;
                if (memDC == IntPtr.Zero)
                {   // first present: create the DIB and push the whole scene
                    // A negative height makes the DIB top-down, so its rows line up with scene
                    // rows in Combine.
                    BIH bih = new BIH { size = 40, width = w, height = -h, planes = 1, bits = 32 };
                    memDC = CreateCompatibleDC(IntPtr.Zero);
                    dib = CreateDIBSection(memDC, ref bih, 0, out dibBits, IntPtr.Zero, 0);
                    dibOld = SelectObject(memDC, dib);
                    // The new DIB holds no pixels yet, so the first push recomposes the full scene
                    // rather than just the dirty rectangles.
                    rects = new Rectangle[] { new Rectangle(0, 0, w, h) };
                    area = w * h;
                }
                needUlw = false;
                foreach (Rectangle r in rects)
                {
                    long t0 = sw.ElapsedTicks;
                    using (Graphics g = Graphics.FromImage(scene)) Compose(g, r);
                    long t1 = sw.ElapsedTicks;
                    Combine(dibBits, r, false);
                    tCompose += t1 - t0;
                    tCombine += sw.ElapsedTicks - t1;
                }
                long t2 = sw.ElapsedTicks;
                SZ size = new SZ(w, h);
                PT src = new PT(0, 0);
                BLEND blend = new BLEND { op = 0, flags = 0, alpha = fade, format = 1 };
                // Only dirty rectangles are recomposed, but the whole DIB is handed over on every
                // call.
                if (!UpdateLayeredWindow(Handle, IntPtr.Zero, IntPtr.Zero, ref size, memDC, ref src, 0, ref blend, 2))
                {
                    // Once the call has failed twice in total, the switch is queued with
                    // BeginInvoke so the handle is recreated after this present returns.
                    if (++ulwFails >= 2) { BeginInvoke(new Action(SwitchToKeyed)); return; }
                }
                tUlw += sw.ElapsedTicks - t2;
            }
            catch (Exception ex)
            {
                if (Program.IsFontError(ex)) Program.FontSafeMode = true;
                Program.CrashLog("present", ex);
            }
            double ms = sw.Elapsed.TotalMilliseconds;
            // Timing samples skip the first 60 presents and any update covering a third of the
            // scene or more.
            if (area < scene.Width * scene.Height / 3 && ++perfSeen > 60)
            {
                perfFrames++;
                perfMs += ms;
                if (ms > perfMax) perfMax = ms;
            }
            if (forceAnim && perfFrames > 0 && perfFrames % 25 == 0)
                try { File.WriteAllText(Path.Combine(Program.Dir, "launcher_perf.log"), "frames " + perfFrames + "  avg " + (perfMs / perfFrames).ToString("0.00") + " ms  max " + perfMax.ToString("0.0") + " ms  lite " + lite + "  total ms: compose " + tCompose * 1000L / Stopwatch.Frequency + " combine " + tCombine * 1000L / Stopwatch.Frequency + " ulw " + tUlw * 1000L / Stopwatch.Frequency + " bar " + tBar * 1000L / Stopwatch.Frequency + " play " + tPlay * 1000L / Stopwatch.Frequency + "\r\n"); } catch { }
            // After 20 samples averaging over 25 ms, lite mode turns on and stops animation.
            // Example: 600 ms over 20 frames is 30 ms, which triggers it. forceAnim prevents the
            // switch.
            if (!lite && !forceAnim && perfFrames == 20 && perfMs / 20 > 25)
            {
                lite = true;
                Program.CrashLog("perf", new Exception("slow frames (" + (perfMs / 20).ToString("0.0") + " ms) -> lite mode"));
            }
        }

        // ===== ANIMATION STEP (each render tick; drives pulse + bar; fires against the foreground window only) =====
        void AnimTick()
        {
            int now = Environment.TickCount;
            // Placed before the lite check, so the fade-in still finishes in lite mode.
            if (fade < 255 && layered) { fade = (byte)Math.Min(255, fade + 51); needUlw = true; }
            // Frames are throttled to one every 83 ms or more, about 12 per second.
            if (lite || now - lastAnim < 83) return;
            lastAnim = now;
            if (WindowState == FormWindowState.Minimized || !Visible) return;
            // Without forceAnim, animation pauses when another window has focus or after 8 seconds
            // without input.
            if (!forceAnim) { if (GetForegroundWindow() != Handle || now - lastInput > 8000) return; }
            if (PulseOn()) Invalidate(PLAYR);
            if (barMode == BarMode.Progress || barMode == BarMode.Ready) Invalidate(Rectangle.Inflate(BAR, 3, 3));
        }

        protected override void Dispose(bool disposing)
        {
            // The original object is selected back into the DC before the DIB is deleted.
            if (memDC != IntPtr.Zero)
            {
                SelectObject(memDC, dibOld);
                DeleteObject(dib);
                DeleteDC(memDC);
                memDC = IntPtr.Zero;
            }
            // The perf summary is written when the ini key "perf" is "1" or animation was forced.
            if (Program.Ini("perf") == "1" || forceAnim)
                try { File.WriteAllText(Path.Combine(Program.Dir, "launcher_perf.log"), "frames " + perfFrames + "  avg " + (perfFrames > 0 ? perfMs / perfFrames : 0.0).ToString("0.00") + " ms  max " + perfMax.ToString("0.0") + " ms  lite " + lite + "\r\n"); } catch { }
            base.Dispose(disposing);
        }

        // ===== BACKGROUND DRAWING =====
        // Draws the card titles and taglines into the base layer.
        void BuildBase(Bitmap flat)
        {
            // Takes ownership of the premultiplied bitmap from LoadArt; the titles drawn here are
            // part of every later CopyBase.
            baseLayer = flat;
            using (Graphics g = Graphics.FromImage(baseLayer))
            {
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                Guard("titles", delegate
                {
                    Fancy(g, "เซิฟคลาสสิก", 40f, new PointF(311f, 302f), 300f,
                        new Color[] { Color.FromArgb(255, 252, 228), Color.FromArgb(255, 226, 128), Color.FromArgb(240, 166, 44), Color.FromArgb(156, 84, 14) },
                        Color.FromArgb(40, 18, 4), 4f, Color.FromArgb(170, 255, 176, 60));
                    WordRow(g, new string[] { "ดั้งเดิม", "สายเล่นยาว", "บรรยากาศคลาสสิก" }, new Color[] { Color.FromArgb(255, 222, 90), Cream, Cream }, fSub, 311, 328);
                    bool pvpUsable = PvpUsable();
                    bool artDrawn = false;
                    Guard("pvpart", delegate { artDrawn = DrawPvpArt(g); });
                    // The shade is baked into baseLayer, so it reflects PvpUsable at the moment
                    // the base is built.
                    if (!pvpUsable) using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(512, 197, 320, 244), Color.FromArgb(70, 8, 2, 2), Color.FromArgb(120, 8, 2, 2), LinearGradientMode.Vertical)) g.FillRectangle(shade, Rectangle.FromLTRB(512, 197, 831, 440));
                    // The text title and tagline stand in for the PVP art when DrawPvpArt reports
                    // it drew nothing.
                    if (!artDrawn) Fancy(g, "3KINGDOMES-PVP", 40f, new PointF(671f, 302f), 296f,
                        new Color[] { Color.FromArgb(255, 252, 230), Color.FromArgb(255, 218, 120), Color.FromArgb(238, 96, 44), Color.FromArgb(140, 16, 10) },
                        Color.FromArgb(46, 4, 4), 4f, pvpUsable ? Color.FromArgb(190, 255, 120, 40) : Color.FromArgb(150, 255, 60, 30));
                    if (!artDrawn) WordRow(g, new string[] { "เซิร์ฟ PVP", "สงครามเดือด", "ใครคือผู้ชนะ" },
                        new Color[] { Color.FromArgb(255, 222, 90), Cream, Cream }, fSub, 671, 328);
                });
            }
        }
    }
}
