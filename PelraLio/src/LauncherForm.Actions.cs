/*
 * Handles one partial piece of the launcher window: an offscreen preview renderer driven by
 * `--preview-*` command-line flags, the user actions (auto-update toggle, test and PVP server
 * switching, uninstall), the helpers that marshal UI updates, and the start of install or update.
 * All of these read and write the same form fields (`statusText`, `statusColor`, `barMode`,
 * `progress`, `playEnabled`, `serverOn`, `up`, `pendingUp`), and each setter invalidates only the
 * regions it affects. Background work runs on plain background threads (`Run`, `CheckPvpSwitch`),
 * and its results reach the form only through `UI`, which posts them to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PelraLio {
    public partial class LauncherForm : Form {
        #region Preview rendering
        // Renders the launcher's layout into a PNG. The window is never shown
        // and its timers are stopped.
        public static int RenderPreview(string png, bool test, string newsFile, bool update) {
            // The form is built but never shown, and the `using` disposes it once the PNG is
            // written.
            using (var f = new LauncherForm(false)) {
            // Stopping all four timers keeps their ticks from changing the fields set below before
            // the scene is composed.
            f.animTimer.Stop(); f.serverTimer.Stop(); f.renderTimer.Stop(); f.maintTimer.Stop();
            // GM mode is the default here; only the `--preview-player` flag turns it off.
            f.gmMode = Array.IndexOf(Program.Args, "--preview-player") < 0;
            // The test server is selected only when the caller asks for it and GM mode is on.
            f.testSrv = test && f.gmMode;
            try {
                if (newsFile != null) {
                    // The news file must be a JSON array of objects with `title`, `date` and
                    // `url`. A missing file, bad JSON or a failed cast is swallowed by the empty
                    // catch, and news then keeps whatever the constructor set.
                    var arr = (object[])Json.Parse(File.ReadAllText(newsFile, Encoding.UTF8));
                    f.news = new List<NewsItem>();
                    foreach (var o in arr) {
                        var d = (Dictionary<string, object>)o;
                        f.news.Add(new NewsItem { title = Json.Str(d, "title"), date = Json.Str(d, "date"), url = Json.Str(d, "url") });
                    }
                }
            } catch { }
            f.autoUpd = false;
            f.mainOn = true;
            // In GM mode the test server shows as on; for a player its state stays unknown
            // (`null`).
            f.testOn = f.gmMode ? (bool?)true : null;
            // This value holds unless `--preview-players=` overrides it in the second argument
            // pass.
            f.players = -1;
            // `serverOn` mirrors whichever server is selected, so the status lamp matches the
            // selection.
            f.serverOn = f.testSrv ? f.testOn : f.mainOn;
            // update: a download in progress; otherwise the "all good" state
            if (update) {
                // The updater has a single empty base URL and exists only so that `up` is non-null
                // with `Downloading` set. Nothing is fetched in this method.
                f.up = new Updater(Program.Dir, new List<string> { "" });
                f.up.Downloading = true;
                f.installing = false; f.filesOk = true; f.playEnabled = false;
                // A progress of 0.46 draws the bar 46% full.
                f.barMode = BarMode.Progress; f.progress = 0.46; f.sweep = 0;
                f.statusText = "ดาวน์โหลด 3/12 : data\\Map\\Map_299.dat";
                f.statusColor = StatusText; f.speedText = "5.2 MB/s   เหลือ 1 นาที";
            } else {
                f.filesOk = true; f.barMode = BarMode.Ready; f.playEnabled = true;
                f.statusText = f.testSrv ? "พร้อมเข้าเซิฟทดสอบ (เฉพาะ GM)" : "ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว พร้อมเข้าเกม";
                f.statusColor = OnText;
            }
            // First pass: `--preview-hot=` is 14 characters, so `"--preview-hot=play"` leaves
            // `"play"`. `--preview-dialog=` is 17 characters, and its value is lowercased before
            // it is compared below.
            string dialog = null;
            foreach (var a in Program.Args) {
                if (a.StartsWith("--preview-hot=", StringComparison.OrdinalIgnoreCase))
                    f.hot = a.Substring(14);
                if (a.StartsWith("--preview-dialog=", StringComparison.OrdinalIgnoreCase))
                    dialog = a.Substring(17).ToLowerInvariant();
            }
            // --preview-dialog=gmbuild: the GM-folder build
            if (dialog == "gmbuild") {
                f.up = null;
                f.makingTest = true;
                f.barMode = BarMode.Progress; f.progress = 0.62; f.playEnabled = false;
                f.speedText = "";
                f.gmMode = true;
                f.statusText = "สร้างโฟลเดอร์ทดสอบ GM: คัดลอก 412/640 : data\\Map\\Map_299.dat";
                f.statusColor = StatusText;
            }
            // `selfupdate` shows a full Ready bar with Play disabled and an amber status line.
            if (dialog == "selfupdate") {
                f.up = null;
                f.selfUpdating = true;
                f.barMode = BarMode.Ready; f.progress = 1;
                f.playEnabled = false;
                f.speedText = "";
                f.statusText = "อัปเดตตัวเปิดเกมเรียบร้อย กำลังเปิดตัวเปิดเกมใหม่...";
                f.statusColor = Color.FromArgb(255, 230, 150);
            }
            // Second pass, applied after the dialog states so these flags win. A non-numeric
            // `--preview-players=` or `--preview-pulse=` value makes `int.Parse` throw out of
            // `RenderPreview`, because the try above covers only the news file.
            foreach (var a in Program.Args) {
                if (a.StartsWith("--preview-players=", StringComparison.OrdinalIgnoreCase))
                    f.players = int.Parse(a.Substring(18));
                if (a.StartsWith("--preview-pulse=", StringComparison.OrdinalIgnoreCase))
                    f.previewPulse = int.Parse(a.Substring(16));
                if (a.StartsWith("--preview-pressed=", StringComparison.OrdinalIgnoreCase))
                    f.pressed = a.Substring(18);
                if (a.StartsWith("--preview-maint=", StringComparison.OrdinalIgnoreCase)) {
                    // The value is `message|eta`. For example, `--preview-maint=Closed|2h` gives
                    // message `"Closed"` and eta `"2h"`; without a pipe the eta is empty.
                    var p = a.Substring(16).Split('|');
                    f.maint = new Program.MaintState {
                        on = true,
                        message = p[0],
                        eta = p.Length > 1 ? p[1] : ""
                    };
                    // Play stays enabled during maintenance only when an update is pending, and
                    // the status becomes the maintenance line.
                    f.playEnabled = f.pendingUp != null;
                    f.statusText = f.MaintLine();
                    f.statusColor = ErrorText;
                }
                if (string.Equals(a, "--preview-gmunlocked", StringComparison.OrdinalIgnoreCase)) {
                    f.gmUnlocked = true;
                    f.playEnabled = true;
                    f.statusText = "โหมด GM: เข้าเกมได้ระหว่างปิดปรับปรุง";
                    f.statusColor = OnText;
                }
                if (string.Equals(a, "--preview-lite", StringComparison.OrdinalIgnoreCase))
                    f.lite = true;
                if (string.Equals(a, "--preview-checking", StringComparison.OrdinalIgnoreCase)) {
                    f.playEnabled = false;
                    f.serverOn = null;
                    f.barMode = BarMode.Ready;
                }
                // PVP server states: --preview-pvp=open[-on|-off|-checking]|closed
                if (a.StartsWith("--preview-pvp=", StringComparison.OrdinalIgnoreCase)) {
                    var k = a.Substring(14).ToLowerInvariant();
                    f.pvpOpen = k != "closed";
                    // Mapping: `closed` means not open and not selected. `open` means open, not
                    // selected, pvpOn true. `open-on`, `open-off` and `open-checking` select PVP
                    // with pvpOn true, false or `null`. Any other value counts as selected with
                    // pvpOn true.
                    f.pvpOn = k == "open-off" ? false : k == "open-checking" ? (bool?)null : true;
                    f.pvpSrv = k != "closed" && k != "open";
                    // Selecting PVP clears the test server, because the two selections are
                    // exclusive.
                    if (f.pvpSrv) f.testSrv = false;
                    // The option layout is rebuilt before `SelOn` and `Sel` are read, so both see
                    // the new PVP options.
                    f.RebuildBase();
                    f.serverOn = f.SelOn();
                    f.playEnabled = f.serverOn == true;
                    // The status text is replaced only when `Sel()` returns 2. The PVP line is
                    // then chosen by `pvpOn`: on, off (with the 15-second recheck note) or still
                    // checking.
                    f.statusText = f.Sel() != 2 ? f.statusText
                        : f.pvpOn == true ? "พร้อมเข้าเซิฟ PVP (3KINGDOMES-PVP)"
                        : f.pvpOn == false ? "เซิฟ PVP ปิดอยู่ - รอเซิฟเปิด (ตรวจทุก 15 วินาที)"
                        : "เลือก 3KINGDOMES-PVP - กำลังตรวจเซิฟ...";
                    // The colour follows the same choice: error colour when off, neutral while
                    // checking, and the ready colour otherwise.
                    f.statusColor = f.Sel() == 2 && f.pvpOn != true
                        ? (f.pvpOn == false ? ErrorText : StatusText) : OnText;
                }
            }

            int w = f.scene.Width, h = f.scene.Height;
            // Paints the whole scene, including the states set above, into `f.scene`.
            using (var g = Graphics.FromImage(f.scene)) f.Compose(g, new Rectangle(0, 0, w, h));

            // Overlays (dialog / tip / menu). The overlay is composited into
            // the scene and cut out of its alpha.
            if (dialog != null && dialog != "gmbuild" && dialog != "selfupdate") {
                using (var ov = f.PreviewOverlay(dialog)) if (ov != null) {
                    // Only real dialogs dim the scene behind them; the menu and the tip sit on it
                    // undimmed.
                    bool realDialog = dialog != "menu" && dialog != "tip";
                    // context menu above the manage text, server tip below
                    // the server option, dialogs centred
                    var at = dialog == "menu" ? new Point(MANAGE.X, MANAGE.Y - 2 - ov.Height)
                        : dialog == "tip" ? new Point(SEL2.X + 20, SEL2.Bottom + 4)
                        : new Point((w - ov.Width) / 2, (h - ov.Height) / 2);
                    using (var g = Graphics.FromImage(f.scene)) {
                        if (realDialog) using (var dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                            g.FillRectangle(dim, 0, 0, w, h);
                        g.DrawImage(ov, at.X, at.Y, ov.Width, ov.Height);
                    }
                    // Marks the overlay's pixels fully opaque in `shapeA` (row-major, `yy * w +
                    // xx`) so `Combine` keeps them. The loops are clamped to the scene, so a menu
                    // whose Y is negative cannot index outside the array.
                    for (int yy = Math.Max(0, at.Y); yy < Math.Min(h, at.Y + ov.Height); yy++)
                        for (int xx = Math.Max(0, at.X); xx < Math.Min(w, at.X + ov.Width); xx++)
                            f.shapeA[yy * w + xx] = 255;
                }
            }

            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb)) {
                // `Combine` writes the final pixels straight into the locked 32-bit ARGB buffer,
                // which is unlocked before the bitmap is saved.
                var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                f.Combine(bd.Scan0, new Rectangle(0, 0, w, h), true);
                bmp.UnlockBits(bd);
                bmp.Save(png, ImageFormat.Png);
            }
            }
            // Success always returns 0; any failure surfaces as an exception.
            return 0;
        }

        // Renders one of the launcher's dialogs, the server tip or the context
        // menu into a bitmap; a dialog is painted together with its child controls.
        Bitmap PreviewOverlay(string which) {
            // `Captured` is cleared first so a dialog left from an earlier call is never returned.
            // The `finally` below resets `PreviewCapture` even when a case throws.
            K3Dialog.PreviewCapture = true;
            K3Dialog.Captured = null;
            try {
                Control d = null;
                switch (which) {
                    case "choice": {
                        var m = new Updater(Program.Dir, new List<string> { "" });
                        // Sample pending files: 48,300,000 + 1,250,000 + 2,100,000 = 51,650,000
                        // bytes, which matches `PendingBytes` below.
                        m.Pending = new List<FileEntry> {
                            new FileEntry { path = "Update2.pak", size = 48300000 },
                            new FileEntry { path = "ddraw.dll", size = 1250000 },
                            new FileEntry { path = "data\\Map\\Map_299.dat", size = 2100000 }
                        };
                        m.PendingBytes = 51650000;
                        // The choice dialog is built directly and then laid out with `Build`,
                        // instead of being read from `Captured`.
                        var dlg = BuildChoice(m, false, true);
                        dlg.Build();
                        d = dlg;
                        break;
                    }
                    case "install":
                        AskInstallBox(this, 2400000000,
                            "C:\\3K-Classic");
                        // Each `Ask*` and `Say` case reads the dialog back from
                        // `K3Dialog.Captured` while `PreviewCapture` is on.
                        d = K3Dialog.Captured;
                        break;
                    case "uninstall":
                        AskUninstall(this,
                            "ต้องการถอนการติดตั้ง 3K-Classic หรือไม่?\n\nจะลบโฟลเดอร์\n  C:\\3K-Classic\nทั้งหมด (2.31 GB) รวมถึงไอคอนบนเดสก์ท็อปและตัวเปิดเกมนี้");
                        d = K3Dialog.Captured;
                        break;
                    case "oldfiles":
                        AskOldFiles(this);
                        d = K3Dialog.Captured;
                        break;
                    case "gmunlock":
                        d = BuildGmUnlock();
                        ((K3Dialog)d).Build();
                        break;
                    case "maintsay":
                        MaintSay();
                        d = K3Dialog.Captured;
                        break;
                    case "gmtest":
                        AskGmTest(this, "D:\\Games\\3K-Classic-GMTest", false);
                        d = K3Dialog.Captured;
                        break;
                    case "error":
                        K3Dialog.Say(this,
                            "กรุณาปิดเกมก่อนถอนการติดตั้ง",
                            "ถอนการติดตั้ง", K3Icon.Warn);
                        d = K3Dialog.Captured;
                        break;
                    case "tip": {
                        // painted like the real server tooltip
                        var tb = new Bitmap(240, 26);
                        using (var g = Graphics.FromImage(tb))
                        using (var fn = Program.F(9f, FontStyle.Bold))
                            ThemedTip.Paint(g, new Rectangle(0, 0, 240, 26), "เซิฟ PVP ยังไม่เปิด  ติดตามเร็วๆ นี้", fn);
                        return tb;
                    }
                    case "menu":
                        // mirror the launcher's state onto the menu's toggles
                        miAuto.Checked = autoUpd;
                        miGm.Visible = gmMode;
                        miGm.Checked = testSrv;
                        // The menu is created and laid out before `GetPreferredSize`, so the
                        // measured size covers all its items.
                        menu.CreateControl();
                        menu.PerformLayout();
                        var sz = menu.GetPreferredSize(Size.Empty);
                        menu.Size = sz;
                        var mb = new Bitmap(sz.Width, sz.Height);
                        menu.DrawToBitmap(mb, new Rectangle(Point.Empty, sz));
                        return mb;
                }
                // An unknown name yields `null`, and `RenderPreview` then draws no overlay.
                if (d == null) return null;
                IntPtr hd = d.Handle;  // force creation before DrawToBitmap
                var bmp = new Bitmap(d.Width, d.Height);
                d.DrawToBitmap(bmp, new Rectangle(0, 0, d.Width, d.Height));
                // The children are copied to an array before the loop, then each is drawn over the
                // parent at its `Left`/`Top` offset.
                var kids = new Control[d.Controls.Count];
                d.Controls.CopyTo(kids, 0);
                foreach (Control c in kids) {
                    IntPtr hh = c.Handle;  // force creation: DrawToBitmap skips unborn children
                    using (var cb = new Bitmap(c.Width, c.Height)) {
                        c.DrawToBitmap(cb, new Rectangle(0, 0, c.Width, c.Height));
                        using (var g = Graphics.FromImage(bmp)) g.DrawImage(cb, c.Left, c.Top);
                    }
                }
                // The dialog is disposed once captured; only the bitmap leaves this method.
                d.Dispose();
                return bmp;
            } finally {
                K3Dialog.PreviewCapture = false;
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Persists the ini key `auto` as `"1"` or `"0"`. Turning it on while an update is pending
        /// and no updater is running starts that update at once.
        /// </summary>
        void SetAuto(bool on) {
            autoUpd = on;
            Invalidate(AUTO);
            Program.SetIni("auto", on ? "1" : "0");
            if (on && pendingUp != null && up == null) DoUpdate();
        }

        void SetTest(bool on) {
            // Enabling the test server outside the GM test folder opens the GM test flow instead
            // and leaves `testSrv` unchanged.
            if (on && !GmTestFolder.InTestFolder) {
                OpenGmTest();
                return;
            }
            testSrv = on;
            // Test and PVP are exclusive, so turning test on clears PVP before the ini key
            // `server` is written as `test` or `main`.
            if (on) pvpSrv = false;
            Program.SetIni("server", on ? "test" : "main");
            serverOn = SelOn();
            Invalidate();
            // The status line is rewritten only while the bar is Ready, so a running download's
            // message is not overwritten. The Play button is then refreshed and the new server is
            // checked.
            if (barMode == BarMode.Ready)
                SetStatus(on ? "เลือกเซิฟทดสอบ (GM) - กำลังตรวจเซิฟ..." : "เลือกเซิฟคลาสสิก - กำลังตรวจเซิฟ...", StatusText);
            UpdatePlay();
            CheckServer();
        }

        // Switches to or from the PVP server; while PVP can't be used a tip
        // tells why instead
        void SetPvp(bool on) {
            // The reason shown is the test-folder message when running from the test folder,
            // otherwise the server-supplied `pvpMsg`, otherwise a default line. The tip appears
            // under `SEL2` for 2500 ms.
            if (on && !PvpUsable()) {
                string why = inTestFolder ? "เซิฟ PVP เข้าได้จากโฟลเดอร์เกมปกติเท่านั้น"
                    : pvpMsg.Length > 0 ? pvpMsg : "เซิฟ PVP ยังไม่เปิด  ติดตามเร็วๆ นี้";
                tip.Show(why, this, SEL2.X + 20, SEL2.Bottom + 4, 2500);
                return;
            }
            // Returns without effect when PVP is already in the requested state, so the ini write
            // and server check are not repeated.
            if (on == (Sel() == 2) && on == pvpSrv) return;
            pvpSrv = on;
            if (on) testSrv = false;
            // Turning PVP off writes `main` to the ini, whatever else was selected before.
            Program.SetIni("server", on ? "pvp" : "main");
            serverOn = SelOn();
            Invalidate();
            if (barMode == BarMode.Ready)
                SetStatus(on ? "เลือก 3KINGDOMES-PVP - กำลังตรวจเซิฟ..." : "เลือกเซิฟคลาสสิก - กำลังตรวจเซิฟ...", StatusText);
            UpdatePlay();
            CheckServer();
        }

        // background read, then apply on the UI thread
        void CheckPvpSwitch() {
            // `pvpReading` stops overlapping reads; it is cleared on the UI thread in the same
            // callback that applies the result.
            if (pvpReading) return;
            pvpReading = true;
            new Thread(() => {
                Program.PvpState s = null;
                // A failed read leaves `s` null, which `ApplyPvp` treats as closed.
                try { s = Program.ReadPvp(); } catch { }
                UI(() => { pvpReading = false; ApplyPvp(s); });
            }) { IsBackground = true }.Start();
        }

        // the reader's verdict lands here: remember the message, rebuild the
        // option layout once the answer changes (closing clears the PVP
        // state) and re-check the server when it opened or the PVP
        // selection just closed
        void ApplyPvp(Program.PvpState s) {
            // A null state counts as closed with an empty message.
            var open = s != null && s.open;
            pvpMsg = s != null ? s.msg : "";
            // The message is refreshed on every call, but the layout is rebuilt only when the open
            // or closed answer changes.
            if (pvpOpen == open) return;
            // The selection is captured before `pvpOpen` changes, so the code knows whether PVP
            // was selected before a close.
            int prev = Sel();
            pvpOpen = open;
            // A closed PVP server has no known on or off state.
            if (!open) pvpOn = null;
            RebuildBase();
            serverOn = SelOn();
            if (open) CheckServer();
            else if (prev == 2 && up == null) CheckServer();
            ReadyStatus();
            UpdatePlay();
            Invalidate();
        }

        // 8.3 path: the temp cmd script executes it, so non-ASCII folder
        // names never reach a command line
        static string ShortPath(string p) {
            // Uses a 1024-character buffer; a result of zero or less from `GetShortPathName` falls
            // back to the original path.
            var sb = new StringBuilder(1024);
            if (GetShortPathName(p, sb, sb.Capacity) <= 0) return p;
            return sb.ToString();
        }

        // Removes the whole folder only when this launcher's install stamp
        // (3K-Classic.install) is present and the folder is safe to delete;
        // otherwise only the manifest's game files and the launcher's own
        // files go, the player's other files stay.
        void Uninstall() {
            // Refuses while an updater is running.
            if (up != null) { K3Dialog.Say(this, "กำลังอัปเดตอยู่ กรุณารอให้เสร็จก่อน", "ถอนการติดตั้ง", K3Icon.Info); return; }
            string root = Program.Dir.TrimEnd('\\');
            // Only a running game process whose main module lies under the install folder blocks
            // uninstall. If `MainModule` cannot be read, the process is treated as not ours.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game))) {
                string m = null;
                try { m = p.MainModule.FileName; } catch { }
                if (m != null && m.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) {
                    K3Dialog.Say(this, "กรุณาปิดเกมก่อนถอนการติดตั้ง", "ถอนการติดตั้ง", K3Icon.Warn);
                    return;
                }
            }
            // The whole folder is removed only when the install stamp exists and `SafeToDelete`
            // accepts the folder.
            bool whole = File.Exists(Path.Combine(root, "3K-Classic.install")) && SafeToDelete(root);
            var del = new List<string>();
            long size = 0;
            if (whole) {
                // Every file under the folder is listed, and its size is summed for the prompt.
                foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
                    del.Add(f);
                    size += new FileInfo(f).Length;
                }
            } else {
                if (lastManifest != null && lastManifest.files != null)
                    foreach (FileEntry e in lastManifest.files) {
                        // Manifest paths use `/` and are converted to `\`. `IsUnder` rejects any
                        // entry that resolves outside the folder, such as one containing `..`.
                        string f = Path.Combine(root, e.path.Replace('/', '\\'));
                        if (IsUnder(root, f) && File.Exists(f)) { del.Add(f); size += new FileInfo(f).Length; }
                    }
                // the launcher's own state files
                foreach (string n in new[] { "launcher.cache", "launcher.log", "launcher.new.exe", "launcher_update.cmd", "3K-Classic.install" }) {
                    string f = Path.Combine(root, n);
                    if (File.Exists(f)) del.Add(f);
                }
                // Only top-level `.part` files are matched, with no recursion. These and the state
                // files above are not counted in `size`.
                foreach (string f in Directory.GetFiles(root, "*.part")) del.Add(f);  // its own download debris
            }
            string msg = whole
                ? "ต้องการถอนการติดตั้ง 3K-Classic หรือไม่?\n\nจะลบโฟลเดอร์\n  " + root + "\nทั้งหมด (" + Fmt(size) + ") รวมถึงไอคอนบนเดสก์ท็อปและตัวเปิดเกมนี้"
                : "ต้องการถอนการติดตั้ง 3K-Classic หรือไม่?\n\nจะลบไฟล์เกม " + del.Count + " ไฟล์ (" + Fmt(size) + ") ในโฟลเดอร์\n  " + root + "\nไฟล์อื่นของคุณในโฟลเดอร์นี้จะไม่ถูกลบ";
            if (AskUninstall(this, msg) != DialogResult.Yes) return;
            string self = Assembly.GetExecutingAssembly().Location;
            int failed = 0;
            foreach (string f in del) {
                // The running launcher cannot delete its own exe, so it is skipped here and left
                // to the script.
                if (string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) continue;  // running; deleted below
                // The read-only attribute is cleared before deletion. Each failure only bumps
                // `failed`, so the loop always continues.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch { failed++; }
            }
            try {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "3K-Classic.lnk");
                if (File.Exists(lnk)) File.Delete(lnk);
            } catch { }
            string cmd = Path.Combine(Path.GetTempPath(), "3kc_uninstall.cmd");
            // The script waits about two seconds (`ping -n 3`) so the launcher has exited, deletes
            // the exe, removes the folder in whole mode, then deletes itself through `%~f0`. Short
            // paths keep the ASCII-encoded script free of non-ASCII names.
            var sb = new StringBuilder("@echo off\r\nping 127.0.0.1 -n 3 >nul\r\n");
            sb.Append("del /f /q \"" + ShortPath(self) + "\" >nul 2>nul\r\n");
            if (whole) sb.Append("rmdir /s /q \"" + ShortPath(root) + "\" >nul 2>nul\r\n");
            sb.Append("del \"%~f0\"\r\n");
            File.WriteAllText(cmd, sb.ToString(), Encoding.ASCII);
            K3Dialog.Say(this, failed == 0 ? "ถอนการติดตั้งเรียบร้อยแล้ว ขอบคุณที่เล่น 3K-Classic"
                : "ถอนการติดตั้งแล้ว แต่ลบไม่ได้ " + failed + " ไฟล์ (อาจถูกเปิดใช้อยู่) ลบเองได้ที่\n" + root,
                "ถอนการติดตั้ง 3K-Classic", K3Icon.Info);
            // The working directory is the temp folder, so the script's own current directory does
            // not hold the install folder while `rmdir` runs. The window closes right after the
            // script starts.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + ShortPath(cmd) + "\"") {
                WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            });
            Close();
        }

        // true when path resolves to a location below dir
        static bool IsUnder(string dir, string path) {
            try {
                // The trailing separator stops a sibling such as `C:\GameOld\x` from matching
                // `C:\Game`. Any path error returns false.
                string b = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
                return Path.GetFullPath(path).StartsWith(b, StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        // folders never wiped wholesale, even with the sentinel: a drive root
        // or well-known system/profile folder signals a mistake
        static bool SafeToDelete(string dir) {
            string p = Path.GetFullPath(dir).TrimEnd('\\');
            // After trimming, a drive root such as `C:\` becomes `C:`, which is 2 characters, so
            // it is refused.
            if (p.Length <= 3) return false;  // drive root
            foreach (Environment.SpecialFolder sf in new[] { Environment.SpecialFolder.Desktop,
                     Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Personal,
                     Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.System,
                     Environment.SpecialFolder.Windows, Environment.SpecialFolder.UserProfile }) {
                string q = Environment.GetFolderPath(sf);
                // Only exact matches with these special folders are refused; their subfolders are
                // still allowed.
                if (!string.IsNullOrEmpty(q) && string.Equals(q.TrimEnd('\\'), p, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        static void Open(string url) {
            // The URL goes through `WebLink` first; a failure to open it is ignored.
            try { Process.Start(Program.WebLink(url)); } catch { }
        }

        #endregion

        #region UI helpers (all UI updates marshal through BeginInvoke)

        // Swallows exceptions that would otherwise escape a timer's ThreadPool
        // callback and kill the process.
        void UI(Action a) {
            // Exceptions inside the action are logged rather than rethrown. Actions for a disposed
            // form, or one without a handle, are dropped silently.
            Action safe = () => { try { a(); } catch (Exception ex) { Program.CrashLog("ui-action", ex); } };
            try {
                if (IsDisposed || !IsHandleCreated) return;
                // From another thread the action is posted with `BeginInvoke` and runs later; on
                // the UI thread it runs inline.
                if (InvokeRequired) BeginInvoke(safe); else safe();
            } catch (Exception) { }  // window torn down mid-call
        }

        void SetStatus(string t, Color c) {
            statusText = t; statusColor = c;
            // The speed text is kept only while the updater is downloading; otherwise it is
            // cleared.
            if (up == null || !up.Downloading) speedText = "";  // speed is only known while downloading
            // The bar area is inflated by 2 pixels so its edge is repainted along with the Play
            // button.
            Invalidate(Rectangle.Inflate(BAR, 2, 2));
            Invalidate(PLAY);
        }
        void SetProgress(double p) {
            progress = p;
            // a bar parked on Ready or Error keeps its look
            if (barMode != BarMode.Ready && barMode != BarMode.Error)
                barMode = p > 0 && p < 1 ? BarMode.Progress : BarMode.Busy;
            Invalidate(Rectangle.Inflate(BAR, 2, 2));
            Invalidate(PLAY);
        }
        void SetBar(BarMode m) { barMode = m; Invalidate(Rectangle.Inflate(BAR, 2, 2)); Invalidate(PLAY); }

        // connecting/verifying only - server-unknown after a finished install vs a real error
        bool ShowSweep() {
            // True while Busy, or while Ready with the server state still unknown and no failed
            // update.
            return barMode == BarMode.Busy || (barMode == BarMode.Ready && !serverOn.HasValue && !updateFailed);
        }

        // Play: always open with a pending update; otherwise it needs the
        // installed files, no maintenance block, and the selected server on
        // (or a failed/skipped update).
        void UpdatePlay() {
            // A pending update always enables Play. Otherwise Play needs installed files, no
            // maintenance block, and either the server confirmed on or a failed or skipped update.
            SetPlay(pendingUp != null || (!MaintBlocked() && filesOk &&
                ((serverOn.HasValue && serverOn.Value) || updateFailed || skipped)));
        }
        void SetPlay(bool on) { playEnabled = on; Invalidate(PLAY); }

        static string Fmt(long b) {
            // Below 1 GiB the size is shown in MB with one decimal, otherwise in GB with two. For
            // example, 51,650,000 gives `"49.3 MB"` and 2,400,000,000 gives `"2.24 GB"`.
            return b < 1073741824 ? (b / 1048576.0).ToString("0.0") + " MB" : (b / 1073741824.0).ToString("0.00") + " GB";
        }

        #endregion

        #region install / update

        bool GameHere() {
            // Either the main pak or the install stamp counts as an existing install.
            return File.Exists(Path.Combine(Program.Dir, "SOLData.pak"))
                || File.Exists(Path.Combine(Program.Dir, "3K-Classic.install"));
        }

        void Begin(bool force) {
            // force (F5) drops the launcher's cached state
            if (force) { try { File.Delete(Path.Combine(Program.Dir, "launcher.cache")); } catch { } }
            // Resets every flag Play depends on before any check starts, so a stale state cannot
            // enable it.
            SetPlay(false); filesOk = false; updateFailed = false; skipped = false; pendingUp = null;
            barMode = BarMode.Busy; SetProgress(0);
            if (GameHere()) { StartUpdate(); return; }  // already installed: update right away

            // first launch: nothing installed yet - fetch the manifest and offer to install
            SetStatus("กำลังเชื่อมต่อเซิร์ฟเวอร์...", StatusText);
            // The updater's status events are posted to the UI thread through `UI`.
            var u = new Updater(Program.Dir, Program.BaseUrls());
            u.Status += t => UI(() => SetStatus(t, StatusText));
            // On success the manifest is applied, the server is checked and the install prompt
            // shows the total size. On failure the status shows the cleaned error with the F5
            // retry hint.
            Run(() => { u.Fetch(); },
                () => { ApplyManifest(u.Manifest); CheckServer(); AskInstall(u.Manifest.TotalSize()); },
                e => SetStatus("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้: " + Program.Clean(e) + "  (กด F5 เพื่อลองใหม่)", ErrorText));
        }

        void Run(Action work, Action ok, Action<Exception> fail) {
            new Thread(() => {
                // `ok` is posted only when `work` did not throw. An exception inside `ok` itself
                // is logged by `UI`'s wrapper and never reaches `fail`.
                try { work(); UI(ok); } catch (Exception ex) { UI(() => fail(ex)); }
            }) { IsBackground = true }.Start();
        }

        void ApplyManifest(Manifest m) {
            lastManifest = m;
            // Manifest news wins; a lone notice becomes a single title-only item, and with neither
            // the current news stays.
            if (m.news != null) news = m.news;
            else if (!string.IsNullOrEmpty(m.notice)) news = new List<NewsItem> { new NewsItem { title = m.notice } };
            // Empty fields, and a port of zero or less, keep the current values.
            if (!string.IsNullOrEmpty(m.website)) website = m.website;
            if (!string.IsNullOrEmpty(m.register)) registerUrl = m.register;
            if (!string.IsNullOrEmpty(m.game)) game = m.game;
            if (m.loginPort > 0) loginPort = m.loginPort;
            Invalidate();
        }

        #endregion
    }
}
