/*
 * Drives the launcher's install, update-check and GM test-folder flows from the main form.
 * AskInstall keeps asking for a folder and checking free space until Install succeeds or the
 * player cancels. Install copies the running executable there, adds a desktop shortcut, and then
 * either starts the update check in place or launches the copy and closes. StartUpdate hands an
 * Updater to Run, which reports back through UpdateDone or UpdateFailed; pending files go through
 * ShowChoice to DoUpdate or DoSkip, and the fields up and pendingUp mark whether a run is active
 * or waiting. Shortcut and RefreshIcons drive WScript.Shell by late-bound COM, OpenGmTest builds
 * or opens a separate test folder in the background, and SpeedText turns recent progress samples
 * into a rate and time left.
 */
namespace PelraLio {
    using System;          using System.Collections;
    using System.Collections.Generic;           using System.Diagnostics;
    using System.Drawing;  using System.Drawing.Drawing2D;
    using System.IO;
    using System.Reflection;    using System.Runtime.InteropServices;
    using System.Text;     using System.Windows.Forms;

    public partial class LauncherForm : Form {
        /* ── ถาม "ติดตั้งที่ไหน" ── */
        void AskInstall(long size) {
            // The default target sits at the root of the drive holding the system directory, so a
            // system directory of C:\Windows gives C:\3K-Classic.
            string root = Path.GetPathRoot(Environment.SystemDirectory);       /* มักเป็น C:\ */
            string target = Path.Combine(root, "3K-Classic");

            // Loops until the player cancels or Install returns; a closed folder browser, too
            // little space or an exception from Install each go round again with the latest
            // target.
            for (;;) {
                // Yes keeps target, No opens a folder browser, Cancel leaves; the box shows the
                // current target, so a folder picked earlier appears on the next pass.
                DialogResult ans = AskInstallBox(this, size, target);

                if (ans == DialogResult.Cancel) {
                    SetStatus("ยกเลิกการติดตั้ง  (กด F5 เพื่อติดตั้งใหม่)", ErrorText);
                    return;
                }
                if (ans == DialogResult.No) {                                  /* เลือกที่อื่นเอง */
                    using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
                        fb.Description = "เลือกโฟลเดอร์ที่จะติดตั้งเกม 3K-Classic (จะสร้างโฟลเดอร์ 3K-Classic ให้)";
                        fb.ShowNewFolderButton = true;
                        // Closing the browser without OK returns to the question with target
                        // unchanged.
                        if (fb.ShowDialog(this) != DialogResult.OK) continue;
                        string picked = fb.SelectedPath;
                        // A path that does not exist counts as not empty, so it also gets a
                        // 3K-Classic subfolder unless already named so; the backslash trim below
                        // lets D:\Games\3K-Classic\ still yield the name 3K-Classic.
                        bool empty = Directory.Exists(picked) && Directory.GetFileSystemEntries(picked).Length == 0;
                        /* เลือกโฟลเดอร์ว่าง = ติดตั้งตรงนั้น, โฟลเดอร์มีของ = ให้เข้าไปสร้าง 3K-Classic ข้างในให้ */
                        if (!empty && !string.Equals(Path.GetFileName(picked.TrimEnd('\\')), "3K-Classic", StringComparison.OrdinalIgnoreCase))
                            picked = Path.Combine(picked, "3K-Classic");
                        target = picked;
                    }
                }
                try {
                    // Free space is read from the root of the full path, so a folder that does not
                    // exist yet still resolves to its drive; a bad path or drive throws into the
                    // catch below.
                    long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))).AvailableFreeSpace;
                    // Requires the download size plus 300 MiB, e.g. a 500 MiB download needs 800
                    // MiB free.
                    if (free < size + 300L * 1048576L) {                       /* เผื่ออัปเดต/เขียน pak ใหม่ ~300 MB */
                        K3Dialog.Say(this,
                            "พื้นที่ในไดรฟ์ไม่พอ\nต้องการ " + Fmt(size + 300L * 1048576L) + "  แต่ว่างอยู่ " + Fmt(free) + "\nกรุณาเลือกไดรฟ์อื่น",
                            "ติดตั้ง 3K-Classic", K3Icon.Warn);
                        continue;
                    }
                    // Errors from creating the folder, writing the marker or copying files land in
                    // the catch and the loop asks again.
                    Install(target);
                } catch (Exception ex) {
                    K3Dialog.Say(this, "ติดตั้งที่ " + target + " ไม่ได้\n" + ex.Message + "\nกรุณาเลือกโฟลเดอร์อื่น",
                        "ติดตั้ง 3K-Classic", K3Icon.Warn);
                    continue;
                }
                // Reached only after Install returned without throwing.
                return;
            }
        }

        /// <summary>
        /// Fills target with a marker file, a copy of this executable and launcher.ini when target
        /// is not the running folder, and a desktop shortcut; exceptions are left to AskInstall.
        /// </summary>
        void Install(string target) {
            Directory.CreateDirectory(target);
            string me   = Assembly.GetExecutingAssembly().Location;
            string dest = Path.Combine(target, "3K-Classic.exe");
            // The marker is written before anything is copied, stamped with local time in the
            // sortable "s" format.
            File.WriteAllText(Path.Combine(target, "3K-Classic.install"), "3K-Classic install folder " + DateTime.Now.ToString("s"));   /* ไฟล์ยืนยันตำแหน่งติดตั้ง */
            // Trailing backslashes are trimmed and case is ignored, so C:\3K-Classic\ and
            // c:\3k-classic compare equal to Program.Dir.
            string tFull = Path.GetFullPath(target).TrimEnd('\\');
            bool inPlace = string.Equals(tFull, Program.Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (!inPlace) {
                // Overwrites any 3K-Classic.exe already in target.
                File.Copy(me, dest, true);
                string ini = Path.Combine(Program.Dir, "launcher.ini");
                if (File.Exists(ini)) File.Copy(ini, Path.Combine(target, "launcher.ini"), true);   /* ค่าตั้งเดิมตามไปด้วย */
            }
            // The shortcut points at whichever executable will run from target; Shortcut swallows
            // its own errors, so a failed shortcut does not stop the install.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "3K-Classic.lnk"),
                     inPlace ? me : dest);
            // With no copy made, the update runs in this process instead of relaunching.
            if (inPlace) { StartUpdate(); return; }             /* ตัวที่รันอยู่ คือตัว 3K-Classic เอง */
            // Working directory is target so the new process starts in the install folder; this
            // form then closes.
            Process.Start(new ProcessStartInfo(dest) { WorkingDirectory = target });
            Close();
        }

        /* ── แก้ไอคอนของทางลัดที่ชี้มาที่ตัวเปิดเกม ทำครั้งเดียวต่อเวอร์ชันไอคอน ── */
        static void RefreshShortcutIcon() {
            // Any failure is logged and the ini marker is not written, so a later call tries
            // again.
            try {
                // Skips the scan when the ini already holds the current marker value, so the
                // refresh happens once per change of that value.
                if (Program.Ini("icon") == 30.ToString()) return;
                List<string> dirs = new List<string>();
                Environment.SpecialFolder[] sf = {
                    Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory,
                    Environment.SpecialFolder.Programs,         Environment.SpecialFolder.CommonPrograms
                };
                // Each folder lookup is guarded on its own; empty paths and duplicates are dropped
                // before scanning.
                foreach (Environment.SpecialFolder d in sf)
                    try { string p = Environment.GetFolderPath(d); if (!string.IsNullOrEmpty(p) && !dirs.Contains(p)) dirs.Add(p); }
                    catch {}
                RefreshIcons(dirs);
                // The marker is written even when no shortcut was updated, since RefreshIcons
                // catches its own errors and always returns.
                Program.SetIni("icon", 30.ToString());
            } catch (Exception ex) { Program.CrashLog("shortcut-icon", ex); }
        }

        /* ทางลัดนี้มีชื่อไฟล์ .exe อยู่ในเนื้อไฟล์หรือไม่ */
        static bool Mentions(string lnk, string name) {
            // Cheap filter before opening the shortcut through COM: true when the name appears in
            // the bytes decoded as default encoding, as UTF-16 from byte 0, or as UTF-16 from byte
            // 1; true on any read error too.
            try {
                FileInfo fi = new FileInfo(lnk);
                // 1 << 20 is 1 MiB; larger files are rejected without reading.
                if (fi.Length > 1 << 20) return false;                /* กันอ่านทั้งไฟล์ที่ไม่น่าใช่ .lnk เล็ก */
                string s16 = Encoding.Unicode.GetString(File.ReadAllBytes(lnk));
                string s8  = Encoding.Default.GetString(File.ReadAllBytes(lnk));
                // When neither pass matches, a last decode starting at byte 1 finds UTF-16 text
                // that begins at an odd offset.
                if (s8.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s16.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                /* UTF-16 ที่เริ่มตำแหน่งคี่ */
                return Encoding.Unicode.GetString(File.ReadAllBytes(lnk), 1, (int)fi.Length - 1)
                                        .IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
            } catch { return true; }             /* อ่านไม่ได้ ให้ WScript ตรวจต่อ */
        }

        /* โฟลเดอร์นี้อยู่ในเมนู Start หรือไม่ */
        static bool IsStartMenu(string d) {
            // True when d starts with any of the four Start-menu folder paths, ignoring case;
            // otherwise falls back to looking for "Start Menu" or "StartMenu" anywhere in the
            // path.
            Environment.SpecialFolder[] smf = {
                Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms,
                Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu
            };
            foreach (Environment.SpecialFolder s in smf)
                try {
                    string t = Environment.GetFolderPath(s);
                    if (!string.IsNullOrEmpty(t) && d.StartsWith(t, StringComparison.OrdinalIgnoreCase)) return true;
                } catch {}
            return d.IndexOf("Start Menu", StringComparison.OrdinalIgnoreCase) >= 0
                || d.IndexOf("StartMenu", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sets the icon of each .lnk in dirs whose target is this executable, and returns how many
        /// were changed. Each shortcut failure is logged and skipped; an outer failure such as
        /// WScript.Shell not being creatable is logged and returns the count reached so far.
        /// </summary>
        public static int RefreshIcons(List<string> dirs) {
            int n = 0;
            try {
               // Returns 0 before touching anything when the executable's own folder is named
               // 3K-Classic-GMTest.
               string me = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
               /* ตัวเปิดเกมในโฟลเดอร์ทดสอบ GM ไม่แตะทางลัด */
               if (string.Equals(Path.GetFileName(Path.GetDirectoryName(me)), "3K-Classic-GMTest", StringComparison.OrdinalIgnoreCase)) return 0;
                // ProgID lookup gives a late-bound type with no interop reference; an unregistered
                // ProgID makes the next line throw into the outer catch.
                Type wsh = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(wsh);
                string exeName = Path.GetFileName(me);
                foreach (string dir in dirs) {
                    // Desktop folders and folders outside the Start menu are scanned top level
                    // only, and Start-menu folders recursively, e.g. Programs is searched through
                    // its subfolders while DesktopDirectory is not.
                    bool topOnly = dir.EndsWith("Desktop", StringComparison.OrdinalIgnoreCase) || !IsStartMenu(dir);
                    string[] lnks;
                    // A missing or unlistable folder is skipped rather than ending the scan.
                    try { if (!Directory.Exists(dir)) continue; lnks = Directory.GetFiles(dir, "*.lnk", topOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories); }
                    catch { continue; }
                    foreach (string lnk in lnks) {
                        try {
                            // Files that do not mention the exe name are skipped before any COM
                            // call.
                            if (!Mentions(lnk, exeName)) continue;
                            object sc = wsh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[]{ lnk });
                            Type scT = sc.GetType();
                            string target = scT.InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
                            // Only shortcuts whose resolved target equals this executable's full
                            // path, ignoring case, are changed; one pointing at a copy with the
                            // same file name elsewhere is left alone.
                            if (string.IsNullOrEmpty(target) || !string.Equals(Path.GetFullPath(target), me, StringComparison.OrdinalIgnoreCase)) continue;
                            // ",0" selects the first icon resource in the executable.
                            scT.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[]{ me + ",0" });
                            scT.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                            // Tells the shell this single shortcut changed so its cached icon is
                            // redrawn.
                            SHChangeNotifyPath(0x2000 /* SHCNE_UPDATEITEM */, 0x0005, lnk, null);
                            n++;
                        } catch (Exception ex) { Program.CrashLog("shortcut-icon " + Path.GetFileName(lnk), ex); }       /* ทีละตัว */
                    }
                }
                // One association-change broadcast after the scan, sent only when something
                // changed.
                if (n > 0) SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, IntPtr.Zero, IntPtr.Zero);
            } catch (Exception ex) { Program.CrashLog("shortcut-icon", ex); }
            return n;
        }

        /// <summary>
        /// Creates or overwrites the shortcut at lnk to run target from target's folder with
        /// target's first icon; every failure, including COM being unavailable, is swallowed.
        /// </summary>
        static void Shortcut(string lnk, string target) {
            try {
                Type t = Type.GetTypeFromProgID("WScript.Shell");                               /* COM ไม่ต้องอ้าง assembly เพิ่ม */
                // CreateShortcut opens an existing .lnk or prepares a new one; nothing reaches
                // disk until Save.
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, Activator.CreateInstance(t), new object[] { lnk });
                Type scT = sc.GetType();
                scT.InvokeMember("TargetPath",       BindingFlags.SetProperty, null, sc, new object[] { target });
                scT.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
                scT.InvokeMember("Description",      BindingFlags.SetProperty, null, sc, new object[] { "3K-Classic" });
                scT.InvokeMember("IconLocation",     BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });   /* ไอคอนเดียวกับ .exe */
                scT.InvokeMember("Save",             BindingFlags.InvokeMethod, null, sc, null);
            } catch { /* สร้างทางลัดไม่ได้ก็ยังใช้งานได้ */ }
        }

        /* ── ตรวจสอบ/อัปเดต ── */
        void StartUpdate() {
            SetStatus("กำลังตรวจสอบอัปเดต...", StatusText);
            // No SOLData.pak in the program folder counts as a first install, which forces
            // AutoDownload below.
            installing = !File.Exists(Path.Combine(Program.Dir, "SOLData.pak"));          /* ติดตั้งครั้งแรก: โหลดเลยไม่ต้องถาม */
            // A non-null up marks a run in progress; DoUpdate and OpenGmTest refuse to start while
            // it is set.
            up = new Updater(Program.Dir, Program.BaseUrls());
            up.AutoDownload = autoUpd || installing;
            // updaterStatus keeps the last status text so OnProgress can put it back after
            // redrawing the bar.
            up.Status   += t => UI(() => { updaterStatus = t; SetStatus(t, StatusText); });
            up.Progress += (d, t) => UI(() => OnProgress(d, t));
            // The local copy lets the callback receive this Updater even after up is cleared or
            // replaced.
            var u = up;
            // Work, success callback and failure callback are handed to Run.
            Run(() => u.Run(), () => UpdateDone(u), UpdateFailed);
        }

        /// <summary>
        /// Finishes a check or download: clears up, then goes to the self-update screen, or applies
        /// the manifest and either offers pending files or settles the bar on Ready or Error.
        /// </summary>
        void UpdateDone(Updater u) {
            up = null; speedText = "";
            // Returns before ApplyManifest; SelfUpdateScreen closes the form.
            if (u.SelfUpdatePending) { SelfUpdateScreen(); return; }      /* ตัวเปิดเกมใหม่พร้อม */
            ApplyManifest(u.Manifest);
            // A non-null Pending means newer files were found but not downloaded, as happens when
            // AutoDownload is off.
            if (u.Pending != null) {                                                                      /* เจอไฟล์ใหม่ ยังไม่ได้โหลด — ให้ผู้เล่นเลือกว่าจะอัปเดตหรือไม่ */
                pendingUp  = u;
                // Skipping is allowed only when both SOLData.pak and the game executable exist.
                filesOk    = File.Exists(Path.Combine(Program.Dir, "SOLData.pak")) && File.Exists(Path.Combine(Program.Dir, game));
                SetStatus("มีอัปเดตใหม่ " + u.Pending.Count + " ไฟล์ (" + Fmt(u.PendingBytes) + ") ยังไม่ได้โหลด", StatusText);
                SetBar(BarMode.Idle);
                UpdatePlay();
                CheckServer();
                // ShowChoice may call DoUpdate or DoSkip straight away.
                ShowChoice();
                return;
            }
            // With nothing pending, only the game executable decides between Ready and Error.
            filesOk = File.Exists(Path.Combine(Program.Dir, game));
            SetBar(filesOk ? BarMode.Ready : BarMode.Error);
            UpdatePlay();
            CheckServer();
        }

        /// <summary>
        /// updateFailed is set only when both game files exist, so the play button can still start
        /// the old files; otherwise only the retry hint is shown.
        /// </summary>
        void UpdateFailed(Exception e) {
            up = null; speedText = "";
            filesOk = File.Exists(Path.Combine(Program.Dir, "SOLData.pak")) && File.Exists(Path.Combine(Program.Dir, game));
            updateFailed = filesOk;
            SetStatus("อัปเดตไม่สำเร็จ: " + Program.Clean(e) + (filesOk ? "  (เข้าเกมด้วยไฟล์เดิมได้ หรือกด F5 เพื่อลองใหม่)" : "  (กด F5 เพื่อลองใหม่)"),
                ErrorText);
            SetBar(BarMode.Error);
            UpdatePlay();
            CheckServer();
        }

        void DoUpdate() {                                           /* ผู้เล่นกดเลือก = อัปเดต */
            // Leaves when nothing is waiting or a run is already active, so a second press cannot
            // start two downloads.
            var u = pendingUp; if (u == null || up != null) return;
            // Moving the updater into up marks it running; DownloadPending ends in UpdateDone
            // again, which settles the bar once nothing is pending.
            pendingUp = null; up = u;
            SetPlay(false);
            SetBar(BarMode.Busy);
            SetProgress(0);
            Run(u.DownloadPending, () => UpdateDone(u), UpdateFailed);
        }

        void DoSkip() {                                             /* ผู้เล่นกดเลือก = ข้าม เข้าเกมด้วยไฟล์เดิม */
            // Refuses while filesOk is false; otherwise clears the pending updater, marks the skip
            // and starts the game at once.
            if (!filesOk) { K3Dialog.Say(this, "ยังไม่มีไฟล์เกมครบ (SOLData.pak / " + game + ") ต้องอัปเดตก่อน", "3K-Classic", K3Icon.Warn); return; }
            skipped = true;
            pendingUp = null;
            SetStatus("ข้ามการอัปเดต เข้าเกมด้วยไฟล์เดิม (กด F5 เพื่อตรวจอัปเดตใหม่)", StatusText);
            SetBar(BarMode.Ready);
            UpdatePlay();
            StartGame();                                            /* เข้าเกมทันที */
        }

        /* ── ถามแบบมี checkbox ในป๊อปอัปเดียว: อัปเดต / ข้าม / โหลดแพตช์เอง ── */
        void ShowChoice() {
            var u = pendingUp; if (u == null) return;
            string choice = null;
            // A --choice= argument answers without a dialog, the last matching argument winning;
            // Substring(9) removes the nine-character prefix, and values other than update or skip
            // fall through to the dialog.
            foreach (string a in Program.Args) if (a.StartsWith("--choice=", StringComparison.OrdinalIgnoreCase)) choice = a.Substring(9).ToLowerInvariant();
            if (choice == "update") { DoUpdate(); return; }
            if (choice == "skip")   { DoSkip(); return; }
            DialogResult r;
            bool check;
            using (K3Dialog d = BuildChoice(u, autoUpd, filesOk)) {
                r = d.ShowFor(this);
                // Tag holds the checkbox set by BuildChoice; it is read before the dialog is
                // disposed.
                check = ((K3Check)d.Tag).Checked;
            }
            // A changed checkbox is saved as "1" or "0" under "auto" and its area redrawn,
            // whichever button closed the dialog.
            if (check != autoUpd) { autoUpd = check; Program.SetIni("auto", autoUpd ? "1" : "0"); Invalidate(AUTO); }
            // Cancel or Esc does nothing more, so the updater stays in pendingUp.
            if (r == DialogResult.Yes) DoUpdate();
            else if (r == DialogResult.No) DoSkip();
        }

        /// <summary>
        /// Builds the choice dialog without showing it; the caller disposes it and reads the
        /// checkbox from Tag.
        /// </summary>
        static K3Dialog BuildChoice(Updater u, bool auto, bool haveFiles) {
            K3Dialog d = new K3Dialog("มีอัปเดตใหม่ - 3K-Classic", K3Icon.Question);
            d.BodyWidth = 470;
            d.EscResult = DialogResult.Cancel;               /* Esc = ยกเลิก */
            d.AddText("มีไฟล์เกมที่ยังไม่ใช่เวอร์ชันล่าสุด " + u.Pending.Count + " ไฟล์ (" + Fmt(u.PendingBytes) + ")", Program.F(10.5f, FontStyle.Bold), Color.FromArgb(255, 210, 100));
            StringBuilder sb = new StringBuilder();
            int c = 0;
            // Lists at most six pending files; nine pending gives six lines and a line for the
            // other three, while exactly six ends the loop before the summary check.
            foreach (FileEntry f in u.Pending) { if (c == 6) { sb.Append("   ... และอีก " + (u.Pending.Count - 6) + " ไฟล์\n"); break; } sb.Append("   • " + f.path + "   " + Fmt(f.size) + "\n"); c++; }
            d.AddText(sb.ToString().TrimEnd('\n'), null, Theme.Cream);
            d.AddText("อัปเดต = โหลดไฟล์ใหม่ตอนนี้ (แนะนำ)\nข้าม เข้าเกมเลย = เข้าเกมด้วยไฟล์เดิมในเครื่อง ถ้าล็อกอินไม่ได้หรือเกมผิดปกติ ให้ปิดเกมแล้วกด F5 ที่ตัวเปิดเกม\nโหลดแพตช์เอง = เปิดหน้าเว็บโหลดไฟล์แพตช์ (.zip) ไปแตกทับในโฟลเดอร์เกมเอง", Program.F(8.25f), Theme.Dim);
            d.Tag = d.AddCheck("อัปเดตอัตโนมัติทุกครั้งที่เปิด (ไม่ต้องถามอีก)", auto);
            d.AddButton("อัปเดต", DialogResult.Yes, true);
            // The skip button is disabled when the game files are incomplete.
            d.AddButton("ข้าม เข้าเกมเลย", DialogResult.No, false).Enabled = haveFiles;
            /* ปุ่มลิงก์เว็บ — ไม่ปิดป๊อปอัป */
            d.AddButton("โหลดแพตช์เอง", DialogResult.None, false).Click += (s,e) => Open(Program.PatchPage());
            return d;
        }

        /* ── ถาม "ติดตั้งที่ไหน" ── */
        static DialogResult AskInstallBox(IWin32Window owner, long size, string target) =>
            K3Dialog.Ask(owner,
                "ยังไม่มีตัวเกมในโฟลเดอร์นี้\n\nต้องการดาวน์โหลดและติดตั้งเกม 3K-Classic (" + Fmt(size) + ")\nลงในโฟลเดอร์  " + target + "  หรือไม่?\n\n(ถ้ามีเกมอยู่แล้ว ให้กดยกเลิก แล้วย้ายไฟล์ 3K-Classic.exe ไปไว้ในโฟลเดอร์เกม)",
                "ติดตั้ง 3K-Classic", K3Icon.Question, new[]{ "ติดตั้งที่โฟลเดอร์นี้", "เลือกโฟลเดอร์เอง", "ยกเลิก" },
                new[]{ DialogResult.Yes, DialogResult.No, DialogResult.Cancel }, 0);

        /// <summary>
        /// The two buttons map in order to Yes and No.
        /// </summary>
        static DialogResult AskUninstall(IWin32Window owner, string msg) =>
            K3Dialog.Ask(owner, msg, "ถอนการติดตั้ง 3K-Classic", K3Icon.Warn, new[]{ "ถอนการติดตั้ง", "ยกเลิก" },
                new[]{ DialogResult.Yes, DialogResult.No }, 1);

        /// <summary>
        /// Yes from the first button means entering the game with local files; the second gives No.
        /// </summary>
        static DialogResult AskOldFiles(IWin32Window owner) =>
            K3Dialog.Ask(owner,
                "ตรวจสอบอัปเดตไม่สำเร็จ (เชื่อมต่อเซิร์ฟเวอร์อัปเดตไม่ได้)\n\n"
                + "จะเข้าเกมด้วยไฟล์ที่มีอยู่ในเครื่อง ซึ่งอาจไม่ใช่เวอร์ชันล่าสุด\n"
                + "ถ้าเข้าเกมแล้วล็อกอินไม่ได้หรือเกมผิดปกติ ให้ปิดเกมแล้วกด F5 ที่ตัวเปิดเกมเพื่ออัปเดตใหม่\n\n"
                + "ต้องการเข้าเกมเลยหรือไม่?", "3K-Classic", K3Icon.Warn,
                new[]{ "เข้าเกมเลย", "ยกเลิก" }, new[]{ DialogResult.Yes, DialogResult.No }, 1);

        /* ── ถามก่อนเปิดเซิฟทดสอบ ── */
        static DialogResult AskGmTest(IWin32Window owner, string folder, bool exists) =>
            K3Dialog.Ask(owner,
                "เซิฟทดสอบใช้ไฟล์เกมรุ่นทดสอบ (ใหม่กว่าเซิฟหลัก) จึงเข้าจากโฟลเดอร์เกมนี้ไม่ได้\n\n"
                + (exists ? "จะเปิดโฟลเดอร์ทดสอบ GM\n  " + folder
                          : "จะสร้างโฟลเดอร์ทดสอบ GM\n  " + folder + "\nไฟล์ .pak ใช้ร่วมกับโฟลเดอร์นี้ (ไม่กินพื้นที่เพิ่ม) ไฟล์อื่นคัดลอก และสร้างไอคอน \"3K-Classic GM TEST\" บนเดสก์ท็อป")
                + "\n\nจากนั้นเปิดตัวเปิดเกมของโฟลเดอร์ทดสอบ: โหลดไฟล์ทดสอบ แล้วเข้าเซิฟทดสอบ\nโฟลเดอร์เกมนี้จะไม่ถูกเปลี่ยนหรือลบอะไรเลย",
                "เซิฟทดสอบ (GM)", K3Icon.Question, new[]{ "เปิดเซิฟทดสอบ", "ยกเลิก" },
                new[]{ DialogResult.Yes, DialogResult.No }, 0);

        /* เปิด (หรือสร้าง) โฟลเดอร์ทดสอบ GM แล้วเปิดตัวเปิดเกมในนั้น */
        void OpenGmTest() { OpenGmTest(Program.Dir, null); }
        /// <summary>
        /// Opens or creates the test folder for gameDir, under parent when given; refuses while an
        /// update or another creation runs, or while a launcher already runs in any candidate
        /// folder.
        /// </summary>
        void OpenGmTest(string gameDir, string parent) {
            if (up != null || makingTest) { K3Dialog.Say(this, "กำลังอัปเดตอยู่ กรุณารอให้เสร็จก่อน", "เซิฟทดสอบ (GM)", K3Icon.Info); return; }
            // Without parent an existing test folder is preferred over the default path.
            string testDir = parent == null ? GmTestFolder.Existing(gameDir) ?? GmTestFolder.PathFor(gameDir)
                                        : Path.Combine(parent, "3K-Classic-GMTest");
            // The default path, the fallback path and the chosen testDir are all checked.
            string[] tries = { GmTestFolder.PathFor(gameDir), GmTestFolder.FallbackPath(), testDir };
            foreach (string dir in tries) if (GmTestFolder.LauncherRunningIn(dir)) { K3Dialog.Say(this, "ตัวเปิดเกมหรือเกมของโฟลเดอร์ทดสอบ GM เปิดอยู่แล้ว\n  " + dir, "เซิฟทดสอบ (GM)", K3Icon.Info); return; }
            // Confirmation is asked only for a call about the launcher's own folder without
            // parent; retries after picking a folder usually skip it.
            if (parent == null && gameDir == Program.Dir && AskGmTest(this, testDir, File.Exists(Path.Combine(testDir, "3K-Classic.exe"))) != DialogResult.Yes) return;
            makingTest = true;
            // Bar, status and play state are saved so restore can undo the progress display on
            // failure.
            BarMode keepMode = barMode; string keepText = statusText; Color keepColor = statusColor; bool keepPlay = playEnabled;
            Action restore = () => { makingTest = false; barMode = keepMode; statusText = keepText; statusColor = keepColor; SetPlay(keepPlay); Invalidate(); };
            SetPlay(false); barMode = BarMode.Progress; SetProgress(0.001);
            string exe = Application.ExecutablePath;
            // Reported progress is clamped to 0.001..0.999, so the bar reaches 1 only once the
            // test launcher has started.
            Run(() => GmTestFolder.Create(gameDir, exe, parent, (tx, p) => UI(() => { statusText = tx; statusColor = StatusText; SetProgress(Math.Max(0.001, Math.Min(0.999, p))); }), true),
                () => {
                    // The folder to launch is read from GmTestFolder.LastFolder, not from testDir.
                    string nf = GmTestFolder.LastFolder;
                    try {
                        Process.Start(new ProcessStartInfo(Path.Combine(nf, "3K-Classic.exe")) { WorkingDirectory = nf });
                        SetStatus("เปิดตัวเปิดเกมของโฟลเดอร์ทดสอบ GM แล้ว (" + nf + ")", OnText); SetProgress(1);
                        // This launcher closes 600 ms after starting the test one, leaving the
                        // status visible briefly.
                        Timer tm = new Timer(); tm.Interval = 600; tm.Tick += (s,e) => { tm.Stop(); Close(); }; tm.Start();
                    } catch (Exception e) { restore(); K3Dialog.Say(this, "เปิดตัวเปิดเกมของโฟลเดอร์ทดสอบไม่ได้\n" + e.Message, "เซิฟทดสอบ (GM)", K3Icon.Error); }
                },
                e => {
                    // The saved state comes back before any dialog is shown.
                    restore();
                    if (e is GmTestFolder.NotGameException) {          /* ไม่ใช่โฟลเดอร์เกม — ให้เลือกโฟลเดอร์เกมเอง */
                        if (K3Dialog.Ask(this, "สร้างโฟลเดอร์ทดสอบ GM ไม่สำเร็จ\n" + e.Message + "\n\nเลือกโฟลเดอร์เกม 3K-Classic ที่ติดตั้งไว้",
                                "เซิฟทดสอบ (GM)", K3Icon.Warn, new[]{ "เลือกโฟลเดอร์เกม", "ยกเลิก" },
                                new[]{ DialogResult.Yes, DialogResult.No }, 0) == DialogResult.Yes) {
                            string picked = PickFolder("เลือกโฟลเดอร์เกม 3K-Classic (ที่มี SOLData.pak)");
                            // Retries with the picked folder as the game folder.
                            if (picked != null) OpenGmTest(picked, null);
                        }
                    } else if (e is GmTestFolder.NoWriteException) {                 /* เขียนที่เดิมไม่ได้ — ให้เลือกที่เก็บเอง */
                        if (K3Dialog.Ask(this, e.Message + "\n\nเลือกที่เก็บโฟลเดอร์ทดสอบ GM เอง (ควรอยู่ไดรฟ์เดียวกับเกม จะไม่กินพื้นที่เพิ่ม)",
                                "เซิฟทดสอบ (GM)", K3Icon.Warn, new[]{ "เลือกที่เก็บ", "ยกเลิก" },
                                new[]{ DialogResult.Yes, DialogResult.No }, 0) == DialogResult.Yes) {
                            string picked = PickFolder("เลือกที่เก็บโฟลเดอร์ทดสอบ GM (จะสร้างโฟลเดอร์ 3K-Classic-GMTest ข้างใน)");
                            // Keeps the game folder and passes the picked place as parent, so the
                            // test folder becomes parent\3K-Classic-GMTest.
                            if (picked != null) OpenGmTest(gameDir, picked);
                        }
                    } else {
                        K3Dialog.Say(this, "สร้างโฟลเดอร์ทดสอบ GM ไม่สำเร็จ\n" + Program.Clean(e), "เซิฟทดสอบ (GM)", K3Icon.Error);
                    }
                });
        }

        /// <summary>
        /// Returns the selected path, or null when the browser is closed without OK.
        /// </summary>
        string PickFolder(string what) {
            using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
                fb.Description = what;
                fb.ShowNewFolderButton = true;
                return fb.ShowDialog(this) == DialogResult.OK ? fb.SelectedPath : null;
            }
        }

        /// <summary>
        /// Freezes the form in a finished state with play disabled and closes it 700 ms later.
        /// </summary>
        void SelfUpdateScreen() {                       /* อัปเดตตัวเปิดเกมเสร็จแล้ว — ปิดเพื่อให้ตัวใหม่เปิดแทน */
            selfUpdating = true;
            barMode = BarMode.Ready;
            serverOn = true;
            progress = 1;
            speedText = "";
            SetStatus("อัปเดตตัวเปิดเกมเรียบร้อย กำลังเปิดตัวเปิดเกมใหม่...", Color.FromArgb(255, 230, 160));
            SetPlay(false);
            Invalidate();
            Timer t = new Timer();
            t.Interval = 700;
            t.Tick += (s,e) => { t.Stop(); Close(); };
            t.Start();
        }

        void OnProgress(long done, long total) {
            // The bar tracks the done/total ratio for every report, checking and unpacking
            // included.
            SetProgress((double)done / total);
            if (up == null || !up.Downloading) {
                // Clearing the window makes the next download start measuring afresh.
                speedWin.Clear(); speedText = "";               /* ไม่ใช่จังหวะโหลด (ตรวจ/แตก) */
                return;
            }
            speedText = SpeedText(speedWin, done, total);
            statusText = updaterStatus; statusColor = StatusText;
            // Only the bar area with a 2-pixel margin is redrawn.
            Invalidate(Rectangle.Inflate(BAR, 2, 2));
        }

        // Speed and time left over the last 6 s of a download; QuavoRia's card engine shows the same text.
        internal static string SpeedText(Queue<KeyValuePair<DateTime, long>> speedWin, long done, long total) {
            // Each call adds a (time, bytes) sample and drops ones older than 6 s while keeping at
            // least two; the rate is bytes since the oldest sample over its age, zero under 0.5 s.
            // E.g. 10 MiB four seconds ago and 30 MiB now give 5.0 MB/s, and with 100 MiB total
            // the 70 MiB left shows 14 seconds.
            DateTime now = DateTime.Now;
            speedWin.Enqueue(new KeyValuePair<DateTime, long>(now, done));
            while (speedWin.Count > 2 && (now - speedWin.Peek().Key).TotalSeconds > 6) speedWin.Dequeue();
            KeyValuePair<DateTime, long> first = speedWin.Peek();
            double sec = (now - first.Key).TotalSeconds;
            double bps = sec > 0.5 ? (done - first.Value) / sec : 0;
            string s = "";
            if (bps > 0) {
                s = (bps / 1048576).ToString("0.0") + " MB/s";
                double eta = (total - done) / bps;
                // 3900 s shows 1 hour 5 minutes, 150 s shows 2 minutes; lower units are dropped.
                s += "   เหลือ " + (eta >= 3600 ? (int)(eta / 3600) + " ชม. " + (int)(eta % 3600 / 60) + " นาที"
                        : eta >= 60 ? (int)(eta / 60) + " นาที" : (int)eta + " วินาที");
            }
            return s;
        }

        /* ── ตรวจสถานะเซิร์ฟเวอร์ ── */
        void CheckServer() {
            // Server 0 is always checked, 1 only in GM or test mode, 2 only when PvpUsable allows
            // it.
            CheckOne(0);
            if (gmMode || testSrv) CheckOne(1);
            if (PvpUsable()) CheckOne(2);
        }
    }
}
