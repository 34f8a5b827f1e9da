/*
 * Starts the launcher in a fixed order: DLL search hardening, UI and font setup, an early
 * self-update guard, then relocation phase 1, whose outcome may end the process before any window.
 * The first instance then holds a named mutex; a later instance broadcasts a registered message
 * and exits. The first instance loads settings, runs the start-time self-update check, and either
 * shows the main window with a combined startup notice or releases the mutex and relaunches.
 * EngineFactory and ProfileFactory must be filled by RealEngines.Setup before MakeWindow runs, and
 * DataDir decides where the log and settings file live.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QuavoRia
{
    // 3 ก๊ก เซิร์ฟเวอร์ไทย — ตัวเปิดเกม: เลือกเซิร์ฟเวอร์ | ลงชื่อ/ตัวละคร | ประกาศ
    internal static class Program
    {
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current Windows session, so one launcher
        /// runs per logon session.
        /// </summary>
        private const string MutexName = "Local\\QuavoRia.Launcher3Kok.SingleInstance";
        private const string ShowMsgName = "QuavoRia.Launcher3Kok.Show";

        /// <summary>
        /// Both stay null until RealEngines.Setup assigns them; MakeWindow calls ProfileFactory and
        /// hands EngineFactory to the window.
        /// </summary>
        public static Func<ServerProfile, IEngineHost, IServerEngine> EngineFactory;
        public static Func<ServerProfile[]> ProfileFactory;

        public static string ExeDir = SafeExeDir();
        public static string DataDir = ExeDir;                 // launcher3k.ini อยู่ข้าง exe
        // โฟลเดอร์ที่ส่งมาทาง --from <dir>
        public static string EntryDir = "";
        /// <summary>
        /// Serialises Log, which can be called from the UI exception handler and the
        /// unhandled-exception handler on different threads.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// Falls back to "." when the assembly location lookup throws or returns no directory.
        /// </summary>
        private static string SafeExeDir()
        {
            try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "."; }
            catch { return "."; }
        }

        public static void Log(string where, Exception e)
        {
            try
            {
                lock (logLock)
                {
                    string p = Path.Combine(DataDir, "launcher3k.log");
                    // Once the log passes 512 KB (524,288 bytes) it is deleted and restarted; a
                    // failed size check or delete is ignored.
                    try { if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024) File.Delete(p); } catch { }
                    // Each entry is one line with a local timestamp, the caller's tag and the
                    // exception's full ToString text.
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + where + "] "
                        + e + "\r\n", Encoding.UTF8);
                }
            }
            catch { }   // ต้องไม่ดับตัวเรื่อง เพราะเรื่องของเราล่มไปแล้ว
        }

        /// <summary>
        /// Writes the relocation messages gathered in Relocator.Log to launcher3k.log in dir; it
        /// does nothing when there are none or dir does not exist.
        /// </summary>
        private static void NoteRelocation(string dir)
        {
            try
            {
                if (Relocator.Log.Count == 0 || string.IsNullOrEmpty(dir)
                    || !Directory.Exists(dir)) return;
                var sb = new StringBuilder();
                foreach (var l in Relocator.Log)
                    sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" [relocate] ")
                      .Append(l).Append("\r\n");
                File.AppendAllText(Path.Combine(dir, "launcher3k.log"), sb.ToString(), Encoding.UTF8);
                Relocator.Log.Clear();   // กัน log ซ้ำถ้าเรียกย้ำ
            }
            catch { }
        }

        /// <summary>
        /// Builds the startup notice: the phase-2 text, replaced by the blocked-folder text when a
        /// game folder is blocked, then prefixed with the old-launcher notice and suffixed with any
        /// staff notice, joined by a dashed separator. It returns null when there is nothing to
        /// show.
        /// </summary>
        public static string StartupText(ShellSettings cfg)
        {
            string text = null;
            try { text = Relocator.Phase2(cfg, Profiles.All()); }
            catch { }
            if (Relocator.BlockedGameDir.Length > 0)
            {
                text = Relocator.BlockedText();
                // เตือนแบบเดียวกันแค่ครั้งเดียว
                if (Relocator.BlockedEntry && K3.EntryGameDir.Length > 0
                    && K3.DllSearchMode == "system32")
                {
                    // The stored tag holds the block reason; a start with the same reason clears
                    // the text, while a new reason shows it and stores the new tag.
                    string tag = "1|" + Relocator.BlockedWhy;
                    if (cfg.Get("blocked.told", "") == tag) text = null;
                    else cfg.Set("blocked.told", tag);
                }
            }
            // The persisted flag and the in-memory flag are both cleared, so this notice shows
            // once; it goes before any text built so far.
            if (Relocator.OldUnavailableNotice || cfg.Get("swap.oldfail", "") == "1")
            {
                if (cfg.Get("swap.oldfail", "") == "1") cfg.Set("swap.oldfail", "");
                Relocator.OldUnavailableNotice = false;
                text = "ตอนนี้เปิดตัวเปิดเกมเดิมไม่ได้ จึงเปิดตัวเปิดเกมรุ่นใหม่ให้ใช้ครั้งนี้ก่อน"
                    + "\nครั้งหน้าจะถามอีกครั้ง"
                    + (string.IsNullOrEmpty(text) ? "" : "\n\n----------\n\n" + text);
            }
            if (!string.IsNullOrEmpty(SelfUpdate.Notice))
            {
                text = (string.IsNullOrEmpty(text) ? "" : text + "\n\n----------\n\n")
                    + "ประกาศจากทีมงาน\n\n" + SelfUpdate.Notice;
                // The staff notice is consumed so a second call does not add it again.
                SelfUpdate.Notice = null;
            }
            NoteRelocation(DataDir);
            return text;
        }

        public static string FatalText(Exception e)
        {
            return "เปิดตัวเปิดเกมไม่ได้\n" + e.Message;
        }

        /// <summary>
        /// If building the window fails with a font error while font safe mode is off, safe mode is
        /// entered and the window is built once more; any other error, or a failure in safe mode,
        /// goes to Main's catch.
        /// </summary>
        public static ShellForm MakeWindow(ShellSettings cfg, int showMsg)
        {
            try { return new ShellForm(ProfileFactory(), EngineFactory, cfg, showMsg); }
            catch (Exception e)
            {
                if (ShellFonts.SafeMode || !ShellFonts.IsFontError(e)) throw;
                ShellFonts.EnterSafeMode(e);
                return new ShellForm(ProfileFactory(), EngineFactory, cfg, showMsg);
            }
        }

        /// <summary>
        /// Sets EntryDir from the "--from" argument, or from the blocked game folder when the
        /// launcher runs as that folder's entry point. The path must be under 260 characters and
        /// exist; any error leaves EntryDir as "".
        /// </summary>
        private static void AfterPhase1(string[] args, Relocator.Outcome outcome)
        {
            try
            {
                string from = "";
                // Requiring i+1 < args.Length ensures a value follows the flag; with several
                // "--from" pairs the last one wins, as in {"--from","A","--from","B"} giving "B".
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "--from") from = args[i + 1];
                if (outcome == Relocator.Outcome.Blocked && Relocator.IsEntryPoint(K3.SelfExe, Relocator.BlockedGameDir))
                {
                    Relocator.BlockedEntry = true;
                    K3.EntryGameDir = K3.RealPath(Relocator.BlockedGameDir);
                    from = Relocator.BlockedGameDir;
                    Relocator.Log.Add("entry point works from the game folder; DLL search = " + K3.DllSearchMode);
                }
                if (from.Length > 0 && from.Length < 260 && Directory.Exists(from))
                    EntryDir = EngineCore.NormDir(from);
            }
            catch { }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // DLL search hardening runs as the first step of the process.
            K3.HardenDllSearch();
            K3.LauncherBuild = SelfUpdate.OwnBuild;
            K3.LauncherVersion = SelfUpdate.OwnVersion;
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ShellFonts.Startup();
            // When the early guard asks for it, the process relaunches and exits with 0 before
            // relocation runs.
            if (SelfUpdate.EarlyGuard()) { SelfUpdate.Relaunch(args); return 0; }
            // Relocated ends the process after its log is written to the home folder, OldLauncher
            // ends it after KeepPath, and NotNeeded first ensures the shortcut; other outcomes
            // continue to the window.
            Relocator.Outcome outcome = Relocator.Phase1(Profiles.All());
            SelfUpdate.PastPhase1();
            AfterPhase1(args, outcome);
            if (outcome == Relocator.Outcome.NotNeeded) Relocator.EnsureShortcut();
            if (outcome == Relocator.Outcome.Relocated)
            {
                NoteRelocation(Relocator.HomeDir());
                return 0;
            }
            if (outcome == Relocator.Outcome.OldLauncher) { SelfUpdate.KeepPath(); return 0; }
            RealEngines.Setup();
            bool updated = false;
            bool created;
            // The mutex is requested as initially owned; created is false when another launcher in
            // this session already holds it.
            using (var mutex = new Mutex(true, MutexName, out created))
            {
                int showMsg = 0;
                try { showMsg = RegisterWindowMessage(ShowMsgName); } catch { }
                if (!created)
                {
                    // 0xFFFF is HWND_BROADCAST, so every top-level window gets the registered
                    // message; the running instance receives the same id through its ShellForm,
                    // and this process exits with 0.
                    try { if (showMsg != 0) PostMessage((IntPtr)0xFFFF, showMsg, IntPtr.Zero, IntPtr.Zero); } catch { }
                    return 0;
                }
                // Both handlers only log; they are installed only in the instance that owns the
                // mutex.
                Application.ThreadException += (o, e) => Log("ui", e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (o, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    if (ex != null) Log("fatal", ex);
                };

                try
                {
                    var cfg = new ShellSettings(Path.Combine(DataDir, "launcher3k.ini"));
                    var r = SelfUpdate.AtStart(cfg);
                    // On Restart no window is shown; the mutex is released below and Relaunch runs
                    // after the using block.
                    if (r == SelfUpdate.Result.Restart) updated = true;
                    // A notice taken on the restart is never shown here: its id is let go for a later start.
                    if (updated && !string.IsNullOrEmpty(SelfUpdate.Notice)) cfg.Set("su.notice", "");
                    if (!updated)
                    {
                        // The layout is loaded before StartupText and the window, which are built
                        // from it.
                        Lay.Load(Art.ReadText("layout.json"));
                        ShellForm.StartupNotice = StartupText(cfg);
                        using (var f = MakeWindow(cfg, showMsg))
                            Application.Run(f);
                    }
                }
                catch (Exception e)
                {
                    // Any startup failure is logged, shown in a message box and ends the process
                    // with exit code 1, and the using block still disposes the mutex.
                    Log("start", e);
                    MessageBox.Show(FatalText(e), "3 ก๊ก เซิร์ฟเวอร์ไทย", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
                // Keeps the mutex object reachable until after Application.Run returns.
                GC.KeepAlive(mutex);
                if (updated) try { mutex.ReleaseMutex(); } catch { }
            }
            if (updated) SelfUpdate.Relaunch(args);   // mutex พ้น → ตัวใหม่ยึดได้
            return 0;
        }

        /// <summary>
        /// Win32 imports; SetProcessDPIAware is called inside a try, so a failure there does not
        /// stop startup.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string s);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    }
}
