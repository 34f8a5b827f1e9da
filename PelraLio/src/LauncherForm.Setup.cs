/*
 * Sets up the launcher window and holds the helpers it paints with. The constructor loads the
 * skin, combines its alpha with the minimize and close circles into the window shape, and builds a
 * separate alpha mask for the test-server banner. It then sizes the window, chooses layered or
 * colour-keyed transparency, reads the server mode from the ini, and starts the timers and input
 * handlers. Mouse input maps points to string ids through HitAt; SetHot and SetHoverRow repaint
 * only the rectangles from HitRect and RowRect. OnDown records the pressed id, and OnUp acts only
 * if the release lands on that same id. The static drawing helpers are used by paint code, which
 * Guard wraps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PelraLio
{
    public partial class LauncherForm : Form
    {
        // Draws the embedded pvp_card.png over the PVP plate.
        // Returns false (drawing nothing) if the PNG is not embedded.
        static bool DrawPvpArt(Graphics g)
        {
            // The stream stays open for the whole life of the bitmap because GDI+ reads a
            // stream-backed Bitmap lazily, so the two usings are nested and the stream is disposed
            // last.
            using (Stream s = ResStream("pvp_card.png"))
            {
                if (s == null) return false;
                using (Bitmap bmp = new Bitmap(s))
                {
                    // "Contain" + centre inside the plate (PVPFACE). Aspect is kept --
                    // never stretched -- and any leftover area is filled dark like the plate.
                    Rectangle face = PVPFACE;
                    // Scales by the tighter axis. For example, a 200x100 plate and a 400x100 image
                    // give fit = min(0.5, 1.0) = 0.5, so the image is drawn 200x50 and offset
                    // (100-50)/2 = 25 px down.
                    float fit = Math.Min((float)face.Width / bmp.Width, (float)face.Height / bmp.Height);
                    int dw = (int)Math.Round(bmp.Width * fit), dh = (int)Math.Round(bmp.Height * fit);
                    Rectangle dst = new Rectangle(face.X + (face.Width - dw) / 2,
                                                  face.Y + (face.Height - dh) / 2, dw, dh);
                    // The whole plate is filled first so the bars left over by the "contain" fit
                    // come out dark instead of showing the skin behind.
                    using (SolidBrush bg = new SolidBrush(Color.FromArgb(255, 24, 6, 4)))
                        g.FillRectangle(bg, face);
                    // The caller's interpolation mode is saved and put back so this call does not
                    // change how later drawing on the same Graphics is filtered.
                    InterpolationMode im = g.InterpolationMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, dst, new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                    g.InterpolationMode = im;
                }
            }
            return true;
        }
        /// <summary>Rebuild scene from the pristine skin.</summary>
        private void RebuildBase()
        {
            // Does nothing until the constructor has stored pristineArt.
            if (pristineArt == null) return;
            Bitmap old = baseLayer;
            // BuildBase gets a clone, so the pristine skin is never consumed or altered and can be
            // rebuilt from again.
            BuildBase((Bitmap)pristineArt.Clone());
            // The previous layer is disposed only when BuildBase really replaced it; disposing the
            // layer that is still live would break painting.
            if (old != null && !ReferenceEquals(old, baseLayer)) old.Dispose();
            // Clearing pulseKey drops the cached pulse state. The dirty list is reset to one
            // full-scene rectangle so the next render redraws everything on the new base.
            pulseKey = null; dirtyRects.Clear();
            dirtyRects.Add(new Rectangle(0, 0, scene.Width, scene.Height));
            Invalidate();
        }
        /// <summary>
        /// The parameterless form always asks for a layered window.
        /// </summary>
        public LauncherForm() : this(true) { }

        public LauncherForm(bool layeredWindow)
        {
            players = -1;
            autoUpd = true;
            pvpMsg = "";
            inTestFolder = GmTestFolder.InTestFolder;
            // animTimer's 30 ms is replaced further down once lite is known; the server poll runs
            // every 15 s and the maintenance check every 60 s.
            maintTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            animTimer = new System.Windows.Forms.Timer { Interval = 30 };
            serverTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            menu = new ContextMenuStrip();
            tip = ThemedTip.Make();
            fNews = Program.F(8.25f);
            fNewsB = Program.F(8.25f, FontStyle.Bold);
            fHead = Program.F(9.75f, FontStyle.Bold);
            fSub = Program.F(8.25f, FontStyle.Bold);
            fPill = Program.F(9.75f, FontStyle.Bold);
            fCount = Program.F(12f, FontStyle.Bold);
            fSel = Program.F(12f, FontStyle.Bold);
            fBtn = Program.F(9.75f, FontStyle.Bold);
            fBar = Program.F(8.25f, FontStyle.Bold);
            fBarBig = Program.F(9f, FontStyle.Bold);
            fSmall = Program.F(7.5f, FontStyle.Bold);
            hoverRow = -1;
            updaterStatus = "";
            statusText = "";
            speedText = "";
            statusColor = StatusText;
            speedWin = new Queue<KeyValuePair<DateTime, long>>();
            news = new List<NewsItem>();
            website = Program.WebRoot();
            registerUrl = Program.WebRoot() + "register.php";
            game = "3KGame.exe";
            loginPort = 31010;
            layered = true;
            dirtyRects = new List<Rectangle>();
            forceAnim = Program.Ini("perf") == "2";
            // Tick count of the last mouse move or press; OnMove and OnDown refresh it.
            lastInput = Environment.TickCount;
            renderTimer = new System.Windows.Forms.Timer { Interval = 15 };
            pulseCache = new Bitmap[24];
            playPulse = 0.6;
            previewPulse = -1;
            shownMaintLine = "\u0001";

            // The argument overrides the default set in the block above.
            layered = layeredWindow;
            Text = "3K-Classic";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The art is laid out in fixed pixels, so the framework must not apply a scale factor on top.
            AutoScaleMode = AutoScaleMode.None;

            // LoadArt returns the skin bitmap and its size, and an alpha array with one entry per
            // pixel (w*h, row-major).
            Bitmap b; int w, h;
            shapeA = LoadArt(out b, out w, out h);
            // The client area is exactly the art size, so every fixed rectangle lines up with the
            // skin.
            ClientSize = new Size(w, h);
            BackColor = Color.Black;
            // 32bpp RGB, deliberately opaque.
            scene = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            // window outline = skin alpha, plus full opaque circles behind the minimize/close buttons.
            using (Bitmap shm = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics sg = Graphics.FromImage(shm))
                {
                    sg.SmoothingMode = SmoothingMode.AntiAlias;
                    // Width-1 and Height-1 keep the antialiased circle inside its rectangle.
                    foreach (Rectangle r in new[] { MINB, CLOSEB })
                        sg.FillEllipse(Brushes.White, r.X, r.Y, r.Width - 1, r.Height - 1);
                }
                // In Format32bppArgb each pixel is one int with alpha in the top byte. A copy of
                // w*h ints fits the buffer because a 32bpp row stride is exactly w*4 bytes.
                BitmapData bd = shm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] px = new int[w * h];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
                shm.UnlockBits(bd);
                // Per pixel the more opaque value wins. A skin alpha of 40 under a circle of 255
                // becomes 255, so the buttons stay fully clickable and visible.
                for (int i = 0; i < px.Length; i++)
                {
                    int a = (px[i] >> 24) & 0xFF;
                    if (a > shapeA[i]) shapeA[i] = a;
                }
            }
            // Test-server banner shape as an alpha mask.
            bannerA = new int[w * h];
            // Same extraction as above, but the banner mask starts from zero instead of the skin
            // alpha. RoundRect's 8 is the arc size, so corners have a 4 px radius.
            using (Bitmap bm = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics bg = Graphics.FromImage(bm))
                using (GraphicsPath gp = RoundRect(new RectangleF(TESTBANNER.X, TESTBANNER.Y,
                                                                  TESTBANNER.Width - 1, TESTBANNER.Height - 1), 8f))
                {
                    bg.SmoothingMode = SmoothingMode.AntiAlias;
                    bg.FillPath(Brushes.White, gp);
                }
                BitmapData bd = bm.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] px = new int[w * h];
                System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
                bm.UnlockBits(bd);
                for (int i = 0; i < px.Length; i++) bannerA[i] = (px[i] >> 24) & 0xFF;
            }

            // The pristine copy must be taken before BuildBase receives b, because RebuildBase
            // later clones from it.
            pristineArt = (Bitmap)b.Clone();
            BuildBase(b);
            // If the icon cannot be extracted, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            // With UserPaint and AllPaintingInWmPaint, the background erase is skipped and all
            // drawing happens in paint, which avoids flicker over the opaque scene.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            // Few cores or the lite setting: halve the animation rate.
            lite = Environment.ProcessorCount <= 2 || Program.Ini("lite") == "1";
            // The first render has to cover the whole scene.
            dirtyRects.Add(new Rectangle(0, 0, w, h));
            renderTimer.Tick += RenderTick;
            // With classic=1, a layered window falls back to a colour key. Magenta pixels become
            // see-through and fade is fixed at fully opaque.
            if (layered && Program.Ini("classic") == "1")
            {   // keyed window without layering
                layered = false;
                keyed = true;
                fade = 255;
                BackColor = Color.Magenta;
                TransparencyKey = Color.Magenta;
            }
            // Order on load: the font report, then K3L_ROOT set to the working directory, then
            // rendering starts before FormLoaded runs.
            Load += (s, e) => { FontProbe.Report(); Environment.SetEnvironmentVariable("K3L_ROOT", Environment.CurrentDirectory); StartRendering(s, e); FormLoaded(s, e); };

            autoUpd = Program.AutoUpdate();
            gmMode = Program.Ini("gm") == "1";
            // The test server needs both GM mode and server=test. Outside the test folder this is
            // reverted, and the ini is rewritten to main so the mismatch does not come back.
            testSrv = gmMode && string.Equals(Program.Ini("server"), "test", StringComparison.OrdinalIgnoreCase);
            if (testSrv && !GmTestFolder.InTestFolder)
            {
                testSrv = false;
                Program.SetIni("server", "main");
            }
            // PvP is chosen only when the test server is not, and never from the test folder.
            pvpSrv = !testSrv && !GmTestFolder.InTestFolder && string.Equals(Program.Ini("server"), "pvp", StringComparison.OrdinalIgnoreCase);

            BuildMenu();

            // 83 ms normally, 166 ms in lite mode, so lite runs the sweep at about half the rate.
            animTimer.Interval = lite ? 166 : 83;
            // The sweep animation pauses while a PvP message is showing.
            animTimer.Tick += (s, e) => { if (pvpMsg.Length == 0) SweepTick(s, e); };
            animTimer.Start();
            serverTimer.Tick += ServerTick;
            serverTimer.Start();
            maintTimer.Tick += MaintTick;
            maintTimer.Start();
            MouseDown += OnDown;
            MouseUp += OnUp;
            MouseMove += OnMove;
            MouseLeave += ClearHover;
            // KeyPreview lets the form see keys such as F1, F5 and Esc before any child control
            // does.
            KeyPreview = true;
            KeyDown += HandleKey;
        }

        void BuildMenu()
        {
            menu.Font = Program.F(9f);
            // dark popup menu
            menu.Renderer = new K3MenuRenderer(new DarkColors());
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;
            miAuto = new ToolStripMenuItem("อัปเดตอัตโนมัติทุกครั้งที่เปิด");
            miCheck = new ToolStripMenuItem("ตรวจสอบไฟล์เกมใหม่ (F5)");
            miPatch = new ToolStripMenuItem("โหลดแพตช์เอง (เปิดหน้าเว็บ)");
            miReport = new ToolStripMenuItem("แจ้งปัญหา / ส่ง log ให้ทีมงาน (F1)");
            miGm = new ToolStripMenuItem("เซิฟทดสอบ (GM)");
            miUninstall = new ToolStripMenuItem("ถอนการติดตั้งเกม");
            miClose = new ToolStripMenuItem("ปิดตัวเปิดเกม (Esc)");
            miAuto.Click += (s, e) => SetAuto(!autoUpd);
            // Re-checking is ignored while an updater (up) is running.
            miCheck.Click += (s, e) => { if (up == null) Begin(true); };
            miPatch.Click += (s, e) => Open(Program.PatchPage());
            miReport.Click += (s, e) => Report.Show(this);
            miGm.Click += (s, e) => SetTest(!testSrv);
            miUninstall.Click += (s, e) => Uninstall();
            miClose.Click += (s, e) => Close();
            menu.Items.AddRange(new ToolStripItem[] {
                miAuto, miCheck, miPatch, miReport, new ToolStripSeparator(),
                miGm, miUninstall, new ToolStripSeparator(), miClose });
            foreach (ToolStripItem it in menu.Items) it.ForeColor = Cream;
            // Item states are recomputed each time the menu opens, so they follow autoUpd, testSrv
            // and up without being synced elsewhere.
            menu.Opening += (s, e) => {
                miAuto.Checked = autoUpd;
                miCheck.Enabled = up == null;
                miGm.Visible = gmMode;            // only GM mode sees this row
                miGm.Checked = testSrv;
                miUninstall.Enabled = up == null; // never rip files out from under a running updater
            };
        }

        /// <summary>
        /// The first match wins, so overlapping areas resolve in this order. A card counts from its
        /// select button, or from any part of the card above that button's top edge.
        /// </summary>
        string HitAt(Point p)
        {
            if (CLOSEB.Contains(p)) return "close";
            if (MINB.Contains(p)) return "min";
            if (PLAY.Contains(p)) return "play";
            if (HOME.Contains(p)) return "home";
            if (REG.Contains(p)) return "reg";
            if (MANAGE.Contains(p)) return "manage";
            if (AUTO.Contains(p)) return "auto";
            if (PATCH.Contains(p)) return "patch";
            if (gmMode && GMCHIP.Contains(p)) return "gm";
            if (SEL1.Contains(p) || (CARD1.Contains(p) && p.Y < SEL1.Y)) return "card1";
            if (SEL2.Contains(p) || (CARD2.Contains(p) && p.Y < SEL2.Y)) return "card2";
            return null;
        }

        // Clickable news rows: any row that carries an href.
        int RowAt(Point p)
        {
            // Rows run from ROW_Y down to 532, with 532 itself excluded. A point at ROW_Y +
            // 2*ROW_H + 1 gives i = 2.
            if (p.X < ROW_X0 || p.X > ROW_X1 || p.Y < ROW_Y || p.Y >= 532) return -1;
            int i = (p.Y - ROW_Y) / ROW_H;
            // Rows past the end of the list, or rows without a url, give -1, so only rows with a
            // link hover or open.
            return (i < news.Count && !String.IsNullOrEmpty(news[i].url)) ? i : -1;
        }

        /// <summary>
        /// Every row has the same fixed 659 px width starting at ROW_X0.
        /// </summary>
        Rectangle RowRect(int i) { return new Rectangle(ROW_X0, ROW_Y + i * ROW_H, 659, ROW_H); }

        // Hover + pressed state. Invalidation is only ever a clip rectangle.
        void SetHot(string id)
        {
            // An unchanged id returns early, so mouse moves inside one target cause no repaint.
            // Otherwise both the old and the new area are invalidated.
            if (id == hot) return;
            if (hot != null) this.Invalidate(HitRect(hot));
            hot = id;
            if (id != null) this.Invalidate(HitRect(id));
            FixCursor();
        }

        /// <summary>
        /// Buttons are inflated by 6 px so their glow is repainted too. The auto, patch and gm
        /// chips share the 24 px strip at the top of NEWS, and an unknown id falls back to the
        /// whole 977x651 window.
        /// </summary>
        static Rectangle HitRect(string id)
        {
            switch (id)
            {
                case "close": case "min": return CAPTION;
                case "play": return PLAYR;
                case "home": return Rectangle.Inflate(HOME, 6, 6);
                case "reg": return Rectangle.Inflate(REG, 6, 6);
                case "manage": return Rectangle.Inflate(MANAGE, 6, 6);
                case "auto": case "patch": case "gm": return new Rectangle(NEWS.X, NEWS.Y, NEWS.Width, 24);
                case "card1": return CARD1;
                case "card2": return CARD2;
                default: return new Rectangle(0, 0, 977, 651);
            }
        }

        /// <summary>
        /// Works like SetHot, but for news rows: only the old and new row rectangles are repainted.
        /// </summary>
        void SetHoverRow(int r)
        {
            if (r == hoverRow) return;
            if (hoverRow >= 0) this.Invalidate(RowRect(hoverRow));
            hoverRow = r;
            if (r >= 0) this.Invalidate(RowRect(r));
            FixCursor();
        }

        void FixCursor()
        {
            // card2 only gets the hand cursor while PvP is usable.
            Cursor = (hot != null && !(hot == "card2" && !PvpUsable()) || hoverRow >= 0) ? Cursors.Hand : Cursors.Default;
        }

        void OnMove(object o, MouseEventArgs e)
        {
            lastInput = Environment.TickCount;
            SetHot(HitAt(e.Location));
            SetHoverRow(RowAt(e.Location));
        }

        void OnDown(object o, MouseEventArgs e)
        {
            lastInput = Environment.TickCount;
            // Non-left buttons only refresh the idle timestamp.
            if (e.Button != MouseButtons.Left) return;
            string hit = HitAt(e.Location);
            // A target press only records the id; the action waits for OnUp.
            if (hit != null) { pressed = hit; Invalidate(HitRect(hit)); return; }
            int r = RowAt(e.Location);
            // News links open on press rather than on release.
            if (r >= 0)		// a clickable row
            { Open(news[r].url); return; }
            // anywhere else drags the window
            ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0);
        }

        void OnUp(object o, MouseEventArgs e)
        {
            // pressed is cleared before any early return, so each release resets it.
            string was = pressed; pressed = null;
            if (was == null) return;
            Invalidate(HitRect(was));
            // Releasing away from the pressed target cancels the action; the area is still
            // repainted to drop the pressed look.
            if (HitAt(e.Location) != was) return;
            switch (was)
            {
                case "home": Open(website); break;
                case "reg": Open(registerUrl); break;
                case "manage": menu.Show(this, new Point(MANAGE.X, MANAGE.Y - 2), ToolStripDropDownDirection.AboveRight); break;
                case "close": Close(); break;
                case "min": WindowState = FormWindowState.Minimized; break;
                case "auto": SetAuto(!autoUpd); break;
                case "patch": Open(Program.PatchPage()); break;
                case "gm": SetTest(!testSrv); break;
                // card1 leaves the test server if it is active, otherwise leaves PvP. On the main
                // server it does nothing.
                case "card1": if (testSrv) SetTest(false); else if (pvpSrv) SetPvp(false); break;
                case "card2": SetPvp(true); break;
                case "play": if (playEnabled) PlayPressed(); break;
            }
        }

        void PlayPressed()
        {
            // A pending update is offered as a choice instead of launching straight away.
            if (pendingUp != null) { ShowChoice(); return; }
            StartGame();
        }

        double Phase
        {
            // Masking the sign bit keeps the value non-negative after TickCount wraps, giving
            // seconds from 0 up to about 2147483.6. The phase jumps back at the wrap.
            get { return (Environment.TickCount & 0x7FFFFFFF) / 1000.0; }
        }

        // A paint exception is logged instead of thrown; a font error switches to font-safe mode.
        static void Guard(string part, Action draw)
        {
            // The paint exception is logged under "paint-" plus the part name, and the frame
            // carries on.
            try { draw(); }
            catch (Exception ex)
            {
                if (Program.IsFontError(ex)) Program.FontSafeMode = true;
                Program.CrashLog("paint-" + part, ex);
            }
        }

        static int TextWidth(Graphics g, string s, Font f)
        {
            // The shared TF flags are used here and in Outlined so measured widths match drawn
            // text.
            return TextRenderer.MeasureText(g, s, f, Size.Empty,
                TF).Width;
        }

        // Text with a one-pixel edge drawn around it.
        static void Outlined(Graphics g, string s, Font f, Rectangle r, Color fill, Color edge, TextFormatFlags fl)
        {
            TextFormatFlags flags = fl | TF;
            // The four neighbours plus an extra down-right copy give a one-pixel rim that is
            // slightly heavier at the bottom right. The fill is drawn last, on top.
            Point[] offsets = { new Point(-1, 0), new Point(1, 0), new Point(0, -1), new Point(0, 1), new Point(1, 1) };
            foreach (Point d in offsets)
                TextRenderer.DrawText(g, s, f, new Rectangle(r.X + d.X, r.Y + d.Y, r.Width, r.Height), edge, flags);
            TextRenderer.DrawText(g, s, f, r, fill, flags);
        }

        static GraphicsPath RoundRect(RectangleF r, float k)
        {
            // k is the arc's width and height. The four corners are added clockwise from top-left
            // and then closed.
            GraphicsPath gp = new GraphicsPath();
            gp.AddArc(r.X, r.Y, k, k, 180f, 90f);
            gp.AddArc(r.Right - k, r.Y, k, k, 270f, 90f);
            gp.AddArc(r.Right - k, r.Bottom - k, k, k, 0f, 90f);
            gp.AddArc(r.X, r.Bottom - k, k, k, 90f, 90f);
            gp.CloseFigure();
            return gp;
        }

        // Slanted, outlined, gradient-filled text in Tahoma bold.
        static void Fancy(Graphics g, string s, float px, PointF center, float maxW, Color[] grad, Color edge, float edgeW, Color glow)
        {
            FontStyle sty;
            FontFamily ff = Program.SafeFamily("Tahoma", FontStyle.Bold, out sty);
            if (ff == null) return;   // no usable font at all: skip the word rather than abort the frame
            using (ff)
            using (GraphicsPath gp = new GraphicsPath())
            {
                // The string is built at the origin with typographic spacing, so the measured
                // bounds fit the glyphs tightly.
                gp.AddString(s, ff, (int)sty, px, Point.Empty, StringFormat.GenericTypographic);
                RectangleF b = gp.GetBounds();
                if (b.Width <= 0 || b.Height <= 0) return;
                // The text only shrinks to fit maxW and never grows. Bounds 300 wide with maxW 240
                // give f = 0.8.
                float f = Math.Min(1f, maxW / b.Width);
                using (Matrix m = new Matrix())
                {
                    // Matrix calls prepend by default, so points move in reverse order: first
                    // centred on the origin, then scaled, sheared to slant, and finally moved to
                    // center.
                    m.Translate(center.X, center.Y);
                    m.Shear(-0.16f, 0);
                    m.Scale(f, f);
                    m.Translate(-(b.X + b.Width / 2), -(b.Y + b.Height / 2));
                    gp.Transform(m);
                }
                RectangleF tb = gp.GetBounds();

                SmoothingMode old = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Seven strokes go from widest to narrowest with rising alpha glow.A*(8-k)/36. For
                // A = 255 that runs from 7 at k = 7 to 49 at k = 1, and Math.Max keeps each stroke
                // at least 1.
                if (glow.A > 0)
                    for (int k = 7; k >= 1; k--)
                        using (Pen gpn = new Pen(Color.FromArgb(Math.Max(1, glow.A * (8 - k) / 36), glow), edgeW + k * 2.6f)
                        { LineJoin = LineJoin.Round }) g.DrawPath(gpn, gp);
                // A drop shadow offset 1.5 px right and 2 px down. Save and Restore undo the
                // translation afterwards.
                using (Pen shade = new Pen(Color.FromArgb(120, 0, 0, 0), edgeW + 2.5f) { LineJoin = LineJoin.Round })
                {
                    GraphicsState gs = g.Save();
                    g.TranslateTransform(1.5f, 2f);
                    g.DrawPath(shade, gp);
                    g.Restore(gs);
                }
                using (Pen outline = new Pen(edge, edgeW) { LineJoin = LineJoin.Round })
                    g.DrawPath(outline, gp);
                // The brush rectangle is one pixel taller at each end, so the end colours reach
                // the path's edges.
                using (LinearGradientBrush br = new LinearGradientBrush(
                    new RectangleF(tb.X, tb.Y - 1, tb.Width, tb.Height + 2),
                    grad[0], grad[grad.Length - 1], LinearGradientMode.Vertical))
                {
                    float[] pos = new float[grad.Length];
                    // Stops are spaced evenly, so three colours sit at 0, 0.5 and 1. The division
                    // means grad must hold at least two colours.
                    for (int i = 0; i < grad.Length; i++) pos[i] = i / (float)(grad.Length - 1);
                    br.InterpolationColors = new ColorBlend { Colors = grad, Positions = pos };
                    g.FillPath(br, gp);
                }
                GraphicsState clip = g.Save();
                // The shine stroke is clipped to the upper 55% of the text so only the top edges
                // catch it.
                g.SetClip(new RectangleF(tb.X - 4, tb.Y - 4, tb.Width + 8, tb.Height * 0.55f));
                using (Pen shine = new Pen(Color.FromArgb(110, 255, 255, 240), Math.Max(1, edgeW * 0.3f)) { LineJoin = LineJoin.Round })
                    g.DrawPath(shine, gp);
                g.Restore(clip);
                g.SmoothingMode = old;
            }
        }

        static void WordRow(Graphics g, string[] words, Color[] cols, Font f, int cx, int y)
        {
            int gap = 14;
            // total is the sum of the widths plus one gap between each pair. Widths 40 and 60 give
            // -14+54+74 = 114, so the row starts at cx-57.
            int total = -gap; foreach (string w in words) total += TextWidth(g, w, f) + gap;
            int x = cx - total / 2;
            for (int i = 0; i < words.Length; i++)
            {
                int ww = TextWidth(g, words[i], f);
                // cols is indexed in step with words, so it needs at least as many entries.
                Outlined(g, words[i], f, new Rectangle(x, y, ww + 2, 18), cols[i], Color.FromArgb(20, 8, 4), TextFormatFlags.VerticalCenter);
                x += ww + gap;
            }
        }

        static void StatusDot(Graphics g, int cx, int cy, Color c)
        {
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Four halo rings go from wide and faint to small and strong. k = 4 gives alpha 18 at
            // 20.8 px across, and k = 1 gives alpha 72 at 11.2 px.
            for (int k = 4; k >= 1; k--)
                using (SolidBrush gl = new SolidBrush(Color.FromArgb(18 * (5 - k), c)))
                    g.FillEllipse(gl, cx - 4 - k * 1.6f, cy - 4 - k * 1.6f, 8 + k * 3.2f, 8 + k * 3.2f);
            // The dot body shades from a lightened colour at the top to a slightly darkened one at
            // the bottom.
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(cx - 5, cy - 5, 10, 10),
                ControlPaint.Light(c), ControlPaint.Dark(c, .1f), LinearGradientMode.Vertical))
                g.FillEllipse(b, cx - 5, cy - 5, 10, 10);
            // A small white highlight sits above the centre as a gloss spot.
            using (SolidBrush hl = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                g.FillEllipse(hl, cx - 3, cy - 4, 4, 3);
            g.SmoothingMode = old;
        }
    }
}
