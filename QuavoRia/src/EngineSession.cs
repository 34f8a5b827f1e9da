/*
 * Tracks one server card's game folder and server state, and runs the check, update, install,
 * uninstall and GM-unlock work behind it. Poll threads read maintenance, the manifest, the login
 * port and the player count, and job threads run PelraLio.Updater. Neither kind writes the fields
 * the card reads: their results go through Post, which the host runs on the UI thread, and each
 * batch of writes ends with Fire so listeners redraw. A job always goes StartJob, Work, then Done.
 * PauseDownload and CancelDownload reach the running job only through stopReq, which the Updater
 * event handlers turn into an OperationCanceledException. Uninstall uses the last manifest's file
 * list to decide which files in the folder to delete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QuavoRia
{
    /// <summary>
    /// The engine behind one open server's card: what the old launcher's window did for its one
    /// game (server state, maintenance, news, check / update / install through the same Updater,
    /// play, uninstall, report, GM unlock), read from the profile and its EngineCore. Network work
    /// runs on background threads; every state change is made on the UI thread through host.Post
    /// and then raises Changed.
    /// </summary>
    internal sealed class EngineSession : IServerEngine, IDisposable
    {
        /// <summary>
        /// Period of the System.Threading.Timer made in Activate, in milliseconds. It is used both
        /// as the first delay and as the interval.
        /// </summary>
        private const int POLL_MS = 15000;          // server state, as the old window ("ตรวจทุก 15 วินาที")
        /// <summary>
        /// Compared in Poll with the Environment.TickCount difference since manifestAt. A value of
        /// 300000 ms means a poll more than five minutes after the last applied manifest fetches it
        /// again.
        /// </summary>
        private const int MANIFEST_MS = 5 * 60000;  // news and links are read again after this
        /// <summary>
        /// Values of stopReq. Zero means run on; STOP_PAUSE makes Done leave the download paused;
        /// STOP_CANCEL makes Done mark the job cancelled.
        /// </summary>
        private const int STOP_PAUSE = 1, STOP_CANCEL = 2;

        private readonly ServerProfile prof;
        private readonly IEngineHost host;
        /// <summary>
        /// Built with an empty folder. SetDir keeps its Dir in step with dir, so anything it
        /// derives from the folder follows the current choice.
        /// </summary>
        private readonly EngineCore core;

        /// ปลายทางแสดงข้อความแจ้ง — ว่าง = ใช้กล่องข้อความ (title, text)
        public static Action<string, string> NoticeSink;

        /// <summary>
        /// Normalised game folder, or empty when none is chosen. Check, UpdateNow and StartJob do
        /// nothing while it is empty.
        /// </summary>
        private string dir = "";
        /// <summary>
        /// Cached result of Refresh. It is recomputed after folder changes, polls and jobs, not on
        /// every read.
        /// </summary>
        private bool installed;
        private System.Threading.Timer timer;
        /// <summary>
        /// checkedOnce limits the automatic file check to the first Activate per folder. disposed
        /// makes Post drop late results.
        /// </summary>
        private bool checkedOnce, disposed;
        /// <summary>
        /// Null until AutoUpdate first reads the settings file, so the ini is read once unless the
        /// setter writes it.
        /// </summary>
        private bool? auto;
        /// <summary>
        /// Set to 1 by Interlocked.Exchange while a poll thread runs and back to 0 in its finally.
        /// Overlapping timer ticks therefore skip instead of stacking threads.
        /// </summary>
        private int polling;

        // server state (null: not known yet)
        private bool? online;
        /// <summary>
        /// True when the direct TCP probe failed but the tunnel handshake answered. Play passes it
        /// to the starter.
        /// </summary>
        private bool viaWeb;
        /// <summary>
        /// -1 means unknown or offline. PlayersOnline only ever returns 0 to 99999 besides -1.
        /// </summary>
        private int players = -1;
        /// <summary>
        /// Starts from the profile. It is replaced by any loginPort in the range 1 to 65535 that an
        /// applied manifest carries.
        /// </summary>
        private int loginPort;
        /// <summary>
        /// Null when no maintenance URL answered; MaintOn is then false.
        /// </summary>
        private PelraLio.Program.MaintState maint;
        private bool gmUnlocked, gmChecking;

        // what the manifest says
        private bool haveManifest;
        /// <summary>
        /// Environment.TickCount when a manifest was last applied, from a poll or from a job.
        /// </summary>
        private int manifestAt;
        private List<NewsItem> news = new List<NewsItem>();
        private Dictionary<string, string> links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string website = "", register = "";
        /// <summary>
        /// The manifest's total size, shown before an install.
        /// </summary>
        private long installBytes;
        private int onlineAdd = -1;                  // -1 until the manifest is read: the remembered value stands
        /// <summary>
        /// The last manifest's file list. Doomed uses it to choose what Uninstall deletes, and
        /// fetches a manifest itself while it is null.
        /// </summary>
        private List<PelraLio.FileEntry> files;

        // the current job (check / update / install)
        private bool busy, installing, failed, skipped, cancelled, isError;
        private string jobText = "";
        /// <summary>
        /// -1 hides the bar; 0 to 1 is the fraction shown.
        /// </summary>
        private double progress = -1;
        private string speed = "";
        /// <summary>
        /// Download strip state: none, running, stopping or paused, as the DownloadCtl constants.
        /// </summary>
        private int dl = DownloadCtl.DL_NONE;
        /// <summary>
        /// Files the last check found different but did not download. Null or empty means no update
        /// is waiting.
        /// </summary>
        private List<PelraLio.FileEntry> pending;
        /// <summary>
        /// Written on the UI thread and read on the job thread by OnStatus and OnProgress, hence
        /// volatile.
        /// </summary>
        private volatile int stopReq;
        /// <summary>
        /// True only once downloading starts, so speed is computed for the download and not for
        /// hashing.
        /// </summary>
        private volatile bool dlPhase;
        /// <summary>
        /// wText, wProgress and wSpeed are the job thread's copies. Tell hands them to jobText,
        /// progress and speed on the UI thread.
        /// </summary>
        private volatile string wText;
        private double wProgress = -1;
        private string wSpeed = "";
        /// <summary>
        /// TickCount of the last hand-off from Tell, used to limit updates to one per 100 ms.
        /// </summary>
        private int lastTell;
        /// <summary>
        /// Sliding window of (time, bytes) pairs for LauncherForm.SpeedText. It is locked because
        /// both Work and the progress handler touch it.
        /// </summary>
        private readonly Queue<KeyValuePair<DateTime, long>> speedWin = new Queue<KeyValuePair<DateTime, long>>();

        /// <summary>
        /// Builds the session for profile p and an optional folder. The website and register URLs
        /// are derived here from the site roots; after that, only non-empty manifest values replace
        /// them.
        /// </summary>
        public EngineSession(ServerProfile p, IEngineHost h, string gameDir)
        {
            prof = p; host = h;
            core = new EngineCore(p, "");
            loginPort = p.LoginPort;
            // A null folder is treated as no folder.
            string d = gameDir ?? "";
            // Without a folder the profile's own default folder is used, when it already holds
            // this server's game.
            if (d.Length == 0)
                try { string t = p.Starter.DefaultTarget(); if (ShellLogic.KindOf(p, t) == p.Id) d = t; } catch { }
            // SetDir normalises the folder, points core at it and works out installed.
            SetDir(d);
            website = WebRoot();
            // register.php is appended to the website root exactly as the root is written. No root
            // leaves both URLs empty.
            register = website.Length > 0 ? website + "register.php" : "";
        }

        public void Dispose()
        {
            // Marked first so Post drops any results still coming from poll, job or GM threads.
            disposed = true;
            // A running job is asked to cancel; it stops at its next Updater event.
            if (busy) stopReq = STOP_CANCEL;
            // Only the timer is stopped here. Threads already running finish, but their results
            // are dropped.
            StopTimer();
        }

        /// <summary>
        /// Copies the event to a local, so a handler removed at the same moment cannot leave it
        /// null between the test and the call.
        /// </summary>
        private void Fire() { Action h = Changed; if (h != null) h(); }
        /// <summary>
        /// After Dispose, results from background threads are dropped instead of changing state.
        /// </summary>
        private void Post(Action a) { if (!disposed) host.Post(a); }

        /// <summary>
        /// A set sink replaces the dialog; a dialog that throws is logged and dropped.
        /// </summary>
        private void Say(string title, string text)
        {
            if (NoticeSink != null) { NoticeSink(title, text); return; }
            // host may be null; the dialog then has no owner.
            try { ShellUi.Say(host != null ? host.Owner : null, title, text); }
            catch (Exception e) { Program.Log("engine " + prof.Id, e); }
        }

        // ---- state ------------------------------------------------------------------------------

        private string GameExe { get { return string.IsNullOrEmpty(prof.GameExe) ? ClassicStarter.GAME : prof.GameExe; } }
        /// <summary>
        /// Any exception from the path APIs, such as bad characters in GameExe, counts as no file.
        /// </summary>
        private bool GameFileThere(string d) { try { return d.Length > 0 && File.Exists(Path.Combine(d, GameExe)); } catch { return false; } }
        /// <summary>
        /// A GM unlock lifts the block for this session only: nothing here ever sets gmUnlocked
        /// back to false.
        /// </summary>
        private bool MaintBlocked { get { return MaintOn && !gmUnlocked; } }

        private void Refresh()
        {
            // Installed needs all three: a chosen folder, ShellLogic.KindOf naming this profile's
            // id for it, and the game exe present.
            installed = dir.Length > 0 && ShellLogic.KindOf(prof, dir) == prof.Id && GameFileThere(dir);
        }

        private void SetDir(string d)
        {
            // Normalised once, so the comparison in GameDir's setter and every path built later
            // use one form.
            dir = d.Length > 0 ? EngineCore.NormDir(d) : "";
            core.Dir = dir;
            // The previous folder's results would be wrong for a new one. Pending files and every
            // job flag are cleared, and checkedOnce is reset so Activate checks the new folder.
            pending = null; failed = false; skipped = false; cancelled = false; isError = false; checkedOnce = false;
            jobText = ""; progress = -1; dl = DownloadCtl.DL_NONE;
            Refresh();
        }

        public ServerProfile Profile { get { return prof; } }
        public string GameDir
        {
            get { return dir; }
            // Setting the same folder again does nothing, so the job state survives. Any change
            // resets the state and fires Changed.
            set { string d = value ?? ""; if (d == dir) return; SetDir(d); Fire(); }
        }
        public bool Installed { get { return installed; } }

        public string StatusText
        {
            get
            {
                // The first match wins, in this order: GM check, a job or the download strip, not
                // installed, maintenance block, a job outcome, then the server state.
                if (gmChecking) return "กำลังตรวจสอบไอดี GM...";
                if (busy || dl != DownloadCtl.DL_NONE) return jobText;
                if (!installed) return jobText.Length > 0 ? jobText : "ยังไม่ได้ติดตั้ง " + prof.Title + "  กดติดตั้งเกมเพื่อดาวน์โหลดและติดตั้ง";
                if (MaintBlocked) return MaintLine();
                // After a job outcome, its own message stays on screen even once the server state
                // is known.
                if (HasPendingUpdate || failed || skipped || cancelled || isError) return jobText;
                // online stays null until the first poll result is applied.
                if (online == null) return "กำลังตรวจสอบเซิร์ฟเวอร์...";
                if (online == true)
                    return (gmUnlocked && MaintOn ? "โหมด GM: เข้าเกมได้ระหว่างปิดปรับปรุง" : "พร้อมเข้าเกม") + (viaWeb ? "  (เชื่อมต่อผ่านเว็บ)" : "");
                // Reached only when online is false.
                return "เซิฟเวอร์ปิดปรับปรุง - รอเซิฟเปิด (ตรวจทุก 15 วินาที)";
            }
        }
        public bool StatusIsError
        {
            get
            {
                // Nothing in progress is shown as an error.
                if (busy || gmChecking || dl != DownloadCtl.DL_NONE) return false;
                if (isError) return true;
                // An installed game with no job outcome is an error only when maintenance blocks
                // it or the server is known to be off; an unknown state is not.
                return installed && !HasPendingUpdate && !failed && !skipped && !cancelled && (MaintBlocked || online == false);
            }
        }
        /// <summary>
        /// An eta that already begins with the text tested here is shown unchanged; any other eta
        /// gets a label in front. With maint null the eta is empty and only the label remains.
        /// </summary>
        private string EtaText() { string e = maint == null ? "" : maint.eta; return e.StartsWith("เปิด") ? e : "คาดว่าจะเปิด: " + e; }
        private string MaintLine()
        {
            string parts = "เซิร์ฟเวอร์ปิดปรับปรุง";
            // The eta part is added only when the server sent a non-empty eta.
            if (maint != null && maint.eta.Length > 0) parts += "  " + EtaText();
            return parts + "  (ตรวจสอบอัตโนมัติทุก 1 นาที)";
        }

        public double Progress { get { return progress; } }
        public string SpeedText { get { return speed; } }

        /// <summary>
        /// As the old window's PlayText: a running job first, then the download strip, local
        /// state, maintenance and only then the server state.
        /// </summary>
        public string PlayText
        {
            get
            {
                // Progress is clamped to 0..1 before formatting, so -1 (no bar) prints 0% and
                // 0.456 prints 46%.
                string pct = (100 * Math.Max(0, Math.Min(1, progress))).ToString("0") + "%";
                if (busy)
                {
                    // While busy, the strip's state picks the label. Before the download, a
                    // progress strictly between 0 and 1 means hashing is under way.
                    if (dl == DownloadCtl.DL_STOPPING) return "กำลังหยุด...";
                    if (dl == DownloadCtl.DL_RUNNING) return (installing ? "ดาวน์โหลด " : "อัปเดต ") + pct;
                    if (progress > 0 && progress < 1) return "ตรวจไฟล์ " + pct;
                    return "ตรวจสอบ...";
                }
                // A paused download has no job, so this check comes after the busy branch.
                if (dl == DownloadCtl.DL_PAUSED) return "หยุดชั่วคราว";
                if (HasPendingUpdate) return "มีอัปเดต";
                // Without the game, an error asks the player to retry with F5.
                if (!installed) return isError ? "ลองใหม่ F5" : "ยังไม่มีเกม";
                if (MaintBlocked) return "ปิดปรับปรุง";
                // After a failed, skipped or cancelled update the old files play, so this offers
                // start even before the server state is known.
                if (failed || skipped || cancelled) return "เริ่มเกม";
                if (online == false) return "เซิฟปิด";
                if (online == null) return "ตรวจเซิฟ...";
                return "เริ่มเกม";
            }
        }
        /// <summary>
        /// A pending update always lets Start open its choice; otherwise the game's files, no
        /// maintenance block, and the server on (or a failed, skipped or cancelled update: the old
        /// files play) are needed.
        /// </summary>
        public bool CanPlay
        {
            get
            {
                if (busy || !installed || dl != DownloadCtl.DL_NONE) return false;
                // Example: installed, nothing pending, server state unknown and no flags gives
                // false. The same with skipped set gives true.
                return HasPendingUpdate || (!MaintBlocked && (online == true || failed || skipped || cancelled));
            }
        }
        public bool Busy { get { return busy; } }

        public bool? ServerOnline { get { return online; } }
        public bool ViaWeb { get { return viaWeb; } }
        public int Players { get { return players; } }
        public bool MaintOn { get { return maint != null && maint.on; } }
        public string MaintMessage { get { return maint == null ? "" : maint.message; } }
        public string MaintEta { get { return maint == null ? "" : maint.eta; } }
        public bool GmUnlocked { get { return gmUnlocked; } }
        public IList<NewsItem> News { get { return news; } }
        public string WebsiteUrl { get { return website; } }
        public string RegisterUrl { get { return register; } }

        /// <summary>
        /// A new ShellSettings is constructed on each use; none is held between calls.
        /// </summary>
        private ShellSettings Cfg { get { return new ShellSettings(Path.Combine(Program.DataDir, "launcher3k.ini")); } }
        /// <summary>
        /// Kept per server in launcher3k.ini (auto.&lt;id&gt;=1), off unless set. Turning it on with
        /// an update pending downloads it.
        /// </summary>
        public bool AutoUpdate
        {
            // Only the exact text 1 means on. The answer is cached in auto.
            get { if (auto == null) auto = Cfg.Get("auto." + prof.Id, "0") == "1"; return auto == true; }
            set
            {
                auto = value;
                // Written before any update starts, so the choice is saved even when UpdateNow
                // returns early.
                Cfg.Set("auto." + prof.Id, value ? "1" : "0");
                // Only a waiting update is fetched, and only when no job is running.
                if (value && HasPendingUpdate && !busy) UpdateNow();
                Fire();
            }
        }
        public bool HasPendingUpdate { get { return pending != null && pending.Count > 0; } }
        public int PendingCount { get { return pending == null ? 0 : pending.Count; } }
        /// <summary>
        /// Sum of the size fields over the pending entries; 0 when nothing is pending.
        /// </summary>
        public long PendingBytes { get { long n = 0; if (pending != null) foreach (PelraLio.FileEntry f in pending) n += f.size; return n; } }
        public long InstallBytes { get { return installBytes; } }
        public event Action Changed;

        public int DownloadControl { get { return dl; } }
        public int OnlineAdd
        {
            get
            {
                // A non-negative manifest value wins. Before that, the seed table's entry for this
                // profile id is used, or 0 when there is none.
                if (onlineAdd >= 0) return onlineAdd;
                int seed;
                return ShellLogic.OnlineAddSeed.TryGetValue(prof.Id, out seed) ? seed : 0;
            }
        }

        // ---- polling ----------------------------------------------------------------------------

        /// <summary>
        /// The selected card polls every 15 s; the first activation of an installed game also
        /// checks its files, as the old window did at start.
        /// </summary>
        public void Activate()
        {
            // The first activation of an installed folder runs a check. It downloads only when
            // StartJob's get rule says so: auto-update on or the exe missing.
            if (!checkedOnce && installed && !busy) { checkedOnce = true; StartJob(false, false); }
            // An immediate poll fills the card without waiting POLL_MS.
            Poll();
            // Any earlier timer is disposed, so repeated activation leaves only one.
            StopTimer();
            // Callbacks run on the thread pool. Poll returns at once and skips ticks while an
            // earlier poll is still running.
            timer = new System.Threading.Timer(delegate { Poll(); }, null, POLL_MS, POLL_MS);
        }
        public void Deactivate() { StopTimer(); }
        /// <summary>
        /// The field is swapped out first, so a second call finds null and disposes nothing twice.
        /// </summary>
        private void StopTimer() { System.Threading.Timer t = timer; timer = null; if (t != null) t.Dispose(); }

        /// <summary>
        /// One read of maintenance, the manifest (when due), the login port and the player count,
        /// on a background thread. A poll still running makes this one a no-op.
        /// </summary>
        public void Poll()
        {
            if (disposed || Interlocked.Exchange(ref polling, 1) == 1) return;
            // The unchecked subtraction stays right when TickCount wraps. For example, manifestAt
            // 2147483000 and now -2147483000 differ by 1296 ms, not by a huge negative.
            bool wantManifest = !haveManifest || unchecked(Environment.TickCount - manifestAt) > MANIFEST_MS;
            // Captured on the UI thread. A manifest read in this poll overrides it for this probe,
            // ahead of ApplyManifest.
            int port = loginPort;
            new Thread(delegate()
            {
                PelraLio.Program.MaintState m = null;
                PelraLio.Manifest man = null;
                Dictionary<string, object> raw = null;
                bool on = false, web = false;
                int n = -1;
                try
                {
                    // Each read fails on its own. A maintenance read that throws leaves m null,
                    // and the rest still runs.
                    try { m = ReadMaint(); } catch { }
                    if (wantManifest) try { raw = ReadManifest(out man); } catch { }
                    // A fresh manifest's port is probed at once, without waiting for
                    // ApplyManifest.
                    if (man != null && man.loginPort > 0) port = man.loginPort;
                    // First, a direct TCP connect to the game host on the login port.
                    on = Probe(core.GameHost(), port);
                    if (!on && TunnelReachable(port)) { on = true; web = true; }   // direct probe failed: up through the web tunnel
                    // Players are asked for only when the server is seen up; otherwise the count
                    // is -1.
                    n = on ? PlayersOnline() : -1;
                }
                catch (Exception e) { core.CrashLog("poll", e); }
                finally { Interlocked.Exchange(ref polling, 0); }
                // All results are applied together on the UI thread. A failed maintenance read
                // sets maint to null, which lifts any block.
                Post(delegate
                {
                    maint = m;
                    // Without a freshly read manifest, the earlier manifest values stay.
                    if (man != null) ApplyManifest(man, raw);
                    online = on; viaWeb = web; players = n;
                    // Refresh picks up a GameExe the manifest may have renamed.
                    Refresh();
                    Fire();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Every request carries the user agent and a no-cache policy. The timeout applies to both
        /// connecting and reading.
        /// </summary>
        private static HttpWebRequest Req(string url, string ua, int timeout)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeout; req.ReadWriteTimeout = timeout; req.UserAgent = ua;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return req;
        }
        /// <summary>
        /// The body is always decoded as UTF-8, whatever the response header says.
        /// </summary>
        private static string Text(WebResponse h) { using (StreamReader sr = new StreamReader(h.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd(); }

        /// <summary>As PelraLio.Program.ReadMaint, from the profile's ApiPath and MaintFile.</summary>
        internal PelraLio.Program.MaintState ReadMaint()
        {
            // A test URL from K3MAINT_TEST is used only when it parses and points at loopback.
            // Anything else falls back to the site roots.
            string probe = Environment.GetEnvironmentVariable("K3MAINT_TEST");
            List<string> urls = new List<string>();
            if (!string.IsNullOrEmpty(probe)) { try { if (new Uri(probe).IsLoopback) urls.Add(probe); } catch { } }
            if (urls.Count == 0) foreach (string r in core.SiteRoots(false)) urls.Add(r + prof.ApiPath + prof.MaintFile);
            foreach (string u in urls)
            {
                try
                {
                    string txt;
                    // A t= query holding the current ticks makes each URL unique, so no cache
                    // serves a stale flag. It is joined with & when the URL already has a query.
                    using (WebResponse h = Req(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks, core.UserAgent, 6000).GetResponse()) txt = Text(h);
                    // Surrounding whitespace and a UTF-8 byte order mark are removed before
                    // parsing.
                    Dictionary<string, object> o = Json.Parse(txt.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
                    // A body without a boolean on field counts as no answer, and the next URL is
                    // tried.
                    if (o == null || Json.Get(o, "on") as bool? == null) continue;
                    // message and eta are clipped to 300 and 80 characters.
                    return new PelraLio.Program.MaintState { on = (bool)Json.Get(o, "on"), message = K3.Clip(Json.Str(o, "message"), 300), eta = K3.Clip(Json.Str(o, "eta"), 80) };
                }
                catch { }
            }
            // Null when every URL failed; Poll then clears the maintenance state.
            return null;
        }

        /// <summary>As PelraLio.Program.PlayersOnline, from the profile's ApiPath and StatusFile.</summary>
        private int PlayersOnline()
        {
            List<string> roots = new List<string>();
            foreach (string b in core.BaseUrls()) { try { Uri u = new Uri(b); string r = u.Scheme + "://" + u.Authority + "/"; if (!roots.Contains(r)) roots.Add(r); } catch { } }
            foreach (string r in roots)
            {
                try
                {
                    string txt;
                    using (WebResponse h = Req(r + prof.ApiPath + prof.StatusFile + "?t=" + DateTime.UtcNow.Ticks, core.UserAgent, 6000).GetResponse()) txt = Text(h);
                    Dictionary<string, object> o = Json.Parse(txt) as Dictionary<string, object>;
                    // Both a boolean online and a numeric players field are required; otherwise
                    // the next root is tried.
                    if (o == null || Json.Get(o, "online") as bool? == null || Json.Get(o, "players") as double? == null) continue;
                    // A server that reports itself offline gives -1, the same as unknown.
                    if (!(bool)Json.Get(o, "online")) return -1;
                    double v = (double)Json.Get(o, "players");
                    // Counts outside 0..99999 give -1. A fractional count is truncated, so 12.7
                    // gives 12.
                    return v >= 0 && v < 100000 ? (int)v : -1;
                }
                catch { }
            }
            return -1;
        }

        private static bool Probe(string h, int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult a = c.BeginConnect(h, port, null, null);
                    // Waits up to 10 s for the connect. The client is disposed on leaving the
                    // using, whether or not it connected.
                    return a.AsyncWaitHandle.WaitOne(10000) && c.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// As PelraLio.Program.TunnelReachable, on the profile's TunnelPath (none: no tunnel). The
        /// tunnel answers on port 80 of the profile's TunnelHost, else of the first plain-HTTP
        /// root; a loopback tester base stands in for it on its own port.
        /// </summary>
        private bool TunnelReachable(int port)
        {
            // A profile with no TunnelPath has no tunnel to try.
            if (string.IsNullOrEmpty(prof.TunnelPath)) return false;
            // Two attempts, so one dropped handshake does not mark the server off.
            for (int a = 0; a < 2; a++) if (TunnelOnce(port)) return true;
            return false;
        }
        private bool TunnelOnce(int port)
        {
            try
            {
                string h = null; int hp = 80;
                // BaseUrl must parse as an absolute URI; an exception here just gives false.
                Uri b = new Uri(core.BaseUrl());
                // A loopback base is used on its own host and port instead of port 80.
                if (b.IsLoopback) { h = b.Host; hp = b.Port; }
                else if (!string.IsNullOrEmpty(prof.TunnelHost)) h = prof.TunnelHost;
                else foreach (string r in core.BaseUrls()) { Uri u = new Uri(r); if (u.Scheme == "http") { h = u.Host; break; } }
                // No host found means no tunnel can be reached.
                if (string.IsNullOrEmpty(h)) return false;
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect(h, hp, null, null);
                    // The connect is given 6 s.
                    if (!r.AsyncWaitHandle.WaitOne(6000) || !c.Connected) return false;
                    // The 5 s receive timeout bounds the read loop below.
                    c.ReceiveTimeout = 5000;
                    NetworkStream ns = c.GetStream();
                    // Requests TunnelPath followed by the port number; for example, a TunnelPath
                    // of /t/ and port 10001 give GET /t/10001. The key is a random 16-byte value
                    // in base64, as the WebSocket handshake expects.
                    byte[] req = Encoding.ASCII.GetBytes("GET " + prof.TunnelPath + port + " HTTP/1.1\r\nHost: " + h + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\r\nSec-WebSocket-Version: 13\r\nUser-Agent: " + core.UserAgent + "\r\n\r\n");
                    ns.Write(req, 0, req.Length);
                    // Reads until 12 bytes arrive or the stream ends. HTTP/1.1 101 is exactly 12
                    // characters, so only a Switching Protocols status line counts as reachable.
                    byte[] buf = new byte[12]; int got = 0, n;
                    while (got < buf.Length && (n = ns.Read(buf, got, buf.Length - got)) > 0) got += n;
                    return Encoding.ASCII.GetString(buf, 0, got).StartsWith("HTTP/1.1 101");
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The profile's manifest from the first base that answers, as Updater.Fetch reads it,
        /// plus what only the card shows: "links" (page, group, trade, donate), "online_add" and
        /// each news item's "tag". Null when no base answers with a manifest.
        /// </summary>
        internal Dictionary<string, object> ReadManifest(out PelraLio.Manifest m)
        {
            m = null;
            foreach (string b in core.BaseUrls())
            {
                try
                {
                    string txt;
                    // Each base is given 15 s, and the same ticks query keeps caches out of the
                    // way.
                    using (WebResponse h = Req(b + core.ManifestName + "?t=" + DateTime.UtcNow.Ticks, core.UserAgent, 15000).GetResponse()) txt = Text(h);
                    Dictionary<string, object> o = Json.Parse(txt.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
                    // A parsed object without a files array does not count as a manifest, and the
                    // next base is tried.
                    object[] list = Json.Get(o, "files") as object[];
                    if (o == null || list == null) continue;
                    m = new PelraLio.Manifest { game = Json.Str(o, "game"), website = Json.Str(o, "website"), register = Json.Str(o, "register"), notice = Json.Str(o, "notice") };
                    double port = Json.Num(o, "loginPort");
                    // A loginPort outside 1 to 65535 is ignored and left unset.
                    if (port > 0 && port < 65536) m.loginPort = (int)port;
                    foreach (object x in list)
                    {
                        Dictionary<string, object> d = x as Dictionary<string, object>;
                        double sz = Json.Num(d, "size");
                        // Entries need a non-negative size. sha256 is trimmed and lowercased. A
                        // missing path becomes empty, which Full treats as outside the folder.
                        if (d != null && sz >= 0) m.files.Add(new PelraLio.FileEntry { path = Json.Str(d, "path") ?? "", size = (long)sz, sha256 = (Json.Str(d, "sha256") ?? "").Trim().ToLowerInvariant() });
                    }
                    object[] nl = Json.Get(o, "news") as object[];
                    // news stays null when there is no news array, so ApplyManifest falls back to
                    // the notice.
                    if (nl != null)
                    {
                        m.news = new List<NewsItem>();
                        foreach (object x in nl)
                        {
                            Dictionary<string, object> d = x as Dictionary<string, object>;
                            if (d != null) m.news.Add(new NewsItem { title = Json.Str(d, "title"), date = Json.Str(d, "date"), url = Json.Str(d, "url"), tag = Json.Str(d, "tag") });
                        }
                    }
                    // The raw object is returned so ApplyManifest can read keys the Manifest type
                    // does not carry.
                    return o;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// As the old window's ApplyManifest: a news list wins over the notice, and empty values
        /// keep what is there. raw (the manifest's own keys) is null when only the Updater's
        /// manifest is at hand; links and online_add then stay.
        /// </summary>
        private void ApplyManifest(PelraLio.Manifest m, Dictionary<string, object> raw)
        {
            // Marks the manifest fresh, which restarts the five-minute interval Poll checks.
            haveManifest = true; manifestAt = Environment.TickCount;
            // An empty news array still replaces the list; only a missing one falls back to the
            // notice.
            if (m.news != null) news = m.news;
            else if (!string.IsNullOrEmpty(m.notice)) news = new List<NewsItem> { new NewsItem { title = m.notice } };
            if (!string.IsNullOrEmpty(m.website)) website = m.website;
            if (!string.IsNullOrEmpty(m.register)) register = m.register;
            // The manifest can rename the game exe. This writes into the profile object itself.
            if (!string.IsNullOrEmpty(m.game)) prof.GameExe = m.game;
            if (m.loginPort > 0) loginPort = m.loginPort;
            // files and installBytes are always replaced, even by an empty list.
            files = m.files;
            installBytes = m.TotalSize();
            if (raw == null) return;
            // Only a raw manifest reaches here, so job results never reset these values.
            onlineAdd = OnlineAddRule.Read(Json.Get(raw, "online_add"));
            Dictionary<string, object> lo = Json.Get(raw, "links") as Dictionary<string, object>;
            Dictionary<string, string> next = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only string values are kept. A new dictionary replaces the old one, so links dropped
            // from the manifest disappear.
            if (lo != null) foreach (KeyValuePair<string, object> kv in lo) if (kv.Value is string) next[kv.Key] = (string)kv.Value;
            links = next;
        }

        // ---- check / update / install -----------------------------------------------------------

        public void Check(bool force)
        {
            if (busy || dir.Length == 0) return;
            // A forced check (F5) hashes every file again and fetches what differs.
            StartJob(force, force);
        }
        /// <summary>
        /// An explicit download with no forced rehash.
        /// </summary>
        public void UpdateNow() { if (!busy && dir.Length > 0) StartJob(false, true); }

        /// <summary>
        /// Play without updating: the choice drops the pending list until the next check.
        /// </summary>
        public void SkipUpdate()
        {
            if (busy) return;
            // Clearing pending and setting skipped is what lets Play go ahead; otherwise Play
            // would show the update choice again.
            pending = null; skipped = true;
            jobText = "ข้ามการอัปเดต เข้าเกมด้วยไฟล์เดิม (กด F5 เพื่อตรวจอัปเดตใหม่)";
            Fire();
            Play();
        }

        /// <summary>
        /// The starter claims the folder (Prepare); a folder it made is recorded as this
        /// launcher's own install, its id kept in the install mark. Then the game downloads.
        /// </summary>
        public void Install(string where)
        {
            if (busy) return;
            try
            {
                string full = EngineCore.NormDir(where);
                // Checked before Prepare, which may create files, so only a folder that was empty
                // gets an install id.
                bool fresh = ShellLogic.KindOf(prof, full) == "empty";
                prof.Starter.Prepare(full);
                if (fresh)
                {
                    string id = Guid.NewGuid().ToString("N");
                    // Appended, so whatever the mark file already holds stays. InstallId later
                    // reads the first install= line.
                    File.AppendAllText(Path.Combine(full, prof.InstallMark), "\r\ninstall=" + id + "\r\n");
                    // The host records the id, and Uninstall later asks it whether the folder is
                    // this launcher's own.
                    host.SetOwnInstall(this, full, id);
                }
                SetDir(full);
                // Stops Activate from starting a second check; the job below already covers it.
                checkedOnce = true;
            }
            catch (Exception e) { Say("ติดตั้ง " + prof.Short, e.Message); return; }
            Fire();
            // Downloads regardless of auto-update, since the folder has just been prepared.
            StartJob(false, true);
        }

        private string InstallId(string d)
        {
            try
            {
                // Returns the trimmed text after the first line starting with install=. A missing
                // or unreadable file gives empty.
                foreach (string l in File.ReadAllLines(Path.Combine(d, prof.InstallMark)))
                    if (l.StartsWith("install=", StringComparison.Ordinal)) return l.Substring(8).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Runs the Updater on a background thread: manifest, then the files by size and sha256;
        /// what differs downloads when asked to, when auto-update is on or the game is not there
        /// yet, else it is left pending for the player's choice. The launcher's own files
        /// (K3.ProtectedFiles, this exe) are never replaced.
        /// </summary>
        private void StartJob(bool force, bool download)
        {
            // One job at a time, only with a folder, and none after Dispose.
            if (busy || dir.Length == 0 || disposed) return;
            // The folder is captured, so a folder change during the job does not redirect the
            // worker.
            string d = dir;
            busy = true; stopReq = 0; dlPhase = false;
            failed = false; skipped = false; cancelled = false; isError = false; pending = null;
            // Fixed at the start by whether the exe exists. It picks the download label over the
            // update label.
            installing = !GameFileThere(d);
            progress = 0; speed = ""; dl = DownloadCtl.DL_NONE;
            jobText = wText = "กำลังตรวจสอบอัปเดต...";
            wProgress = 0; wSpeed = "";
            // Files are fetched when asked for, when the exe is missing, or when auto-update is
            // on. Otherwise Done leaves them pending.
            bool get = download || installing || AutoUpdate;
            // Fired before the thread starts, so the card shows the checking state at once.
            Fire();
            new Thread(delegate() { Work(d, force, get); }) { IsBackground = true }.Start();
        }

        private void Work(string d, bool force, bool get)
        {
            Exception fail = null;
            List<PelraLio.FileEntry> need = null;
            PelraLio.Updater u = null;
            try
            {
                // A forced check deletes the Updater's cache file, so every file is hashed again.
                if (force) { try { File.Delete(Path.Combine(d, PelraLio.Updater.CACHE)); } catch { } }
                // With AutoDownload off, Run only builds the pending list; the download is started
                // explicitly below.
                u = new PelraLio.Updater(d, core.BaseUrls()) { AutoDownload = false, RelaunchAfterSelfUpdate = false,
                    // a manifest's "launcher" is the old launcher's build: this one updates through SelfUpdate
                    LauncherChannel = false, ManifestName = core.ManifestName, UserAgent = core.UserAgent };
                u.Status += OnStatus;
                u.Progress += OnProgress;
                u.Run();
                // Keep drops protected and out-of-folder entries before anything is downloaded or
                // shown.
                need = Keep(d, u.Pending);
                if (need.Count > 0 && get)
                {
                    dlPhase = true;
                    wProgress = 0;
                    lock (speedWin) speedWin.Clear();
                    // dl is set to running only while it is still none, so a state the UI has
                    // already set is kept.
                    Post(delegate { if (dl == DownloadCtl.DL_NONE) dl = DownloadCtl.DL_RUNNING; progress = 0; Fire(); });
                    // The filtered list replaces the Updater's own, so protected files are never
                    // fetched.
                    u.Pending = need;
                    u.DownloadPending();
                    // need becomes null after a download, so Done reports success instead of a
                    // pending update.
                    need = null;
                }
            }
            catch (Exception e) { fail = e; }
            // The manifest is taken even after a failure or cancel, so Done can apply what was
            // read.
            PelraLio.Manifest m = u == null ? null : u.Manifest;
            Post(delegate { Done(m, need, fail); });
        }

        private static List<PelraLio.FileEntry> Keep(string d, List<PelraLio.FileEntry> list)
        {
            List<PelraLio.FileEntry> keep = new List<PelraLio.FileEntry>();
            // A null list gives an empty result.
            if (list != null) foreach (PelraLio.FileEntry f in list) if (!Protected(Full(d, f.path))) keep.Add(f);
            return keep;
        }
        private static bool Protected(string full)
        {
            // A null path, meaning empty or outside the folder, counts as protected, so it is
            // never downloaded or deleted.
            return full == null || K3.ProtectedFiles.Contains(full) || string.Equals(full, K3.SelfExe, StringComparison.OrdinalIgnoreCase);
        }
        // The entry's place in the game folder, or null when its path leads outside it (as the Updater's).
        private static string Full(string d, string rel)
        {
            if (string.IsNullOrEmpty(rel)) return null;
            try
            {
                // The root always ends in one separator, so the prefix test below cannot match a
                // sibling folder.
                string root = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Both kinds of slash are turned into the platform separator before combining.
                string p = Path.GetFullPath(Path.Combine(root, rel.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
                // Example: folder C:\Game and path ..\x.dll resolve to C:\x.dll, which lacks the
                // C:\Game\ prefix, so the result is null.
                return p.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? p : null;
            }
            catch { return null; }
        }

        // The Updater's events come on the job's thread: a pause or cancel ends the job there
        // (the .part file stays for the next run), the rest is handed to the UI at most ten
        // times a second.
        private void OnStatus(string s)
        {
            // Throwing here unwinds Updater.Run or DownloadPending into Work's catch. Done then
            // reads stopReq to tell pause and cancel from failure.
            if (stopReq != 0) throw new OperationCanceledException();
            wText = s;
            Tell(false);
        }
        private void OnProgress(long done, long total)
        {
            if (stopReq != 0) throw new OperationCanceledException();
            // Example: 25 of 200 bytes gives 0.125.
            wProgress = (double)done / total;
            // Speed is shown only during the download phase.
            wSpeed = dlPhase ? Speed(done, total) : "";
            // The final event, where done reaches total, is always passed on so the bar ends full.
            Tell(done >= total);
        }
        private void Tell(bool now)
        {
            int t = Environment.TickCount;
            // Updates within 100 ms of the last are dropped. The unchecked difference survives
            // TickCount wrapping.
            if (!now && unchecked(t - lastTell) < 100) return;
            lastTell = t;
            // Copied now, so the callback shows this moment's values.
            string s = wText, sp = wSpeed; double p = wProgress;
            // Callbacks arriving after Done cleared busy are ignored, so they cannot overwrite the
            // final message.
            Post(delegate { if (!busy) return; jobText = s; progress = p; speed = sp; Fire(); });
        }
        private string Speed(long done, long total)
        {
            // The window is shared with Work's Clear, hence the lock.
            lock (speedWin) return PelraLio.LauncherForm.SpeedText(speedWin, done, total);
        }

        private void Done(PelraLio.Manifest m, List<PelraLio.FileEntry> need, Exception fail)
        {
            // busy is cleared first, so late Tell callbacks are ignored from here on.
            busy = false; speed = ""; dlPhase = false;
            // Only the Updater's manifest is at hand, so links and online_add keep their last
            // values.
            if (m != null) ApplyManifest(m, null);
            // Read and cleared together, so the next job starts clean.
            int stop = stopReq; stopReq = 0;
            Refresh();
            // A pause keeps the .part files; ResumeDownload starts a new job that picks them up.
            if (stop == STOP_PAUSE) { dl = DownloadCtl.DL_PAUSED; jobText = DownloadCtl.T_PAUSED; }
            else if (stop == STOP_CANCEL) { dl = DownloadCtl.DL_NONE; jobText = DownloadCtl.T_CANCELLED; progress = -1; cancelled = true; }
            else if (fail != null)
            {
                dl = DownloadCtl.DL_NONE; progress = -1; isError = true;
                // Tests the current folder.
                bool filesOk = GameFileThere(dir);
                // A failure is recoverable only when the old files are there to play with.
                failed = filesOk;
                jobText = "อัปเดตไม่สำเร็จ: " + K3.Clean(fail) + (filesOk ? "  (เข้าเกมด้วยไฟล์เดิมได้ หรือกด F5 เพื่อลองใหม่)" : "  (กด F5 เพื่อลองใหม่)");
            }
            else if (need != null && need.Count > 0)
            {
                dl = DownloadCtl.DL_NONE; progress = -1; pending = need;
                // Example: three different files totalling 12 MB are reported as three files with
                // their formatted size, and wait for the player's choice.
                jobText = "มีอัปเดตใหม่ " + need.Count + " ไฟล์ (" + ShellLogic.Fmt(PendingBytes) + ") ยังไม่ได้โหลด";
            }
            else
            {
                // A full bar marks a finished check.
                dl = DownloadCtl.DL_NONE; progress = 1;
                jobText = installed ? "ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว" : "ไม่พบไฟล์เกม " + GameExe + " กด F5 เพื่อตรวจไฟล์ใหม่";
                // No exe after a clean check means the manifest did not supply it, so this is
                // flagged as an error.
                isError = !installed;
            }
            Fire();
            // If the server state is still unknown, a poll runs now so the status line settles.
            if (online == null) Poll();
        }

        // ---- download strip ---------------------------------------------------------------------

        public void PauseDownload()
        {
            // Only a running download can pause; the checking phase cannot.
            if (dl != DownloadCtl.DL_RUNNING || !busy) return;
            // The job stops at the Updater's next status or progress event. DL_STOPPING shows
            // until Done.
            stopReq = STOP_PAUSE; dl = DownloadCtl.DL_STOPPING; jobText = DownloadCtl.T_PAUSING;
            Fire();
        }
        /// <summary>
        /// Continues from the .part files: the files are checked again (the cache makes that
        /// quick) and what is still missing downloads.
        /// </summary>
        public void ResumeDownload()
        {
            if (dl != DownloadCtl.DL_PAUSED || busy) return;
            dl = DownloadCtl.DL_NONE;
            // Passes download on, so the rest is fetched even with auto-update off.
            StartJob(false, true);
        }
        public void CancelDownload()
        {
            // A paused download has no job running, so cancelling just marks it here. The .part
            // files stay on disk.
            if (dl == DownloadCtl.DL_PAUSED && !busy) { dl = DownloadCtl.DL_NONE; jobText = DownloadCtl.T_CANCELLED; progress = -1; cancelled = true; Fire(); return; }
            // Otherwise cancelling needs a running download, as pausing does.
            if (dl != DownloadCtl.DL_RUNNING || !busy) return;
            stopReq = STOP_CANCEL; dl = DownloadCtl.DL_STOPPING; jobText = DownloadCtl.T_CANCELLING;
            Fire();
        }

        // ---- play -------------------------------------------------------------------------------

        public void Play()
        {
            if (busy) return;
            if (MaintBlocked)
            {
                // maint is non-null whenever MaintBlocked is true, so reading eta is sound here.
                Say("เซิร์ฟเวอร์ปิดปรับปรุง", "เซิร์ฟเวอร์ปิดปรับปรุงอยู่ เข้าเกมไม่ได้ในตอนนี้" + (maint.eta.Length > 0 ? "\n" + EtaText() : "") + "\n\nตัวเปิดเกมจะเปิดปุ่มเริ่มเกมให้เองเมื่อเซิร์ฟพร้อม");
                return;
            }
            if (!installed) { Say(prof.Title, "ไม่พบไฟล์เกม " + GameExe + "\nกด F5 เพื่อตรวจไฟล์ใหม่"); return; }
            // When the host owns prompts, no question is asked here and the game starts with the
            // current files.
            if (HasPendingUpdate && !host.OwnsPrompts)
            {
                int r = ShellUi.Ask(host.Owner, "มีอัปเดตใหม่ " + prof.Short,
                    "มีไฟล์อัปเดตใหม่ " + PendingCount + " ไฟล์ (" + ShellLogic.Fmt(PendingBytes) + ")\n\nต้องการอัปเดตตอนนี้หรือไม่?",
                    new[] { "อัปเดตเลย", "เข้าเกมโดยไม่อัปเดต", "ยกเลิก" }, 0, 2);
                // Answer 0 updates and answer 1 plays the old files through SkipUpdate; any other
                // answer does nothing.
                if (r == 0) UpdateNow();
                else if (r == 1) SkipUpdate();
                return;
            }
            string err = null;
            bool ok = false;
            // The starter gets the folder, the profile's token and whether the server was reached
            // through the tunnel. An exception becomes the error text.
            try { ok = prof.Starter.Start(dir, prof.Token(), viaWeb, out err); }
            catch (Exception e) { err = "เปิดเกมไม่ได้: " + e.Message; }
            if (!ok) { Say(prof.Title, string.IsNullOrEmpty(err) ? "เปิดเกมไม่ได้" : err); return; }
            // Only a successful start is reported to the host.
            host.GameStarted(this);
        }

        // ---- uninstall --------------------------------------------------------------------------

        /// <summary>
        /// The manifest's files, their .part debris and the launcher's state files in the game
        /// folder: nothing else there is the game's. The launcher's own files are kept.
        /// </summary>
        private List<string> Doomed(string root, out long size)
        {
            List<string> del = new List<string>();
            size = 0;
            List<PelraLio.FileEntry> list = files;
            // Before any manifest was applied, one is fetched on the calling thread.
            if (list == null) { PelraLio.Manifest m; try { ReadManifest(out m); if (m != null) list = m.files; } catch { } }
            // The launcher's own state files in the folder, which are deleted along with the game.
            List<string> names = new List<string> { PelraLio.Updater.CACHE, PelraLio.Updater.NEW_EXE, "launcher.log", "launcher_update.cmd", prof.InstallMark };
            // Each manifest path also adds its .part partial file.
            if (list != null) foreach (PelraLio.FileEntry e in list) { names.Add(e.path); names.Add(e.path + ".part"); }
            foreach (string n in names)
            {
                string f = Full(root, n);
                // Paths outside the folder, protected files, duplicates and files already gone are
                // skipped.
                if (f == null || Protected(f) || del.Contains(f) || !File.Exists(f)) continue;
                del.Add(f);
                // Only files from the name list add to the reported size.
                try { size += new FileInfo(f).Length; } catch { }
            }
            // Stray .part files are added from the top folder only, and their sizes are not
            // counted.
            try { foreach (string f in Directory.GetFiles(root, "*.part")) if (!del.Contains(f) && !Protected(f)) del.Add(f); } catch { }
            return del;
        }

        public string UninstallPreview()
        {
            if (dir.Length == 0) return "";
            long size;
            List<string> del = Doomed(dir, out size);
            // The preview counts the same files Uninstall would delete.
            return "ต้องการถอนการติดตั้ง " + prof.Title + " หรือไม่?\n\nจะลบไฟล์เกม " + del.Count + " ไฟล์ (" + ShellLogic.Fmt(size) + ") ในโฟลเดอร์\n  " + dir + "\nไฟล์อื่นของคุณในโฟลเดอร์นี้จะไม่ถูกลบ";
        }

        public void Uninstall()
        {
            if (busy) { Say("ถอนการติดตั้ง", "กำลังอัปเดตอยู่ กรุณารอให้เสร็จก่อน"); return; }
            string root = dir;
            if (root.Length == 0) return;
            // A running game exe anywhere under this folder blocks uninstall. Processes whose path
            // cannot be read are ignored.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe)))
            {
                string mm = null;
                try { mm = p.MainModule.FileName; } catch { }
                // The separator is added, so a folder named C:\Game2 does not match C:\Game.
                if (mm != null && mm.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                { Say("ถอนการติดตั้ง", "กรุณาปิดเกมก่อนถอนการติดตั้ง"); return; }
            }
            // Asked before Doomed's list is deleted, because the install mark holding the id is
            // one of those files.
            bool own = host.IsOwnInstall(this, root, InstallId(root));
            long size;
            List<string> del = Doomed(root, out size);
            int bad = 0;
            foreach (string f in del)
            {
                // Attributes are cleared so read-only files can be deleted. Each failure is
                // counted and the loop continues.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch { bad++; }
            }
            // Folders the game's files left empty go too, deepest first; the game folder itself
            // only when this launcher made it.
            List<string> dirs = new List<string>();
            // Collects every parent below root of each deleted file. For example, root\a\b\f.dat
            // adds root\a\b and root\a.
            foreach (string f in del) for (string d = Path.GetDirectoryName(f); d != null && d.Length > root.Length; d = Path.GetDirectoryName(d)) if (!dirs.Contains(d)) dirs.Add(d);
            // Longest path first, so a child folder empties before its parent is tried.
            dirs.Sort((a, b) => b.Length - a.Length);
            // The game folder itself comes last, after all its subfolders.
            if (own) dirs.Add(root);
            // Only folders that are now empty go; anything else the player keeps there stays.
            foreach (string d in dirs) { try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); } catch { } }
            // Clears the host's record of this folder.
            if (own) host.SetOwnInstall(this, root, null);
            // The session ends with no folder.
            SetDir("");
            Fire();
            Say("ถอนการติดตั้ง " + prof.Short, bad == 0 ? "ถอนการติดตั้งเรียบร้อยแล้ว ขอบคุณที่เล่น " + prof.Title
                : "ถอนการติดตั้งแล้ว แต่ลบไม่ได้ " + bad + " ไฟล์ (อาจถูกเปิดใช้อยู่) ลบเองได้ที่\n" + root);
        }

        // ---- report, GM, links ------------------------------------------------------------------

        public void Report() { QuavoRia.Report.Show(host.Owner, new EngineCore(prof, dir)); }

        /// <summary>
        /// The chief's unlock, as the old window's AskGmUnlock: the server checks the id, the
        /// unlock lasts for this run of the launcher.
        /// </summary>
        public void GmUnlock()
        {
            // A check already running makes further clicks do nothing.
            if (gmChecking) return;
            if (gmUnlocked) { Say("โหมด GM", "เปิดโหมด GM อยู่แล้ว (ใช้ได้จนกว่าจะปิดตัวเปิดเกมนี้)"); return; }
            string acc = "", pw = "";
            using (K3Dialog d = new K3Dialog("โหมด GM (ทีมงาน)", K3Icon.Question) { BodyWidth = 330 })
            {
                d.AddText("ใส่ไอดีและรหัสผ่าน GM เพื่อเข้าเกมระหว่างปิดปรับปรุง\nเซิร์ฟเวอร์เป็นผู้ตรวจสอบ ใช้ได้เฉพาะรอบนี้ของตัวเปิดเกม", null, Theme.Cream);
                d.AddText("ไอดี GM", K3.F(9f, FontStyle.Bold), Theme.Gold);
                // Both fields accept at most 21 characters.
                TextBox a = d.AddControl(new TextBox { Width = 330, MaxLength = 21, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, BorderStyle = BorderStyle.FixedSingle, Font = K3.F(10f) });
                d.AddText("รหัสผ่าน", K3.F(9f, FontStyle.Bold), Theme.Gold);
                TextBox p = d.AddControl(new TextBox { Width = 330, MaxLength = 21, UseSystemPasswordChar = true, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, BorderStyle = BorderStyle.FixedSingle, Font = K3.F(10f) });
                d.AddButton("ยืนยัน", DialogResult.OK, true);
                d.AddButton("ยกเลิก", DialogResult.Cancel, false);
                d.DefaultIndex = 0;
                // Text is read while the dialog closes, while its controls still exist; the using
                // disposes them right after.
                d.FormClosing += delegate { acc = a.Text.Trim(); pw = p.Text; };
                d.Shown += delegate { a.Focus(); };
                if (d.ShowFor(host.Owner) != DialogResult.OK) return;
            }
            // Both fields must be filled before anything is sent.
            if (acc.Length == 0 || pw.Length == 0) { Say("โหมด GM", "กรุณาใส่ไอดีและรหัสผ่าน GM"); return; }
            // The status line shows the GM check and Play stays off until it ends.
            gmChecking = true;
            Fire();
            new Thread(delegate()
            {
                string msg = ""; bool ok = false;
                // An exception from GmCheck gives a retry message.
                try { ok = GmCheck(acc, pw, out msg); } catch { msg = "ตรวจสอบไม่ได้ ลองใหม่อีกครั้ง"; }
                Post(delegate
                {
                    gmChecking = false;
                    // Only success sets the unlock; a failure leaves the earlier state.
                    if (ok) gmUnlocked = true;
                    Fire();
                    if (ok) Say("โหมด GM", "เปิดโหมด GM แล้ว\nปุ่มเริ่มเกมใช้ได้ระหว่างปิดปรับปรุง (เฉพาะรอบนี้ของตัวเปิดเกม)");
                    else Say("โหมด GM", msg + "\n\nยังไม่ได้ปลดล็อกอะไร");
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>As PelraLio.Program.GmUnlock, to the profile's ApiPath and MaintGmFile.</summary>
        internal bool GmCheck(string account, string password, out string message)
        {
            // Kept when no URL gives a usable answer.
            message = "ตรวจสอบไม่ได้ เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ ลองใหม่อีกครั้ง";
            // A test URL from K3MAINTGM_TEST is used only when it points at loopback.
            string probe = Environment.GetEnvironmentVariable("K3MAINTGM_TEST");
            List<string> urls = new List<string>();
            if (!string.IsNullOrEmpty(probe)) { try { if (new Uri(probe).IsLoopback) urls.Add(probe); } catch { } }
            if (urls.Count == 0) foreach (string r in core.SiteRoots(true)) urls.Add(r + prof.ApiPath + prof.MaintGmFile);
            // Form fields are percent-escaped; a null value becomes empty.
            byte[] post = Encoding.UTF8.GetBytes("account=" + Uri.EscapeDataString(account ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""));
            foreach (string u in urls)
            {
                try
                {
                    HttpWebRequest req = Req(u, core.UserAgent, 10000);
                    req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded";
                    // Redirects are not followed.
                    req.ContentLength = post.Length; req.AllowAutoRedirect = false;
                    using (Stream rs = req.GetRequestStream()) rs.Write(post, 0, post.Length);
                    string txt;
                    try { using (WebResponse h = req.GetResponse()) txt = Text(h); }
                    catch (WebException we) { if (we.Response == null) throw; txt = Text(we.Response); }
                    Dictionary<string, object> o = Json.Parse(txt) as Dictionary<string, object>;
                    // A body without a boolean ok is skipped, and the next URL is tried.
                    if (o == null || Json.Get(o, "ok") as bool? == null) continue;
                    string msg = K3.Clip(Json.Str(o, "msg"), 200);
                    if ((bool)Json.Get(o, "ok")) { message = msg; return true; }
                    // A rejection with no message gets a default text.
                    message = msg.Length > 0 ? msg : "ไอดีหรือรหัสผ่านไม่ถูกต้อง หรือไม่ใช่ไอดี GM";
                    return false;
                }
                catch { }
            }
            // Every URL failed or answered without ok, so the connection message stays.
            return false;
        }

        // Web pages come from the first HTTPS root; without one, from the base URL's root.
        private string WebRoot()
        {
            List<string> roots = core.SiteRoots(true);
            foreach (string r in roots) if (r.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return r;
            // No roots at all gives empty, and RegisterUrl is then empty too.
            return roots.Count > 0 ? roots[0] : "";
        }
        private string WebBase()
        {
            // Unlike WebRoot, this keeps the whole base URL, path included.
            foreach (string b in core.BaseUrls()) if (b.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return b;
            return core.BaseUrl();
        }

        /// <summary>
        /// The patch page is the profile's decoded EncPatch appended to the web base.
        /// </summary>
        public void OpenPatchPage() { OpenUrl(WebBase() + prof.Decode(prof.EncPatch)); }
        public void OpenUrl(string url)
        {
            // An empty URL opens nothing.
            if (string.IsNullOrEmpty(url)) return;
            // A failure reaches the caller, which logs it and tells the user.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        /// <summary>The manifest's link for key ("page", "group", "trade", "donate"), or "".</summary>
        public string LinkUrl(string key)
        {
            string u;
            // A null key or a key missing from the last manifest's links gives empty. Lookups
            // ignore case.
            return key != null && links.TryGetValue(key, out u) ? u ?? "" : "";
        }
    }
}
