/*
 * Hosts two or three game-server engines in one borderless layered window: it builds an engine per
 * profile, settles each server's game folder, picks one of several page layouts and draws it by
 * copying composed pixel buffers into a DIB handed to UpdateLayeredWindow. Engines report through
 * Changed into OnEngineChanged, which stores folders and online_add values, rebuilds the
 * foreign-folder table and marks the view dirty; Post brings work onto the UI thread and queues it
 * until the handle exists. Drawing is on demand: Touch starts the frame timer, FrameTick advances
 * fades and toasts, and Render composes only when dirty. Mouse points become string ids through
 * HitAt and DoClick dispatches them, while Dialog keeps modal prompts from nesting. OnShown must
 * run StartEngines before polling and the first present.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuavoRia
{
    internal class ShellForm : Form, IEngineHost
    {
        /// <summary>
        /// Frame timer period in milliseconds, so about 30 frames a second while something changes
        /// or animates.
        /// </summary>
        private const int FRAME_MS = 33;
        private const int FADE_MS = 260;
        /// <summary>
        /// Minimum gap between two polls of the same non-selected server; the poll timer itself
        /// ticks every 5 s.
        /// </summary>
        private const int POLL_MS = 60000;
        /// <summary>
        /// How long a toast stays; its alpha fades out during the last 400 ms of this span (see
        /// FrameTick).
        /// </summary>
        private const int TOAST_MS = 3200;
        /// <summary>
        /// Setting key for up to 8 '|'-joined folders the user chose to use "this time only";
        /// launching from one of them no longer asks which folder to remember.
        /// </summary>
        private const string KEEP_KEY = "entry.keep";

        /// <summary>
        /// Static switches read by the constructor and the handlers. For the layout, a three-card
        /// page wins when ThreeCardHome is set and three servers exist, then the wide card row
        /// (CardRow3Home without TabsHome), then the tab bar; OwnsPrompts reports the first two
        /// together.
        /// </summary>
        public static bool ConfirmUninstall = true;
        public static bool AskUpdateChoice = true;
        public static bool ThreeCardHome = false;
        public static bool TabsHome = false;           
        public static bool CardRow3Home = true;
        /// <summary>
        /// Computed once at type initialisation; "?" when the assembly version cannot be read.
        /// </summary>
        public static readonly string VERSION = OwnVersion();

        // Seam for tests: when set, it replaces the engine's own URL opening.
        public static System.Action<IServerEngine, string> UrlOpener = null;

        private static string OwnVersion()
        {
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
            catch { return "?"; }
        }

        /// <summary>
        /// Read and cleared by OnShown, so it appears at most once per process.
        /// </summary>
        public static string StartupNotice = null;   // shown once when the shell first appears

        /// <summary>
        /// Parallel arrays indexed by server slot; slot 2 is the legacy server. The constructor may
        /// replace both with two-element copies when the third server fails.
        /// </summary>
        private readonly ServerProfile[] prof;
        private readonly IServerEngine[] eng;
        /// <summary>
        /// Count of live servers, 2 or 3; every per-server loop runs to N, not to the profile
        /// count.
        /// </summary>
        private int N;
        private LegacyPage legacyPage;
        /// <summary>
        /// Each layout owns a pair of 4-byte-per-pixel buffers: cur* holds the last composed frame
        /// and mix* receives the crossfade blend.
        /// </summary>
        private byte[] curL, mixL;
        private ThreeCardPage cards;                   // 3-card UX, classic = left card
        private byte[] curC, mixC;
        private TabsPage tabs;                         // TwinCard + 3K Legacy tab bar
        private byte[] curT, mixT;
        /// <summary>
        /// Zero until the first successful present; Present compares against it to detect a size
        /// change and recenter.
        /// </summary>
        private int presW, presH;                      // pixel size of the current layered window
        /// <summary>
        /// Set while Present runs, so the resize events its own bounds updates raise do not trigger
        /// another Render.
        /// </summary>
        private bool inPresent;
        private readonly ShellSettings cfg;
        private Painter painter;
        private readonly ViewState view = new ViewState();
        private readonly System.Windows.Forms.Timer frameTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer pollTimer = new System.Windows.Forms.Timer();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolTip tip = new ToolTip();

        /// <summary>
        /// Actions posted before the window handle exists; drained by OnHandleCreated under the
        /// same lock.
        /// </summary>
        private readonly List<Action> early = new List<Action>();

        // Throttle for the OTHER servers' polls (see PollOther). Environment.TickCount is
        // monotonic, unlike DateTime.UtcNow, which jumps when the clock is adjusted.
        private readonly int[] lastPoll = new int[3];
        /// <summary>
        /// False until a slot's first poll, so that first poll is never throttled whatever
        /// Environment.TickCount holds.
        /// </summary>
        private readonly bool[] polled = new bool[3];
        /// <summary>
        /// Last game folder seen per slot; SyncFolders compares the engine's folder against it to
        /// decide what to store.
        /// </summary>
        private readonly string[] knownDir = new string[3];
        /// <summary>
        /// A folder used for this session only (the launcher's start folder); non-null only while
        /// it differs from the saved one.
        /// </summary>
        private readonly string[] tempDir = new string[3];
        /// <summary>
        /// Slot whose session-only folder still needs the "remember this folder?" question, or -1.
        /// </summary>
        private int askRemember = -1;
        // Directories of the OTHER servers, for ShellLogic.Foreign and the install dialog.
        // Atomic: replaced wholesale, so a dialog / About that runs inside a shell handler may
        // still be reading the previous array while SyncFolders publishes the next one.
        private volatile string[][] foreign = new string[][] { new string[0], new string[0], new string[0] };
        private IServerEngine askAfter = null;   // armed by the Start click, consumed by Changed
        /// <summary>
        /// Window message id that brings this window forward in WndProc; 0 disables it.
        /// </summary>
        private int showMsg;

        /// <summary>
        /// cur and mix are the basic layout's buffers at Lay size; from is a snapshot of the
        /// previous frame for a crossfade; curS and mixS hold the shrunk frame of the wide card
        /// row.
        /// </summary>
        private byte[] cur, from, mix, curS, mixS;
        /// <summary>
        /// closingForGame skips the download-in-progress prompt; inDialog blocks mouse and key
        /// handling while a modal prompt is open.
        /// </summary>
        private bool dirty = true, closed, closingForGame, inDialog;
        private bool started, presented;
        /// <summary>
        /// fade runs from 0 to 1 over FADE_MS starting at fadeStart; toastUntil is the tick at
        /// which the toast reaches zero.
        /// </summary>
        private int fadeStart = 0, toastUntil = 0;
        private float fade = 1f;
        /// <summary>
        /// GDI objects kept across presents and rebuilt only when the frame size changes; released
        /// in Dispose.
        /// </summary>
        private IntPtr memDc = IntPtr.Zero, dib = IntPtr.Zero, dibBits = IntPtr.Zero, oldBmp = IntPtr.Zero;
        private string tipFor;

        public string LastAfterStart = "";                  // the last after-start decision (GameStarted)

        /// <summary>
        /// Throws unless given two or three profiles. Engine failures for slots 0 and 1 propagate
        /// out of the constructor; only the third server's engine and page failures are logged and
        /// dropped.
        /// </summary>
        public ShellForm(ServerProfile[] profiles, Func<ServerProfile, IEngineHost, IServerEngine> factory,
            ShellSettings settings, int showMessage)
        {
            if (profiles == null || profiles.Length < 2 || profiles.Length > 3)
                throw new ArgumentException("two or three server profiles are needed (classic, yaksa[, legacy])");
            cfg = settings;
            showMsg = showMessage;

            prof = new ServerProfile[profiles.Length];
            eng = new IServerEngine[profiles.Length];
            N = profiles.Length;
            Text = "3 ก๊ก เซิร์ฟเวอร์ไทย";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.None;   // the painter draws the title bar
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = true;
            KeyPreview = true;

            // A null or failing font keeps the form's default font; the failure is only noted.
            try { var f = ShellUi.F(9f, FontStyle.Regular); if (f != null) Font = f; } catch (Exception ex) { ShellFonts.Note("window font", ex); }

            painter = new Painter();            // need Lay.W for centering; size it first
            ClientSize = new Size(Lay.W, Lay.H);
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Centered on the primary working area: with a 1920-pixel-wide area at left 0 and a
            // Lay.W of 900, the window's left edge is (1920 - 900) / 2 = 510.
            Location = new Point(wa.Left + (wa.Width - Lay.W) / 2, wa.Top + (wa.Height - Lay.H) / 2);

            // Four bytes per pixel for the full-size layout; mix must match cur's length for the
            // blend.
            cur = new byte[Lay.W * Lay.H * 4];
            mix = new byte[cur.Length];

            // Create the engines and start their folders' own resolution. GameDir is assigned
            // only when a folder is known, so that an empty setting still falls back to the
            // engine's own remembered name (the profile's, or a preexisting unified folder).
            var usedDirs = new List<string>();
            // Number of servers that survived setup; lowered to 2 if the third engine or its page
            // fails.
            int created = profiles.Length;
            for (int i = 0; i < profiles.Length; i++)
            {
                prof[i] = profiles[i];
                // Only slot 2 is guarded; on failure its Changed handler is removed before
                // disposal.
                if (i < 2) SetupServer(i, factory, usedDirs);
                else try { SetupServer(i, factory, usedDirs); }
                    catch (Exception ex) {
                        Program.Log("legacy-engine", ex);
                        created = 2;
                        // Detach before dispose, so a callback still in flight for this
                        // engine cannot reach OnEngineChanged.
                        try { if (eng[i] != null) eng[i].Changed -= OnEngineChanged; } catch {}
                        try { (eng[i] as IDisposable)?.Dispose(); } catch {}
                    }
            }
            // The legacy page is needed for the third server; if it cannot be built, that engine
            // is released too.
            if (created > 2)
            {
                try { legacyPage = new LegacyPage();
                    curL = new byte[LegacyPage.W * LegacyPage.H * 4]; mixL = new byte[curL.Length]; }
                catch (Exception ex) {
                    Program.Log("legacy-page", ex);
                    legacyPage = null;
                    created = 2;
                    // only the page failed; the third server is dropped for this session
                    try { eng[2].Changed -= OnEngineChanged; } catch {}
                    try { (eng[2] as IDisposable)?.Dispose(); } catch {}
                }
            }
            // Arrays are trimmed so eng and prof never hold a dead third slot: with three profiles
            // and a failing legacy engine, created is 2 and both arrays become two-element copies.
            if (created < N) {
                N = created;
                var p2 = new ServerProfile[created]; var e2 = new IServerEngine[created];
                Array.Copy(prof, p2, created); Array.Copy(eng, e2, created);
                prof = p2; eng = e2;
            }
            // A new array is given to the view, so later changes to view.Eng (LegacyOff) do not
            // touch eng.
            view.Eng = (N > 2 ? new IServerEngine[] { eng[0], eng[1], eng[2] }
                              : new IServerEngine[] { eng[0], eng[1] });
            // The three-card page is optional; a failure just leaves cards null and another layout
            // is tried.
            if (N > 2 && ThreeCardHome)
            {
                try {
                    cards = new ThreeCardPage();
                    curC = new byte[ThreeCardPage.W * ThreeCardPage.H * 4]; mixC = new byte[curC.Length];
                } catch (Exception ex) { Program.Log("cards-page", ex); cards = null; }
            }
            // The wide card row needs three servers, no three-card page, no tab bar, the switch
            // set, and a working legacy page.
            CardRow3.On = N > 2 && cards == null && !TabsHome && CardRow3Home && legacyPage != null;
            if (CardRow3.On)
            {
                // The wide layout changes the window size.
                CardRow3.EnableWide();
                Painter.Defer = Small.On;
                painter.Dispose();
                painter = new Painter();               // restart the back + art cache at the new size
                // The window takes the Small.Size of the new layout and is re-centered; the
                // horizontal offset is clamped at the working area's left edge, the vertical one
                // is not.
                var shrunk = Small.Size(Lay.W, Lay.H);
                ClientSize = shrunk;
                var wa0 = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(wa0.Left + Math.Max(0, (wa0.Width - shrunk.Width) / 2),
                                     wa0.Top + (wa0.Height - shrunk.Height) / 2);
                // Lay.W and Lay.H are read again after EnableWide, so the full-size buffers are
                // reallocated at the new size.
                cur = new byte[Lay.W * Lay.H * 4]; mix = new byte[cur.Length];
                // The cached shrunk buffers exist only when Small.On; Render checks curS for null
                // before using them.
                if (Small.On) { curS = new byte[shrunk.Width * shrunk.Height * 4]; mixS = new byte[curS.Length]; }
            }
            // The tab bar is built only when neither the card page nor the wide row took over; on
            // failure the legacy tab comes back.
            if (N > 2 && cards == null && TabsHome && legacyPage != null)
            {
                try {
                    tabs = new TabsPage();
                    curT = new byte[TabsPage.W * TabsPage.H * 4]; mixT = new byte[curT.Length];
                    LegacyTab.Hidden = true;       // its job moved to the tab bar
                } catch (Exception ex) { Program.Log("tabs-page", ex); tabs = null;
                    LegacyTab.Hidden = false; }
            }
            // Built before any selection so that ForeignDirs already answers during the first
            // dialogs.
            RefreshForeign();
            view.Sel = 0;
            // The remembered server id is matched case-insensitively; an unknown id, or a legacy
            // id after the third server was dropped, leaves slot 0 selected.
            string wanted = cfg.Get("selected", prof[0].Id);
            for (int i = 0; i < N; i++)
                if (string.Equals(wanted, prof[i].Id, StringComparison.OrdinalIgnoreCase)) view.Sel = i;

            menu.Renderer = new ShellMenuRenderer();
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;
            menu.Font = ShellUi.F(9f, FontStyle.Regular);
            // A redraw after the menu closes clears any hover left on the Manage button.
            menu.Closed += (a, e) => Touch();
            tip.InitialDelay = 500; tip.ReshowDelay = 200; tip.AutoPopDelay = 6000;

            frameTimer.Interval = FRAME_MS;
            frameTimer.Tick += (a, e) => FrameTick();
            // Ticks every 5 s, but PollOther throttles each server to POLL_MS, so a non-selected
            // server is polled roughly every 60 to 65 s.
            pollTimer.Interval = 5000;
            pollTimer.Tick += (a, e) => PollOther();
        }

        /// <summary>
        /// Creates slot i's engine and settles its start folder: saved setting (legacy falls back
        /// to LegacyFind.Known), then ShellLogic.StartFolder, then the launcher's own start folder,
        /// then the nesting check. Finally it hooks Changed and seeds the remembered OnlineAdd.
        /// Throws when the factory returns null.
        /// </summary>
        private void SetupServer(int i, Func<ServerProfile, IEngineHost, IServerEngine> factory,
                                 List<string> usedDirs)
        {
            eng[i] = factory(prof[i], this);
            if (eng[i] == null) throw new InvalidOperationException("no engine for " + prof[i].Id);
            string saved = cfg.Get("dir." + prof[i].Id, "");
            if (prof[i].Id == "legacy" && saved.Length == 0) saved = LegacyFind.Known(prof[i]);
            string start = ShellLogic.StartFolder(prof[i], saved);
            // The folder this launcher was started from wins for that server, because
            // that is what the user asked to run.
            try {
                // The start folder overrides only when ShellLogic.KindOf classes it as this
                // server's folder and it differs from the computed start.
                string entry = Program.EntryDir;
                if (entry.Length > 0 && ShellLogic.KindOf(prof[i], entry) == prof[i].Id
                    && !ShellLogic.SamePath(entry, start)) {
                    // Made session-only only when a different folder is already saved; with
                    // nothing saved, the start folder simply becomes the folder and SyncFolders
                    // stores it later.
                    if (saved.Length > 0 && !ShellLogic.SamePath(saved, entry))
                    {
                        tempDir[i] = entry;       // used for this session only
                        bool seen = false;        // unless the user chose to remember it
                        // A folder already in the keep list is used quietly, without asking again.
                        foreach (string d in cfg.Get(KEEP_KEY, "").Split('|'))
                        { if (ShellLogic.SamePath(d, entry)) seen = true; }
                        if (!seen)                  // ask once which folder to remember
                            askRemember = i;
                    }
                    start = entry;
                }
            } catch { }
            // Do not let one server's engine work inside another server's folder.
            if (start.Length > 0)
                foreach (string d in usedDirs)
                    if (ShellLogic.Nested(start, d)) {
                        // usedDirs grows in slot order, so an earlier slot always keeps its folder
                        // and a later slot whose folder nests with one of them starts with none.
                        Program.Log("start", new Exception("game folders nest: the folder of "
                            + prof[i].Id + " is ignored"));
                        start = "";
                        break;
                    }
            if (start.Length > 0) usedDirs.Add(start);
            if (start.Length > 0) eng[i].GameDir = start;
            // Read back from the engine rather than taken from start, because an empty start
            // leaves the engine's own folder in place; this is SyncFolders' baseline.
            try { knownDir[i] = eng[i].GameDir ?? ""; } catch { knownDir[i] = ""; }
            eng[i].Changed += OnEngineChanged;
            // Seeded before Activate, so each server starts at its remembered OnlineAdd.
            int oa;
            // NumberStyles.None accepts digits only, so a sign, spaces or an empty setting leave
            // the seed unset; a parsed value is clamped before use.
            if (int.TryParse(cfg.Get("online_add." + prof[i].Id, ""),
                             NumberStyles.None, CultureInfo.InvariantCulture, out oa))
                ShellLogic.OnlineAddSeed[prof[i].Id] = OnlineAddRule.Clamp(oa);
        }
        /// <summary>
        /// The extended style 0x00080000 is WS_EX_LAYERED, which UpdateLayeredWindow requires;
        /// 0x000A0000 adds WS_SYSMENU and WS_MINIMIZEBOX to the borderless window.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x00080000; cp.Style |= 0x000A0000; return cp; }
        }

        /// <summary>
        /// The engine of the selected slot; every button action without a slot argument acts on it.
        /// </summary>
        private IServerEngine Cur { get { return eng[view.Sel]; } }

        // The legacy page, unless the card row already shows all three servers.
        private bool OnLegacy { get { return view.Sel == 2 && N > 2 && legacyPage != null
            && !CardRow3.On; } }

        /// <summary>
        /// Case-insensitive id lookup; an unknown id yields slot 0 rather than -1.
        /// </summary>
        private int IndexOf(string id)
        {
            for (int i = 0; i < N; i++)
                if (string.Equals(prof[i].Id, id, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        IWin32Window IEngineHost.Owner { get { return this; } }

        /// <summary>
        /// Runs an action later on the UI thread. Null actions and actions after close are dropped;
        /// before the handle exists the action waits in early, and disposal races during
        /// BeginInvoke are swallowed.
        /// </summary>
        public void Post(Action a)
        {
            if (a == null || closed) return;
            try
            {
                if (IsDisposed) return;
                if (!IsHandleCreated) { lock (early) early.Add(a); return; }
                BeginInvoke(a);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Builds one row per target slot holding every other slot's live GameDir and saved folder.
        /// Duplicates are removed by exact string match, so one folder stored in both places
        /// appears once. Three rows are always built; with N == 2 row 2 is unused.
        /// </summary>
        private void RefreshForeign()
        {
            var next = new string[3][];
            for (int to = 0; to < 3; to++)
            {
                var list = new List<string>();
                for (int i = 0; i < N; i++)
                {
                    if (i == to) continue;
                    try { string d = eng[i] != null ? (eng[i].GameDir ?? "") : ""; if (d.Length > 0 && !list.Contains(d)) list.Add(d); }
                    catch { }
                    string saved = cfg.Get("dir." + prof[i].Id, "");
                    if (saved.Length > 0 && !list.Contains(saved)) list.Add(saved);
                }
                next[to] = list.ToArray();
            }
            foreign = next;       // published only after every row is finished
        }

        /// <summary>
        /// Engines are matched by reference; an engine that is not slot 1 or 2 gets row 0.
        /// </summary>
        public IList<string> ForeignDirs(IServerEngine e)
        {
            var f = foreign;      // one snapshot for the whole call
            for (int p = 1; p < N; p++) if (object.ReferenceEquals(e, eng[p])) return f[p];
            return f[0];          // N == 2 never reaches the legacy row
        }

        // A record is "installId|folder".
        private static bool OwnRecord(string v, out string id, out string dir)
        {
            // Example: a 32-character id, then '|', then "C:\Games\X" gives bar 32, that id and
            // that folder, and returns true; "abc|C:\X" returns false with both outputs empty. A
            // valid id with an empty folder fills id but still returns false.
            id = ""; dir = "";
            int bar = v == null ? -1 : v.IndexOf('|');
            // A Guid carries 32 hex digits. Anything else is not an identity and
            // must not gate the prompts.
            if (bar != 32) return false;
            id = v.Substring(0, bar);
            // An empty folder is not an identity either.
            dir = v.Substring(bar + 1);
            return dir.Length > 0;
        }

        /// <summary>
        /// True only when the folder and id are non-empty, the stored record parses, its id matches
        /// case-insensitively and its folder is the same path; any exception counts as not owned.
        /// </summary>
        public bool IsOwnInstall(IServerEngine e, string dir, string installId)
        {
            try
            {
                string id, owned;
                return !string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(installId)
                    && OwnRecord(cfg.Get("own." + e.Profile.Id, ""), out id, out owned)
                    && string.Equals(id, installId, StringComparison.OrdinalIgnoreCase)
                    && ShellLogic.SamePath(owned, dir);
            }
            catch { return false; }
        }
        /// <summary>
        /// A 32-character id overwrites the record (a null folder is stored as empty, which
        /// OwnRecord later rejects). Any other id clears the record only when it is unparseable or
        /// names the same folder, so a record for folder A survives a visit to folder B.
        /// </summary>
        public void SetOwnInstall(IServerEngine e, string dir, string installId)
        {
            string key = "own." + e.Profile.Id;
            if (!string.IsNullOrEmpty(installId) && installId.Length == 32)
                cfg.Set(key, installId + "|" + (dir ?? ""));
            else
            {
                // Never clear a record for a folder other than the one just visited.
                string id, owned;
                if (!OwnRecord(cfg.Get(key, ""), out id, out owned)
                    || ShellLogic.SamePath(owned, dir ?? ""))
                    cfg.Set(key, "");
            }
        }

        /// <summary>
        /// True only while both the uninstall confirmation and the update choice prompts are
        /// enabled.
        /// </summary>
        public bool OwnsPrompts { get { return ConfirmUninstall && AskUpdateChoice; } }

        /// <summary>
        /// Called when an engine launches the game. Whether any engine is still busy goes into
        /// ShellLogic.AfterStart together with the after_start setting; "minimize" minimizes a
        /// visible window, any other answer closes the launcher.
        /// </summary>
        public void GameStarted(IServerEngine e)
        {
            if (closed) return;
            askAfter = null;            // an exe-driven start must not inherit a stale arm
            bool any = false;
            for (int r = 0; r < N; r++)
                try { if (eng[r] != null && eng[r].Busy) any = true; } catch { }
            string after = ShellLogic.AfterStart(cfg.Get("after_start", "close"), any);
            LastAfterStart = after;         // reported only; never used to decide
            // closingForGame is set before Close so OnFormClosing does not ask about downloads.
            if (after == "minimize") { if (Visible) WindowState = FormWindowState.Minimized; }
            else { closingForGame = true; Close(); }
        }

        /// <summary>
        /// The queue is copied and cleared under the lock, then posted outside it, so a Post racing
        /// with handle creation either lands in the copy or goes straight to BeginInvoke.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Action[] q = null;
            lock (early) { q = early.ToArray(); early.Clear(); }
            foreach (Action a in q) try { BeginInvoke(a); } catch { }
        }

        // Every engine's online_add is stored under its own key, but only for a server
        // whose value changed this session.
        private void SaveOnlineAdd()
        {
            // Loops over eng.Length, equal to N after trimming. A negative value means "unknown"
            // and is skipped. ShellLogic.OnlineAddSeed doubles as the last saved value: seed 5 and
            // engine 5 writes nothing, engine 7 sets both the seed and the setting to 7.
            for (int i = 0; i < eng.Length; i++)
            {
                int now;
                try { now = eng[i].OnlineAdd; } catch { continue; }
                if (now < 0) continue;
                now = OnlineAddRule.Clamp(now);
                int was; bool known = ShellLogic.OnlineAddSeed.TryGetValue(prof[i].Id, out was);
                if (!known || was != now)
                {
                    ShellLogic.OnlineAddSeed[prof[i].Id] = now;
                    try { cfg.Set("online_add." + prof[i].Id, now.ToString(CultureInfo.InvariantCulture)); } catch { }
                }
            }
        }

        /// <summary>
        /// Order matters: folders first so the foreign table is fresh, then online_add, then a
        /// redraw, then the armed update question.
        /// </summary>
        private void OnEngineChanged()
        {
            if (closed) return;
            SyncFolders();          // first, so ShellLogic.Foreign sees a fresh view
            SaveOnlineAdd();        // remembered the moment it happens
            Touch();
            // A launch armed by Start is answered the moment the engine falls idle.
            IServerEngine a = askAfter;
            // askAfter is armed by StartPressed. While the engine stays busy (a pre-scan or
            // download after Play), the arm waits for a later Changed; once idle it is spent, and
            // a pending update on the still-selected engine brings the prompt.
            if (a != null && AskUpdateChoice && !inDialog)
            {
                bool busy = true, pend = false;
                // If reading the state throws, busy stays true and the arm waits for the next
                // change.
                try { busy = a.Busy; pend = a.HasPendingUpdate; } catch { }
                if (busy) return;                       // a hash pre-scan / download started
                askAfter = null;
                // The conditions are checked again inside the posted delegate, because selection,
                // dialogs or the update state may change before it runs.
                if (pend && object.ReferenceEquals(a, Cur))
                    Post(delegate { if (!closed && !inDialog && object.ReferenceEquals(a, Cur)
                        && a.HasPendingUpdate && !a.Busy) AskUpdate(a); });
            }
        }

        // Stores each engine's game folder in the settings when it changes. A folder used
        // for this session only is not stored while it is still the current one.
        private void SyncFolders()
        {
            // While an engine stays on its session-only folder, knownDir follows it but nothing is
            // saved. Otherwise the folder is stored when it differs case-insensitively from
            // knownDir, or when it is non-empty and the saved setting differs; an empty folder is
            // stored only on a change.
            for (int i = 0; i < N; i++)
            {
                string now;
                try { now = eng[i].GameDir ?? ""; } catch { continue; }
                if (tempDir[i] != null) {
                    if (ShellLogic.SamePath(now, tempDir[i])) { knownDir[i] = now; continue; }
                    tempDir[i] = null;   // the folder changed: it is stored as usual
                }
                if (!string.Equals(now, knownDir[i], StringComparison.OrdinalIgnoreCase)
                    || (now.Length > 0 && cfg.Get("dir." + prof[i].Id, "") != now))
                { knownDir[i] = now; cfg.Set("dir." + prof[i].Id, now); }
            }
            RefreshForeign();
        }

        /// <summary>
        /// Engines start before the first frame; ConfirmStarted runs only if that first present
        /// succeeded. The notice and folder question are posted, so they appear after the window is
        /// shown.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartEngines();
            Render();
            if (presented) SelfUpdate.ConfirmStarted(cfg);
            string notice = ShellForm.StartupNotice;
            ShellForm.StartupNotice = null;
            if (!string.IsNullOrEmpty(notice))
                Post(delegate { if (!closed) Dialog(delegate { ShellUi.Say(this, "3 ก๊ก เซิร์ฟเวอร์ไทย", notice); }); });
            if (askRemember >= 0)
                Post(delegate { if (!closed) Dialog(AskRemember); });
        }

        /// <summary>
        /// The slot is read and reset first, so the question is asked at most once; it returns
        /// quietly if the session-only folder was dropped meanwhile.
        /// </summary>
        private void AskRemember()
        {
            int slot = askRemember; askRemember = -1;
            if (slot < 0 || tempDir[slot] == null) return;
            string entry = tempDir[slot];
            string old = cfg.Get("dir." + prof[slot].Id, "");
            bool oldExists = false; try { oldExists = Directory.Exists(old); } catch { }
            int r = ShellUi.Ask(this, "3 ก๊ก เซิร์ฟเวอร์ไทย",
                "เปิดตัวเปิดเกมมาจากโฟลเดอร์เกม " + prof[slot].Title + "\n  " + entry
                + "\nซึ่งไม่ใช่โฟลเดอร์ที่ตัวเปิดเกมจำไว้\n  " + old + (oldExists ? "" : "   (ตอนนี้ไม่พบโฟลเดอร์นี้)")
                + "\n\nครั้งนี้ตัวเปิดเกมใช้โฟลเดอร์ที่เปิดมา (ตรวจ อัปเดต และเข้าเกมจากโฟลเดอร์นี้)"
                + "\nต้องการให้จำโฟลเดอร์นี้แทนโฟลเดอร์เดิมหรือไม่?"
                + "\n\n(ถ้าเล่นจากหลายโฟลเดอร์ เลือก \"ใช้เฉพาะครั้งนี้\" ได้ ตัวเปิดเกมจะใช้โฟลเดอร์ที่เปิดมาทุกครั้ง และไม่ถามเรื่องโฟลเดอร์นี้อีก)",
                new[] { "จำโฟลเดอร์นี้", "ใช้เฉพาะครั้งนี้" }, 0, 1);
            // Choosing the first button clears the session-only mark, so SyncFolders stores the
            // start folder as the server's folder.
            if (r == 0) { tempDir[slot] = null; SyncFolders(); return; }   // adopted: no longer needed
            var keep = new List<string>();
            foreach (string d in cfg.Get(KEEP_KEY, "").Split('|'))
                if (d.Length > 0 && !ShellLogic.SamePath(d, entry)) keep.Add(d);
            // The entry moves to the end with duplicates removed and only the last 8 kept: with 8
            // stored plus the new one, the oldest is dropped.
            keep.Add(entry); while (keep.Count > 8) keep.RemoveAt(0);
            cfg.Set(KEEP_KEY, string.Join("|", keep.ToArray()));     // this time only
        }


        /// <summary>
        /// Runs once. Every non-selected engine is deactivated before the selected one is
        /// activated, each through Safe so one failure does not stop the rest; the first poll runs
        /// before the timer starts.
        /// </summary>
        private void StartEngines()
        {
            if (started) return;
            started = true;
            SyncFolders();       // a paired folder could already be known at start-up
            for (int i = 0; i < N; i++) { int k = i; if (k != view.Sel) Safe(delegate { eng[k].Deactivate(); }); }
            Safe(delegate { Cur.Activate(); });
            PollOther();
            pollTimer.Start();
        }

        /// <summary>
        /// Polls every non-selected engine not polled within POLL_MS. The unchecked difference
        /// stays right when TickCount wraps: last = int.MaxValue - 1000 and now = int.MinValue +
        /// 2000 give 3001.
        /// </summary>
        private void PollOther()
        {
            if (closed || !started) return;
            int now = Environment.TickCount;   // monotonic, unlike DateTime.UtcNow
            for (int i = 0; i < N; i++)
            {
                int k = i;       // closures capture the variable; k keeps them independent
                if (k == view.Sel) continue;
                if (polled[k] && unchecked(now - lastPoll[k]) < POLL_MS) continue;
                polled[k] = true; lastPoll[k] = now;
                Safe(delegate { eng[k].Poll(); });
            }
        }
        /// <summary>
        /// Ignores the selected slot, out-of-range slots and slot 2 without its page. The crossfade
        /// snapshot comes from the buffer of the layout now shown; in the plain layout moving
        /// between the legacy page and another page swaps instantly, e.g. old 0, new 2 gives false
        /// == true, so no fade and hover is cleared.
        /// </summary>
        private void Pick(int i)
        {
            if (i == view.Sel || i < 0 || i >= N || (i == 2 && legacyPage == null)) return;
            int old = view.Sel;
            // Crossfade, unless a plain layout swaps between the legacy page and the others.
            bool crossfade = cards != null || CardRow3.On || (old == 2) == (i == 2);
            if (cards != null)
            {
                from = (byte[])curC.Clone();
                fade = 0f; fadeStart = Environment.TickCount;
            }
            else if (tabs != null)
            {
                from = (byte[])curT.Clone();
                fade = 0f; fadeStart = Environment.TickCount;
                // The tab bar always keeps one frame size, so it always crossfades.
                crossfade = true;
            }
            else if (crossfade)
            {
                from = (byte[])(CardRow3.On && curS != null ? curS
                     : (old == 2 && !CardRow3.On ? curL : cur)).Clone();
                fade = 0f; fadeStart = Environment.TickCount;
            }
            else { from = null; fade = 1f; }
            view.Sel = i;
            if (!crossfade) { view.Hot = null; view.Down = null; }
            // The choice is saved at once, so the next start opens on the same server.
            cfg.Set("selected", prof[i].Id);
            // The old engine is deactivated before the new one is activated.
            Safe(delegate { eng[old].Deactivate(); });
            Safe(delegate { eng[i].Activate(); });
            PollOther();      // honours the 60s cache, so switching tabs doesn't hammer
            Touch();
        }
        /// <summary>
        /// Any exception is logged and shown as a toast with its message, then swallowed.
        /// </summary>
        private void Safe(Action a)
        {
            try { a(); }
            catch (Exception e) { Program.Log("shell", e); Toast("เกิดข้อผิดพลาด: " + e.Message); }
        }

        // --- drawing loop (redraw only what changed) ------------------------------

        private void Touch() { dirty = true; if (!frameTimer.Enabled && !closed) frameTimer.Start(); }

        /// <summary>
        /// A new toast replaces the previous one and starts again at full opacity.
        /// </summary>
        private void Toast(string s)
        {
            view.Toast = s; view.ToastAlpha = 255; toastUntil = Environment.TickCount + TOAST_MS;
            Touch();
        }

        /// <summary>
        /// Advances the crossfade and the toast fade, renders when needed, and stops the timer once
        /// nothing is dirty, fading or showing.
        /// </summary>
        private void FrameTick()
        {
            if (closed) { frameTimer.Stop(); return; }
            bool animating = false;
            int now = Environment.TickCount;
            if (fade < 1f)
            {
                // Linear over FADE_MS: 130 ms after fadeStart gives 0.5; the snapshot is dropped
                // once the fade completes.
                fade = Math.Min(1f, (now - fadeStart) / (float)FADE_MS);
                animating = true;
                if (fade >= 1f) from = null;
            }
            if (view.Toast != null)
            {
                int ms = toastUntil - now;
                // Full opacity until the last 400 ms, then linear: 200 ms left gives 200 * 255 /
                // 400 = 127.
                int a = ms <= 0 ? 0 : Math.Min(255, ms * 255 / 400);
                if (a != view.ToastAlpha) { view.ToastAlpha = a; dirty = true; }
                if (ms <= 0) view.Toast = null;
            }
            if (dirty || animating) Render();
            if (!dirty && fade >= 1f && view.Toast == null) frameTimer.Stop();
        }

        /// <summary>
        /// Skipped when closed, without a handle or minimized. Branches are tried in order tabs,
        /// three cards, legacy page, cached wide shrunk frame, then the basic page. Each composes
        /// only when dirty and blends with from only when the lengths match, so a snapshot of
        /// another size is shown unblended.
        /// </summary>
        private void Render()
        {
            if (closed || !IsHandleCreated || IsDisposed || WindowState == FormWindowState.Minimized) return;
            try
            {
                if (tabs != null)
                {
                    if (dirty)
                    {
                        Bitmap inner;
                        // The tab bar wraps either the legacy page or the basic painter's frame,
                        // depending on the selected slot.
                        if (OnLegacy) { legacyPage.Compose(view, VERSION); inner = legacyPage.Frame; }
                        else { painter.Compose(view); inner = painter.Frame; }
                        tabs.Compose(view, inner);
                        Frames.Read(tabs.Frame, curT);
                        dirty = false;
                    }
                    if (fade < 1f && from != null && from.Length == curT.Length)
                    { Frames.Lerp(from, curT, fade, mixT); Present(mixT, TabsPage.W, TabsPage.H); }
                    else Present(curT, TabsPage.W, TabsPage.H);
                    return;
                }
                if (cards != null)
                {
                    if (dirty)
                    {
                        cards.Compose(view, VERSION);
                        Frames.Read(cards.Frame, curC);
                        dirty = false;
                    }
                    if (fade < 1f && from != null && from.Length == curC.Length)
                    { Frames.Lerp(from, curC, fade, mixC); Present(mixC, ThreeCardPage.W, ThreeCardPage.H); }
                    else Present(curC, ThreeCardPage.W, ThreeCardPage.H);
                    return;
                }
                if (OnLegacy)
                {
                    if (dirty)
                    {
                        legacyPage.Compose(view, VERSION);
                        Frames.Read(legacyPage.Frame, curL);
                        dirty = false;
                    }
                    if (fade < 1f && from != null && from.Length == curL.Length)
                    { Frames.Lerp(from, curL, fade, mixL); Present(mixL, LegacyPage.W, LegacyPage.H); }
                    else Present(curL, LegacyPage.W, LegacyPage.H);
                    return;
                }
                if (CardRow3.On && Small.On && curS != null)
                {
                    // Shrunk once per drawn frame, not once per paint: the fade only
                    // blends the cached shrunk frames.
                    var shrunk = Small.Size(Lay.W, Lay.H);
                    if (dirty) { painter.Compose(view); Frames.Read(painter.Frame, cur);   // live part only
                        System.Buffer.BlockCopy(Small.Shrink(cur, Lay.W, Lay.H,
                            Painter.DrawLate), 0, curS, 0, curS.Length); dirty = false; }
                    byte[] shown = curS;
                    if (fade < 1f && from != null && from.Length == curS.Length)
                    { Frames.Lerp(from, curS, fade, mixS); shown = mixS; }
                    Present(shown, shrunk.Width, shrunk.Height); return;
                }
                // Basic layout; in the wide shrunk case without cached buffers, the shrink runs on
                // every call, unlike the cached branch above.
                if (dirty) { painter.Compose(view); Frames.Read(painter.Frame, cur); dirty = false; }
                byte[] f = cur;
                if (fade < 1f && from != null && from.Length == cur.Length) { Frames.Lerp(from, cur, fade, mix); f = mix; }
                if (CardRow3.On && Small.On)
                {
                    var shrunk = Small.Size(Lay.W, Lay.H);
                    Present(Small.Shrink(f, Lay.W, Lay.H), shrunk.Width, shrunk.Height);
                }
                else Present(f, Lay.W, Lay.H);
            }
            catch (Exception e)
            {
                // A page that keeps failing to draw must not take the whole window
                // down: after three failures fall back to the basic page.
                Program.Log("render", e);
                if (cards != null)
                {
                    // On the third failure the card page is dropped; the snapshot is cleared
                    // because its size would not match the next layout.
                    cardsBroken++;
                    if (cardsBroken >= 3) { cards = null; from = null; fade = 1f; dirty = true;
                        Toast("หน้า 3 การ์ดแสดงไม่ได้ ใช้หน้าแบบเดิม"); }
                    return;
                }
                // Legacy failures count only while slot 2 is selected; the third one calls
                // LegacyOff.
                if (view.Sel == 2) { legacyBroken++; if (legacyBroken >= 3) LegacyOff(); }
            }
        }
        private int legacyBroken = 0;
        private int cardsBroken = 0;

        /// <summary>
        /// Drops the legacy page for the session: the view gets only two engines and slot 0 is
        /// selected. Engines are switched only if slot 2 was showing; afterwards Pick refuses slot
        /// 2 because legacyPage is null.
        /// </summary>
        private void LegacyOff()
        {
            if (legacyPage != null) legacyPage.Dispose();
            legacyPage = null;                       // the painter and hit test follow this
            view.Eng = new IServerEngine[] { eng[0], eng[1] };
            int was = view.Sel;
            view.Sel = 0; view.Hot = null; view.Down = null;
            from = null; fade = 1f; dirty = true;
            if (was == 2 && N > 2) { Safe(delegate { eng[2].Deactivate(); }); Safe(delegate { eng[0].Activate(); }); }
            Toast("หน้า 3K LEGACY แสดงไม่ได้ กลับไปหน้าเซิฟคลาสสิก");
        }

        /// <summary>
        /// Copies a finished frame to the layered window. The DIB is rebuilt when the size changes,
        /// and the window is kept centered on its old center and clamped into the working area:
        /// from 900 to 1200 wide, left moves by (900 - 1200) / 2 = -150. frame must hold w * h * 4
        /// bytes.
        /// </summary>
        private void Present(byte[] frame, int w, int h)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            inPresent = true;
            try
            {
                if (memDc != IntPtr.Zero && (w != presW || h != presH))
                { SelectObject(memDc, oldBmp); DeleteObject(dib); DeleteDC(memDc); memDc = IntPtr.Zero; }
                int left = Left, top = Top;
                if (presW > 0 && (w != presW || h != presH))
                {
                    left = Left + (presW - w) / 2; top = Top + (presH - h) / 2;
                    try { var wa = Screen.FromHandle(Handle).WorkingArea;
                        left = Math.Max(wa.Left, Math.Min(left, wa.Right - w));
                        top = Math.Max(wa.Top, Math.Min(top, wa.Bottom - h)); }
                    catch { }
                }
                if (memDc == IntPtr.Zero)
                {
                    memDc = CreateCompatibleDC(screenDc);
                    // A negative height makes the DIB top-down, so buffer row 0 is the top of the
                    // window.
                    var bmi = new BMIH { size = Marshal.SizeOf(typeof(BMIH)), width = w, height = -h, planes = 1, bits = 32 };
                    dib = CreateDIBSection(screenDc, ref bmi, 0, out dibBits, IntPtr.Zero, 0);
                    // The throw reaches Render's catch, which counts it as a draw failure.
                    if (dib == IntPtr.Zero || dibBits == IntPtr.Zero) throw new InvalidOperationException("CreateDIBSection failed");
                    oldBmp = SelectObject(memDc, dib);
                }
                Marshal.Copy(frame, 0, dibBits, frame.Length);
                var size = new SZ(w, h); var src = new PT(0, 0); var loc = new PT(left, top);
                // op 0 is AC_SRC_OVER and fmt 1 uses per-pixel alpha, with constant alpha 255 on
                // top.
                var bf = new BF { op = 0, flags = 0, alpha = 255, fmt = 1 };
                presented = UpdateLayeredWindow(Handle, screenDc, ref loc, ref size, memDc, ref src, 0, ref bf, 2 /*ULW_ALPHA*/);
                // presW and presH change only on success, so a failed call is retried at the same
                // size next frame.
                if (presented) { presW = w; presH = h; }
                // Keep the form's own bounds in step with the layered window; if they
                // still differ after UpdateBounds, move the window explicitly.
                if (presented && (Width != w || Height != h || Left != left || Top != top))
                {
                    UpdateBounds();
                    if (Width != w || Height != h || Left != left || Top != top)
                    {
                        SetWindowPos(Handle, IntPtr.Zero, left, top, w, h, 0x0004 | 0x0010 /*NOZORDER|NOACTIVATE*/);
                        UpdateBounds();
                    }
                }
            }
            finally { inPresent = false; ReleaseDC(IntPtr.Zero, screenDc); }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (started && !inPresent) { dirty = true; Render(); }   // the desktop can re-add the caption
        }
        /// <summary>
        /// A redraw on activation repaints anything the layered window lost while inactive.
        /// </summary>
        protected override void OnActivated(EventArgs e) { base.OnActivated(e); if (started) Render(); }
        protected override void OnPaintBackground(PaintEventArgs e) { }   // the layered window draws itself
        /// <summary>
        /// The custom show message restores, activates and foregrounds the window and is not passed
        /// on; 0 never matches because of the guard.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (showMsg != 0 && m.Msg == showMsg) { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); SetForegroundWindow(Handle); return; }
            base.WndProc(ref m);
        }

        // --- input ---------------------------------------------------------------

        private void SetHot(string id)
        {
            // Only a change of hover id does work. The hand cursor needs a button id whose own
            // rule passes (start, links, donate, download buttons); if a check throws the cursor
            // stays default. The tooltip is reset only when its text differs.
            if (id == view.Hot) return;
            view.Hot = id;
            int li = ShellLogic.LinkIndex(id);
            bool can;
            try { can = ShellLogic.IsButton(id) && (id != "start" || ShellLogic.StartEnabled(Cur))
                        && (li < 0 || ShellLogic.LinkEnabled(Cur, li))
                        && (id != "donate" || ShellLogic.DonateEnabled(Cur))
                        && (id != "dl_pause" && id != "dl_cancel" || ShellLogic.DlEnabled(Cur)); }
            catch { can = false; }
            Cursor = can ? Cursors.Hand : Cursors.Default;
            string t = null;
            try { t = TipFor(id); } catch { }
            if (t != tipFor) { tipFor = t; tip.SetToolTip(this, t ?? ""); }
            Touch();
        }

        /// <summary>
        /// Card ids are exactly five characters, "card" or "cbtn" plus a digit below N: with slot 1
        /// selected, "cbtn1" gives the "selected" text and "card0" the "choose" text. Unknown ids
        /// return null, which clears the tooltip.
        /// </summary>
        private string TipFor(string id)
        {
            if (id == "min") return "ย่อหน้าต่าง";
            if (id == "tab_legacy") return "เปิดหน้า 3K LEGACY (เซิร์ฟใหม่)";
            int card;
            if (id != null && id.Length == 5 && char.IsDigit(id[4]) &&
                (id.StartsWith("card", StringComparison.Ordinal) || id.StartsWith("cbtn", StringComparison.Ordinal))
                && (card = id[4] - '0') >= 0 && card < N)
                return card == view.Sel ? "เลือก " + prof[card].Title + " อยู่" : "เลือกเซิร์ฟ " + prof[card].Title;
            if (id == "home") return "เปิดเว็บไซต์ " + prof[view.Sel].Short;
            if (id == "reg") return "สมัครสมาชิก " + prof[view.Sel].Short;
            if (id == "tab_classic") return "กลับไปหน้าเซิฟคลาสสิก";
            if (id == "tab_yaksa") return "ไปหน้า เซิฟ PVP";
            if (id == "close") return "ปิดตัวเปิดเกม";
            if (id == "auto") return "อัปเดตไฟล์เกมของเซิร์ฟที่เลือกอยู่ให้อัตโนมัติทุกครั้งที่เปิด";
            if (id == "patch") return "เปิดหน้าดาวน์โหลดแพตช์ เพื่ออัปเดตด้วยตัวเอง";
            if (id == "manage") return "ตรวจสอบไฟล์ เปลี่ยนโฟลเดอร์เกม ส่งรายงานปัญหา ถอนการติดตั้ง";
            if (id == "donate") return ShellLogic.DonateEnabled(Cur) ? "เติมเงิน / สนับสนุนเซิร์ฟ" : "เร็ว ๆ นี้";
            if (id == "dl_pause") return ShellLogic.DlState(Cur) == DownloadCtl.DL_PAUSED
                    ? "โหลดต่อจากจุดที่หยุดไว้" : "หยุดดาวน์โหลดไว้ก่อน (กดดาวน์โหลดต่อแล้วจะโหลดต่อจากเดิม)";
            if (id == "dl_cancel") return "ยกเลิกการดาวน์โหลด (ส่วนที่โหลดไว้แล้วยังเก็บไว้ "
                    + "กดดาวน์โหลดอีกครั้งจะโหลดต่อจากเดิม)";
            int li = ShellLogic.LinkIndex(id);
            if (li >= 0) return ShellLogic.LinkEnabled(Cur, li) ? "เปิด" + ShellLogic.LINK_LABELS[li] + "ของ " + prof[view.Sel].Short : "เร็ว ๆ นี้";
            return null;
        }

        // What sits under a window point, whichever layout is current.
        public string HitAt(Point p)
        {
            // Hit testing follows the same layout order as Render. In the tab bar, content points
            // are shifted by the selected page's offset, and points outside the page count as
            // "drag".
            if (cards != null) return ThreeCardPage.HitAt(p, view);
            if (tabs != null)
            {
                string bar = TabsPage.HitBar(p, view);
                if (bar != null) return bar;
                Point o = TabsPage.Offset(view.Sel);
                var p0 = new Point(p.X - o.X, p.Y - o.Y);
                if (OnLegacy)
                    return p0.X >= 0 && p0.Y >= 0 && p0.X < LegacyPage.W && p0.Y < LegacyPage.H
                         ? LegacyPage.HitAt(p0, view) : "drag";
                return p0.X >= 0 && p0.Y >= 0 && p0.X < Lay.W && p0.Y < Lay.H
                     ? ShellLogic.HitAt(p0, view) : "drag";
            }
            if (OnLegacy) return LegacyPage.HitAt(p, view);
            if (CardRow3.On && view.HasLegacy && legacyPage != null)
            { string x = CardRow3.HitAt(p, view); if (x != null) return x; }
            else if (view.HasLegacy && legacyPage != null && LegacyTab.RECT.Contains(p))
                return "tab_legacy";
            return ShellLogic.HitAt(p, view);
        }
        private string WinHit(Point p)
        {
            // In the shrunk wide layout, window points go through Small.Up before hit testing, the
            // counterpart of the Small.Down used to place the menu.
            return HitAt(CardRow3.On && Small.On && cards == null && tabs == null ? Small.Up(p) : p);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHot(WinHit(e.Location));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // While a button is held, leaving the window keeps its hover so the press can still
            // complete.
            if (view.Down == null) SetHot(null);
        }

        /// <summary>
        /// Left button only, and not while a dialog is open. A "drag" hit releases capture and
        /// sends WM_NCLBUTTONDOWN with HTCAPTION, so Windows moves the window as if its title bar
        /// were grabbed.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || inDialog) return;
            string id = WinHit(e.Location);
            if (id == "drag")
            {
                // Emulate a title-bar grab; the form is borderless (the painter draws it).
                ReleaseCapture();
                SendMessage(Handle, 0xA1 /*WM_NCLBUTTONDOWN*/, (IntPtr)2 /*HTCAPTION*/, IntPtr.Zero);
                return;
            }
            SetHot(id);
            view.Down = id;
            Touch();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // Down is cleared first; a click fires only when the release is over the same id that
            // was pressed.
            string down = view.Down; view.Down = null;
            string id = WinHit(e.Location);
            SetHot(id);
            Touch();
            if (down != null && down == id && !inDialog) DoClick(id);
        }

        private void DoClick(string id)
        {
            // Click failures are logged only; actions that use Safe or Dialog show their own
            // toasts.
            try { DoClickCore(id); }
            catch (Exception e) { Program.Log("click " + id, e); }
        }
        private void DoClickCore(string id)
        {
            if (id == "close") { Close(); return; }
            if (id == "min") { WindowState = FormWindowState.Minimized; return; }
            // A picked card is selected, not played: Start launches.
            if (id != null && id.Length == 5 && char.IsDigit(id[4])
                && (id.StartsWith("card", StringComparison.Ordinal) || id.StartsWith("cbtn", StringComparison.Ordinal))) { Pick(id[4] - '0'); return; }
            if (id == "tab_legacy") { Pick(2); return; }       // the third tab, wherever it is painted
            if (id == "tab_classic") { Pick(0); return; }
            if (id == "tab_yaksa") { Pick(1); return; }
            if (id == "cardL") { Pick(0); return; }
            if (id == "cardR") { Pick(1); return; }
            // The two-card buttons select their server and, if it still needs installing, go
            // straight to the install dialog.
            if (id == "btnL" || id == "btnR")
            {
                int card = (id == "btnL" ? 0 : 1);
                Pick(card);
                if (ShellLogic.NeedsInstall(eng[card])) AskInstall(card);
                return;
            }
            if (id == "start") { StartPressed(); return; }
            if (id == "home") { OpenUrl(Cur.WebsiteUrl); return; }
            if (id == "reg") { OpenUrl(Cur.RegisterUrl); return; }
            if (id == "manage") { ShowMenu(); return; }
            if (id == "donate")
            {
                string url = ShellLogic.DonateUrl(Cur);
                if (url.Length == 0) Toast(ShellLogic.ROW_LABELS[3] + ": เร็ว ๆ นี้");
                else OpenUrl(url);
                return;
            }
            // The toggle flips the selected engine's auto-update flag; the redraw shows the new
            // state.
            if (id == "auto") { Safe(delegate { Cur.AutoUpdate = !Cur.AutoUpdate; }); Touch(); return; }
            if (id == "patch") { Safe(delegate { Cur.OpenPatchPage(); }); return; }
            if (id == "dl_pause" || id == "dl_cancel") { DlClick(id); return; }
            int li = ShellLogic.LinkIndex(id);
            if (li >= 0)
            {
                string url = ShellLogic.LinkUrl(Cur, li);
                if (url.Length == 0) Toast(ShellLogic.LINK_LABELS[li] + ": เร็ว ๆ นี้");
                else OpenUrl(url);
                return;
            }
            if (id != null && id.StartsWith("news", StringComparison.Ordinal))
            {
                // "newsN" opens the Nth item's link when N is within the current engine's list and
                // the item exists.
                int i = id[4] - '0';
                IList<NewsItem> news = Cur.News;
                if (news != null && i >= 0 && i < news.Count && news[i] != null) OpenUrl(news[i].url);
            }
        }

        // Pause/Resume/Cancel on the download strip act on the current engine.
        private void DlClick(string id)
        {
            // Acts only while a download is running or paused: cancel works in either state, the
            // other button toggles between pause and resume.
            var e = Cur; int s = ShellLogic.DlState(e);
            if (s != DownloadCtl.DL_RUNNING && s != DownloadCtl.DL_PAUSED) return;
            if (id == "dl_cancel") Safe(delegate { e.CancelDownload(); });
            else if (s == DownloadCtl.DL_PAUSED) Safe(delegate { e.ResumeDownload(); });
            else Safe(delegate { e.PauseDownload(); });
            Touch();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys are ignored while a dialog is open, like mouse clicks.
            if (inDialog) return;
            try { KeyCore(e); }
            catch (Exception ex) { Program.Log("key", ex); }
        }
        private void KeyCore(KeyEventArgs e)
        {
            // F5 runs a full check, F1 opens the report dialog, Ctrl+Shift+H the engine's
            // GmUnlock, and Enter without Alt or Ctrl starts the game when Start is enabled.
            if (e.KeyCode == Keys.F5) { e.Handled = true; Safe(delegate { Cur.Check(true); }); return; }
            if (e.KeyCode == Keys.F1) { e.Handled = true; Dialog(delegate { Cur.Report(); }); return; }
            if (e.KeyCode == Keys.H && e.Control && e.Shift) { e.Handled = true; Dialog(delegate { Cur.GmUnlock(); }); return; }
            if (e.KeyCode == Keys.Return && !e.Alt && !e.Control) { e.Handled = true; if (ShellLogic.StartEnabled(Cur)) StartPressed(); }
        }

        /// <summary>
        /// Not reentrant: a second call while one is open is dropped. Afterwards Down is cleared,
        /// because the dialog may have consumed the mouse-up, and the window redraws.
        /// </summary>
        private void Dialog(Action a)
        {
            if (inDialog) return;
            inDialog = true;
            try
            {
                try { a(); }
                catch (Exception e) { Program.Log("shell", e); Toast("เกิดข้อผิดพลาด: " + e.Message); }
            }
            finally { inDialog = false; view.Down = null; Touch(); }
        }

        // Opens a web link through the engine; guards empty and non-web URLs.
        private void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) { Toast("ยังไม่มีลิงก์สำหรับรายการนี้"); return; }
            // Footer links come from a server profile. data: and file: would
            // otherwise be handed straight to the shell.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            { Toast("ลิงก์ไม่ถูกต้อง จึงไม่ได้เปิด"); return; }
            // When the UrlOpener seam is set it replaces the engine's own opening.
            try { if (UrlOpener != null) UrlOpener(Cur, url); else Cur.OpenUrl(url); }
            catch (Exception e) { Program.Log("open-url", e); Toast("เปิดลิงก์ไม่ได้"); }
        }

        /// <summary>
        /// Install comes first, then playability, then the pending-update prompt; only a plain
        /// launch arms askAfter, before Play, so the Changed events that follow can still ask about
        /// an update once the engine is idle.
        /// </summary>
        private void StartPressed()
        {
            var e = Cur;
            if (ShellLogic.NeedsInstall(e)) { AskInstall(view.Sel); return; }
            if (!e.CanPlay) return;
            if (AskUpdateChoice && e.HasPendingUpdate) { AskUpdate(e); return; }
            askAfter = e;
            Dialog(delegate { e.Play(); });
        }

        /// <summary>
        /// The size is shown only when positive. The first button updates now, the second launches
        /// without updating, and any other answer changes nothing.
        /// </summary>
        private void AskUpdate(IServerEngine e)
        {
            Dialog(delegate
            {
                string sz = e.PendingBytes > 0 ? " (" + ShellLogic.Fmt(e.PendingBytes) + ")" : "";
                int r = ShellUi.Ask(this, "มีอัปเดตใหม่ " + e.Profile.Short,
                    "มีไฟล์อัปเดตใหม่ " + e.PendingCount + " ไฟล์" + sz + "\n\nต้องการอัปเดตตอนนี้หรือไม่?\n"
                    + "(เข้าเกมโดยไม่อัปเดต: ถ้าล็อกอินไม่ได้หรือเกมผิดปกติ ให้ปิดเกมแล้วกดอัปเดต)",
                    new[] { "อัปเดตเลย", "เข้าเกมโดยไม่อัปเดต", "ยกเลิก" }, 0, 2);
                if (r == 0) e.UpdateNow();
                else if (r == 1) e.SkipUpdate();
                // cancel: nothing launches, nothing changes
            });
        }

        // startAt: a folder the caller already knows should happen (the context
        // menu's picker), so the standard browser does not reopen somewhere else.
        private void AskInstall(int i) { AskInstall(i, null); }
        /// <summary>
        /// Refused while the engine is busy. The first folder comes from startAt, then the
        /// profile's default target, then the system drive's root plus FolderName (a system folder
        /// of C:\Windows\system32 gives C:\ plus that name). The loop re-resolves after every pick
        /// and ends on cancel, install or close.
        /// </summary>
        private void AskInstall(int i, string startAt)
        {
            IServerEngine e = eng[i]; ServerProfile p = prof[i];
            if (e.Busy) { Toast("กำลังทำงานอยู่ กรุณารอให้เสร็จก่อน"); return; }
            Dialog(delegate
            {
                string title = "ติดตั้ง " + p.Short;
                string start = startAt;
                if (start == null) try { start = p.Starter.DefaultTarget(); } catch { start = ""; }
                if ((start == null || start.Length == 0))
                    start = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), p.FolderName);
                while (!closed)
                {
                    string where, err;
                    // -1 means the folder belongs to another server, 1 an existing game of this
                    // server, anything else a new install into where.
                    int res = ShellLogic.ResolveFolder(p, start, OtherTitle(i, start), ForeignDirs(e), out where, out err);
                    if (res == -1)        // another server's folder: subfolders are never used
                    {
                        ShellUi.Say(this, title, err);
                        string picked = ShellUi.PickFolder(this, "เลือกโฟลเดอร์ที่จะติดตั้ง " + p.Title + " หรือโฟลเดอร์เกมที่มีอยู่แล้ว", null);
                        if (picked == null) return;           // the OS browser was cancelled
                        start = picked;                       // and the decision is re-read, never assumed
                        continue;
                    }
                    string size = "";
                    { long b = 0; try { b = e.InstallBytes; } catch { }
                      size = (b > 0 ? "ขนาดที่ต้องดาวน์โหลด ประมาณ " + ShellLogic.Fmt(b) : "ขนาดที่ต้องดาวน์โหลดจะแสดงเมื่อเริ่มตรวจสอบไฟล์"); }
                    string msg = (res == 1
                        ? "พบเกม " + p.Title + " อยู่แล้วในโฟลเดอร์\n  " + where + "\n\nต้องการใช้โฟลเดอร์นี้หรือไม่? (จะตรวจและอัปเดตไฟล์ให้เป็นรุ่นล่าสุด)"
                        : "จะดาวน์โหลดและติดตั้ง " + p.Title + " ลงในโฟลเดอร์\n  " + where + "\n\n" + size
                            + "\n\n(ถ้ามีเกมนี้อยู่ในเครื่องแล้ว กด เลือกโฟลเดอร์อื่น แล้วเลือกโฟลเดอร์เกมนั้น)");
                    int r = ShellUi.Ask(this, title, msg,
                        new[] { res == 1 ? "ใช้โฟลเดอร์นี้" : "ดาวน์โหลดและติดตั้ง", "เลือกโฟลเดอร์อื่น...", "ยกเลิก" }, 0, 2);
                    if (r == 2) return;
                    if (r == 1)
                    {
                        string picked = ShellUi.PickFolder(this, "เลือกโฟลเดอร์ที่จะติดตั้ง " + p.Title + " หรือโฟลเดอร์เกมที่มีอยู่แล้ว"
                            + "\n(ถ้าไม่ใช่โฟลเดอร์ว่าง จะสร้างโฟลเดอร์ย่อย " + p.FolderName + " ให้)", null);
                        if (picked != null) start = picked;
                        continue;
                    }
                    // The folder is stored right after Install starts, so it survives a restart.
                    e.Install(where);
                    SyncFolders();        // remember the folder so it survives a restart
                    return;
                }
            });
        }

        // "Made for another server" needs to name that one.
        private string OtherTitle(int i, string picked)
        {
            // With two servers the other one is simply 1 - i. With three, this server's KindOf is
            // asked first, then each other profile's own KindOf; an empty title means no match.
            if (N == 2) return prof[1 - i].Title;
            try {
                string kind = ShellLogic.KindOf(prof[i], picked);
                for (int o = 0; o < N; o++) if (o != i && kind == prof[o].Id) return prof[o].Title;
                for (int o = 0; o < N; o++) if (o != i && ShellLogic.KindOf(prof[o], picked) == prof[o].Id) return prof[o].Title;
            } catch { }
            return "";
        }

        private void ShowMenu()
        {
            // The menu is rebuilt on each open; its items capture this engine and profile and take
            // their enabled state from the engine at open time.
            var e = Cur; var p = prof[view.Sel];
            bool inst = e.Installed;
            bool idle = !e.Busy;
            menu.Items.Clear();
            var head = new ToolStripMenuItem("เซิร์ฟ: " + p.Title) { Enabled = false };
            var check = new ToolStripMenuItem("ตรวจสอบไฟล์ / ซ่อมไฟล์เกม") { Enabled = inst && idle };
            // A full file verification, not a quick check.
            check.Click += delegate { Safe(delegate { e.Check(true); }); };
            var change = new ToolStripMenuItem(inst ? "เปลี่ยนโฟลเดอร์เกม..." : "เลือกโฟลเดอร์เกม...") { Enabled = idle };
            change.Click += delegate
            {
                string cur = ""; try { cur = e.GameDir; } catch { }
                string picked = ShellUi.PickFolder(this, "เลือกโฟลเดอร์เกม " + p.Title + " ที่มีอยู่แล้ว หรือโฟลเดอร์ที่จะติดตั้ง", cur);
                // A picked folder goes straight to the install dialog as its first candidate.
                if (picked != null) AskInstall(view.Sel, picked);
            };
            var folder = new ToolStripMenuItem("เปิดโฟลเดอร์เกม") { Enabled = inst };
            folder.Click += delegate
            {
                // The folder is quoted so paths with spaces open correctly.
                try { var d = e.GameDir; if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) System.Diagnostics.Process.Start("explorer.exe", "\"" + d + "\"")?.Dispose(); else Toast("ไม่พบโฟลเดอร์เกม"); }
                catch (Exception ex) { Program.Log("open-folder", ex); Toast("เปิดโฟลเดอร์ไม่ได้"); }
            };
            var report = new ToolStripMenuItem("ส่งรายงานปัญหา (F1)");
            report.Click += delegate { Dialog(delegate { e.Report(); }); };
            var after = new ToolStripMenuItem("ย่อหน้าต่างนี้แทนการปิด เมื่อเข้าเกมแล้ว");
            after.Checked = (cfg.Get("after_start", "close") == "minimize");
            // Flips after_start between "close" and "minimize"; GameStarted reads it at launch
            // time.
            after.Click += delegate { cfg.Set("after_start", cfg.Get("after_start", "close") == "minimize" ? "close" : "minimize"); };
            var un = new ToolStripMenuItem("ถอนการติดตั้งเซิร์ฟนี้") { Enabled = inst && idle };
            un.Click += delegate { Uninstall(view.Sel); };
            var about = new ToolStripMenuItem("เกี่ยวกับ");
            about.Click += delegate { About(); };
            menu.Items.AddRange(new ToolStripItem[] { head, new ToolStripSeparator(), check, change, folder, report, new ToolStripSeparator(), after, un, new ToolStripSeparator(), about });
            // The menu is anchored to the Manage button of the current layout, shifted for the tab
            // bar, scaled by Small.Down in the shrunk wide layout, and opens above and to the
            // right.
            var man = cards != null ? ThreeCardPage.Manage : OnLegacy ? LegacyPage.ManageRect(e) : ShellLogic.Rows(view)[2];
            if (tabs != null) { Point o = TabsPage.Offset(view.Sel); man.Offset(o.X, o.Y); }
            var at = new Point(man.X, man.Y);
            if (CardRow3.On && Small.On && cards == null && tabs == null) at = Small.Down(at);
            menu.Show(this, at, ToolStripDropDownDirection.AboveRight);
        }

        /// <summary>
        /// When confirmation is on, the engine's preview text is the question; an empty or failing
        /// preview uninstalls without asking. The folder setting is synced afterwards.
        /// </summary>
        private void Uninstall(int i)
        {
            var e = eng[i]; var p = prof[i];
            Dialog(delegate
            {
                if (ConfirmUninstall)
                {
                    string preview = ""; try { preview = e.UninstallPreview() ?? ""; } catch { }
                    if (preview.Length > 0)
                    {
                        int r = ShellUi.Ask(this, "ถอนการติดตั้ง " + p.Short, preview, new[] { "ถอนการติดตั้ง", "ยกเลิก" }, 1, 1);
                        if (r != 0) return;
                    }
                }
                e.Uninstall();
                SyncFolders();
            });
        }

        private void About()
        {
            Dialog(delegate
            {
                // Each live server's folder is listed, or a "not installed" note when it is empty.
                string dirs = "";
                for (int i = 0; i < N; i++)
                {
                    string d = ""; try { d = eng[i].GameDir; } catch { }
                    dirs += "\n" + prof[i].Title + ":  " + (string.IsNullOrEmpty(d) ? "(ยังไม่ได้ติดตั้ง)" : d);
                }
                ShellUi.Say(this, "เกี่ยวกับ", "3 ก๊ก เซิร์ฟเวอร์ไทย\nตัวเปิดเกมรวม รุ่น " + VERSION + "\n"
                    + "\nโฟลเดอร์เกม" + dirs
                    + "\n\nไฟล์ตั้งค่า:  " + cfg.FilePath
                    + "\n\nปุ่มลัด:  F5 ตรวจสอบไฟล์   F1 ส่งรายงานปัญหา   Enter เริ่มเกม");
            });
        }

        // Ask before the user closes the launcher while any server is downloading.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only for a user close that is not the after-launch close and only if some
            // engine reports a busy percentage strictly between 0 and 100; 0 and 100 do not count.
            // inDialog is set during the question and then restored.
            if (!closingForGame && !closed && e.CloseReason == CloseReason.UserClosing)
            {
                bool active = false;
                for (int i = 0; i < N; i++)
                { int pct = -1; try { pct = ShellLogic.BusyPercent(eng[i]); } catch { }
                  if (pct > 0 && pct < 100) active = true; }
                if (active)
                {
                    bool was = inDialog; inDialog = true;
                    int r = ShellUi.Ask(this, "3 ก๊ก เซิร์ฟเวอร์ไทย",
                        "กำลังดาวน์โหลดไฟล์เกมอยู่\nต้องการปิดตัวเปิดเกมหรือไม่?", new[] { "ปิด", "ดาวน์โหลดต่อ" }, 1, 1);
                    inDialog = was;
                    if (r != 0) { e.Cancel = true; return; }
                }
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // closed is set first so engine callbacks and posted work stop; each engine is
            // detached, deactivated and disposed in its own try, so one failure does not skip the
            // rest.
            closed = true;
            frameTimer.Stop(); pollTimer.Stop();
            for (int i = 0; i < N; i++) { try { eng[i].Changed -= OnEngineChanged; eng[i].Deactivate(); } catch { } try { (eng[i] as IDisposable)?.Dispose(); } catch { } }
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Managed parts are disposed only on an explicit dispose.
            closed = true;
            if (disposing) { frameTimer.Dispose(); pollTimer.Dispose(); menu.Dispose(); tip.Dispose(); painter.Dispose(); if (legacyPage != null) legacyPage.Dispose(); if (cards != null) cards.Dispose(); if (tabs != null) tabs.Dispose(); }
            // The GDI objects are released in either case.
            if (memDc != IntPtr.Zero) { SelectObject(memDc, oldBmp); DeleteObject(dib); DeleteDC(memDc); memDc = IntPtr.Zero; }
            base.Dispose(disposing);
        }

        // --- native wrappers -----------------------------------------------------

        [StructLayout(LayoutKind.Sequential)] private struct PT { public int x; public int y; public PT(int x, int y) { this.x = x; this.y = y; } }
        /// <summary>
        /// PT and SZ match the Win32 POINT and SIZE layouts passed by reference to
        /// UpdateLayeredWindow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct SZ { public int cx; public int cy; public SZ(int a, int b) { cx = a; cy = b; } }
        [StructLayout(LayoutKind.Sequential, Pack = 1)] private struct BF { public byte op, flags, alpha, fmt; }   // AC_SRC_ALPHA = 1
        /// <summary>
        /// Matches BITMAPINFOHEADER; Present fills size from Marshal.SizeOf, and the zero
        /// compression field means uncompressed RGB.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BMIH
        {
            public int size; public int width; public int height; public short planes; public short bits;
            public int compression; public int sizeImage; public int xppm; public int yppm; public int clrUsed; public int clrImportant;
        }

        /// <summary>
        /// ReleaseCapture and SendMessage together start the window move used for the "drag" area.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        /// <summary>
        /// The screen DC from GetDC must be released with ReleaseDC, which Present does in its
        /// finally block.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        /// <summary>
        /// Called with flags 2 (ULW_ALPHA), so the blend struct's per-pixel alpha decides the
        /// window's transparency.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr dst, ref PT pos, ref SZ size, IntPtr src, ref PT srcPos, int key, ref BF bf, int flags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
        /// <summary>
        /// Usage 0 is DIB_RGB_COLORS; bits receives the pixel memory that Present fills with
        /// Marshal.Copy.
        /// </summary>
        [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BMIH bmi, int usage, out IntPtr bits, IntPtr section, int offset);
    }
}
