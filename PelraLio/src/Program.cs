using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelraLio {
    internal static class Program {
        public const int VERSION = 30;
        public const string USER_AGENT = "K3L/30";
        public const string EXE_NAME = "3K-Classic.exe";
        public const string INSTALL_MARK = "3K-Classic.install";

        // default server, obfuscated so the first mirror is not a plain-text URL in the binary
        private static string S(byte[] a) { var b = new byte[a.Length]; for (int i = 0; i < a.Length; i++) b[i] = (byte)(a[i] ^ K[i % K.Length] ^ (i * 31 + 109)); return Encoding.UTF8.GetString(b); }
        public static string DefaultBase { get { return S(E_BASE); } }
        public static string DefaultHost { get { try { return new Uri(DefaultBase).Host; } catch { return ""; } } }
        public static string ManifestName { get { return S(E_MANIFEST); } }

        [STAThread]
        private static int Main(string[] args) {
            // With this off, POSTs such as the GM unlock send their body at once instead of first
            // waiting for a 100-continue reply.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 8;
            // This has to run before the first web request so that every connection, including the
            // nogui updater run, can use TLS 1.1 and 1.2.
            EnableTls();
            Args = args;
            // A --pvp-watch argument anywhere on the line wins over every other mode, even
            // --nogui, and the process exits with Pvp.Watch's return code before any UI setup.
            foreach (var a in args) if (a.StartsWith("--pvp-watch=", StringComparison.OrdinalIgnoreCase)) return Pvp.Watch(args);
            bool nogui = Array.IndexOf(args, "--nogui") >= 0;
            if (nogui) {
                var log = new StringBuilder();
                // Headless run: no relaunch after a self-update, and downloads start only when
                // launcher.ini has auto=1.
                var u = new Updater(Dir, BaseUrls()) { RelaunchAfterSelfUpdate = false, AutoDownload = AutoUpdate() };
                // Status can fire from more than one thread, hence the lock; every line is
                // scrubbed before it reaches the log.
                u.Status += s => { lock (log) log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + Scrub(s)); };
                int rc = 0;
                try {
                    u.Run();
                    log.AppendLine(u.SelfUpdatePending ? "RESULT self-update" : u.Pending != null ? "RESULT choice " + u.Pending.Count + " files " + u.PendingBytes + " bytes" : "RESULT ok");
                } catch (Exception e) { log.AppendLine("RESULT error: " + Clean(e)); rc = 1; }
                // launcher.log is overwritten on each run, so it only ever holds the last result;
                // exit code 1 means the update run threw.
                File.WriteAllText(Path.Combine(Dir, "launcher.log"), log.ToString(), Encoding.UTF8);
                return rc;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With CatchException, exceptions inside the message loop go to ThreadException and do
            // not escape Application.Run; the catch around Run below mostly sees failures raised
            // while the form is being constructed.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Compatibility fixes discovered from a user crash:
            //  - some Windows installs fail Font('Tahoma', ..., Regular);
            //    --fontfail / --fontfamily let us reproduce and validate that.
            Application.ThreadException += (o, ev) => { if (IsFontError(ev.Exception)) FontSafeMode = true; CrashLog("ui", ev.Exception); };
            // ExceptionObject may not be an Exception, and CrashLog then writes "(no exception)".
            AppDomain.CurrentDomain.UnhandledException += (o, ev) => CrashLog("fatal", ev.ExceptionObject as Exception);
            // These are parsed before any form or font is built so that the reproduction seam is
            // already in place for the first font. Prefix lengths: "--fontfail=" is 11 characters
            // and "--fontfamily=" is 13.
            foreach (var a in args) {
                if (string.Equals(a, "--fontfail", StringComparison.OrdinalIgnoreCase)) FontFail = new[] { "Tahoma", "Arial" };
                else if (a.StartsWith("--fontfail=", StringComparison.OrdinalIgnoreCase)) FontFail = a.Substring(11).Split(',');
                else if (a.StartsWith("--fontfamily=", StringComparison.OrdinalIgnoreCase)) FontFamilies[0] = a.Substring(13);
            }
            foreach (var a in args) {
                if (a.StartsWith("--refresh-icons=", StringComparison.OrdinalIgnoreCase)) {
                    // Folder paths are separated by ';', and empty entries are dropped.
                    var dirs = new List<string>(a.Substring(16).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    int n = LauncherForm.RefreshIcons(dirs);
                    File.WriteAllText(Path.Combine(Dir, "launcher.log"), "RESULT icons " + n + "\r\n");
                    return 0;
                }
            }
            // "--make-gmtest=" is 14 characters; the rest is handed to GmTestFolder.Cli.
            foreach (var a in args) if (a.StartsWith("--make-gmtest=", StringComparison.OrdinalIgnoreCase))
                return GmTestFolder.Cli(a.Substring(14));
            // Hidden tester/admin report form: --report-ui opens the window,
            // --report-test sends a test report (both only when K3REPORT_URL is set).
            if (args.Length > 0 && args[0] == "--report-ui" && Environment.GetEnvironmentVariable("K3REPORT_URL") != null) {
                Application.EnableVisualStyles();
                Report.Show(null);
                return 0;
            }
            if (args.Length > 0 && args[0] == "--report-test" && Environment.GetEnvironmentVariable("K3REPORT_URL") != null) {
                string err;
                // Without a second argument the report is sent with "O".
                string id = Report.Send(args.Length > 1 ? args[1] : "O", "test", "report test", out err);
                File.WriteAllText(Path.Combine(Dir, "report_test.txt"), id != null ? id : "FAILED " + err, Encoding.UTF8);
                return 0;
            }
            // "--start-test=" is 13 characters.
            foreach (var a in args) if (a.StartsWith("--start-test=", StringComparison.OrdinalIgnoreCase))
                return Pvp.StartTest(a.Substring(13));
            if (Array.IndexOf(args, "--pvp-probe") >= 0) {
                var p = ReadPvp();
                // A null reading is logged as unknown, the same case in which the client card
                // shows waiting.
                File.WriteAllText(Path.Combine(Dir, "launcher.log"), (p == null ? "RESULT pvp unknown (card shows waiting)" : "RESULT pvp open=" + p.open + " msg=" + p.msg) + "\r\n", Encoding.UTF8);
                return 0;
            }
            if (Array.IndexOf(args, "--maint-probe") >= 0) {
                // Makes K3MAINT_TEST / K3MAINTGM_TEST tests reproducible: also run the GM check so
                // the chief password path and a wrong-password line have something to look at.
                var m = ReadMaint();
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(m == null ? "RESULT maint unknown (normal)" : "RESULT maint on=" + m.on + " message=" + m.message + " eta=" + m.eta);
                string gm = Environment.GetEnvironmentVariable("K3GM_PROBE");   // "account:password"
                // The value is split at the first colon, so a password may itself contain colons;
                // an empty account (colon first) skips the GM check.
                if (!string.IsNullOrEmpty(gm) && gm.IndexOf(':') > 0) {
                    string gmMsg; bool gmOk = GmUnlock(gm.Substring(0, gm.IndexOf(':')), gm.Substring(gm.IndexOf(':') + 1), out gmMsg);
                    sb.AppendLine("RESULT gm ok=" + gmOk + " msg=" + gmMsg);
                }
                File.WriteAllText(Path.Combine(Dir, "launcher.log"), sb.ToString(), Encoding.UTF8);
                return 0;
            }
            foreach (var a in args) {
                if (a.StartsWith("--preview=", StringComparison.OrdinalIgnoreCase)) {
                    string news = null;
                    // "--preview-news=" is 15 characters and "--preview=" is 10; if --preview-news
                    // is given more than once, the last one wins.
                    foreach (var n in args) if (n.StartsWith("--preview-news=", StringComparison.OrdinalIgnoreCase)) news = n.Substring(15);
                    return LauncherForm.RenderPreview(a.Substring(10), Array.IndexOf(args, "--preview-test") >= 0, news,
                        Array.IndexOf(args, "--preview-update") >= 0);
                }
            }
            // At most two tries. If the first failure is font-related, the form is built again in
            // FontSafeMode. Any other error, or a second failure, shows one dialog and the
            // launcher exits.
            for (int attempt = 0; attempt < 2; attempt++) {
                try { Application.Run(new LauncherForm()); break; }
                catch (Exception ex) {
                    CrashLog("main", ex);
                    if (attempt == 0 && IsFontError(ex)) { FontSafeMode = true; continue; }
                    K3Dialog.Say(null, "ตัวเปิดเกมเกิดข้อผิดพลาด กรุณาเปิดใหม่อีกครั้ง" +
                        "\n\nถ้ายังเป็นอยู่ ส่งไฟล์ launcher_crash.log ในโฟลเดอร์เกมให้ทีมงาน", "3K-Classic", K3Icon.Warn);
                    break;
                }
            }
            return 0;
        }
        /// <summary>
        /// Written from exception handlers and read during font construction on other threads, so
        /// it is volatile.
        /// </summary>
        public static volatile bool FontSafeMode;
        private static readonly Dictionary<string, bool> crashSeen = new Dictionary<string, bool>();
        public static void CrashLog(string where, Exception e) {
            try {
                string sig = where + "|" + (e == null ? "" : e.GetType().FullName + "|" + e.Message);
                // A failure is logged once per process for each combination of place, exception
                // type and message. The set is never cleared, and the check runs under the lock
                // before the file write.
                lock (crashSeen) { if (crashSeen.ContainsKey(sig)) return; crashSeen[sig] = true; }
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + VERSION + " [" + where + "] " +
                    Environment.OSVersion + " .NET " + Environment.Version + "\r\n" + Scrub(e == null ? "(no exception)" : e.ToString()) + "\r\n\r\n";
                File.AppendAllText(Path.Combine(Dir, "launcher_crash.log"), line, Encoding.UTF8);
            } catch { }
        }
        public static bool IsFontError(Exception e) {
            // The whole InnerException chain is walked. Any message containing "Font" or "style"
            // in any case counts, and so does a stack trace passing through System.Drawing.Font.
            for (; e != null; e = e.InnerException) {
                string m = e.Message ?? "";
                if (m.IndexOf("Font", StringComparison.OrdinalIgnoreCase) >= 0 || m.IndexOf("style", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (e.StackTrace != null && e.StackTrace.IndexOf("System.Drawing.Font", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
        private static void FontNote(string what, Exception e) {
            // Only the first font fallback of a process leaves a breadcrumb; later ones are
            // silent.
            if (fontNoted) return; fontNoted = true;
            CrashLog("font", new Exception(what + " -> fallback font used (no crash)", e));
        }
        private static bool fontNoted;

        // ---- Bulletproof font construction -----------------------------------
        // On some Windows installs Font('Tahoma', ...) with a missing Regular style
        // throws ArgumentException and the launcher dies on first run.
        // Everything goes through here; a missing family or style is substituted
        // silently and a small breadcrumb is written once, never a dialog.
        private static readonly string[] FontFamilies = { "Tahoma", "Microsoft Sans Serif", "Arial" };
        private static readonly FontStyle[] StyleOrder = { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic };
        public static string[] FontFail = new string[0];   // --fontfail reproduction seam

        private static FontFamily OpenFamily(string name) {
            // Names are trimmed and compared case-insensitively. It throws the same exception type
            // a real broken install does, so the fallback path being exercised is the real one.
            foreach (var bad in FontFail) if (string.Equals(bad.Trim(), name, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Font '" + name + "' does not support style 'Regular'.");
            return new FontFamily(name);
        }
        // Returns the requested style if the family supports it, else the first
        // style it does support (when allowed). got = style actually used.
        private static bool PickStyle(FontFamily fam, FontStyle style, bool anyStyle, out FontStyle got) {
            got = style;
            if (Works(fam, style)) return true;
            if (anyStyle) foreach (var s in StyleOrder) if (Works(fam, s)) { got = s; return true; }
            return false;
        }
        private static bool Works(FontFamily fam, FontStyle style) {
            try {
                if (!fam.IsStyleAvailable(style)) return false;
                // IsStyleAvailable alone is not trusted: a 9pt font is actually built and disposed
                // to prove that the style works.
                using (new Font(fam, 9f, style)) return true;
            } catch { return false; }
        }
        // Resolve a family: names -> generic sans -> the system default font's
        // own family. got = safe style.
        public static FontFamily SafeFamily(string want, FontStyle style, out FontStyle got) {
            var names = new List<string>();
            // In FontSafeMode every named family is skipped and resolution goes straight to the
            // generic families.
            if (!FontSafeMode) {
                if (!string.IsNullOrEmpty(want)) names.Add(want);
                names.AddRange(FontFamilies);
            }
            // Pass 0 wants the exact style in every name before pass 1 accepts a substitute style.
            // Example: Bold wanted, Tahoma has no Bold and Arial has it, so Arial Bold wins over
            // Tahoma Regular.
            for (int pass = 0; pass < 2; pass++) foreach (var n in names) {
                FontFamily fam = null;
                try {
                    fam = OpenFamily(n);
                    FontStyle s;
                    if (PickStyle(fam, style, pass == 1, out s)) { got = s; return fam; }
                    // A rejected family is disposed here; a returned family belongs to the caller.
                    fam.Dispose(); fam = null;
                } catch (Exception ex) { try { if (fam != null) fam.Dispose(); } catch { } FontNote("font family '" + n + "' " + style, ex); }
            }
            for (int pass = 0; pass < 2; pass++) try {
                // Generic families are valid on every Windows; the last resort is
                // the system default font's own family.
                FontFamily g = pass == 0 ? FontFamily.GenericSansSerif : SystemFonts.DefaultFont.FontFamily;
                FontStyle s;
                if (PickStyle(g, style, true, out s)) { got = s; return g; }
            } catch { }
            // Null means no family worked; got is then just the requested style.
            got = style; return null;
        }

        /// <summary>
        /// This never throws. The last resorts ignore the requested family, and the final
        /// SystemFonts/Control default also ignores size and style. The caller owns the returned
        /// Font.
        /// </summary>
        public static Font SafeFont(string family, float size, FontStyle style) {
            try {
                FontStyle got;
                FontFamily fam = SafeFamily(family, style, out got);
                // The family is disposed once the Font has been built from its name, so the Font
                // holds no reference to the disposed family.
                if (fam != null) using (fam) return new Font(fam.Name, size, got);
            } catch (Exception ex) { FontNote("font " + family + " " + size + " " + style, ex); }
            // Never throw, never show a dialog. The metrics are intact, only the face differs.
            try { return new Font(SystemFonts.DefaultFont.FontFamily, size, style); }
            catch { }
            try { return SystemFonts.DefaultFont; } catch { }
            return Control.DefaultFont;
        }
        /// <summary>
        /// FontFamilies[0] is the family --fontfamily replaces, so these overloads follow that
        /// switch.
        /// </summary>
        public static Font F(float size)            { return SafeFont(FontFamilies[0], size, FontStyle.Regular); }
        public static Font F(float size, FontStyle style) { return SafeFont(FontFamilies[0], size, style); }
        // Safer replacement for `new Font(base, style)` where the base face may
        // not support the requested style: keeps the caller's face if it can,
        // otherwise falls back through SafeFamily.
        public static Font F(Font b, FontStyle style) {
            // In FontSafeMode the caller's face is not even tried.
            if (!FontSafeMode) {
                try { if (b.FontFamily.IsStyleAvailable(style)) return new Font(b, style); } catch { }
            }
            // If the base font can't be read, size falls back to 9 and a null family makes
            // SafeFamily skip straight to the built-in list.
            string fam = null; float size = 9f;
            try { fam = b.FontFamily.Name; size = b.Size; } catch { }
            return SafeFont(fam, size, style);
        }

        /// <summary>
        /// Logs and launcher.ini live next to the executable, not in the current directory.
        /// </summary>
        public static string Dir { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }

        /// <summary>
        /// Tester override from launcher.ini. The key is obfuscated so it is not readable
        /// plain text in the binary. Only an http(s) URL whose host is the default (or
        /// loopback, for local tests) is honoured - a random server cannot hijack clients.
        /// </summary>
        public static string BaseUrl() {
            string k = Ini(S(E_TESTKEY));
            if (!string.IsNullOrEmpty(k)) {
                if (!k.EndsWith("/")) k += "/";
                try {
                    var u = new Uri(k);
                    // Anything that is not http(s), or whose host is neither the default host nor
                    // loopback, falls back to DefaultBase without any message.
                    if ((u.Scheme == "http" || u.Scheme == "https") && (u.IsLoopback || string.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase))) return k;
                } catch { }
            }
            return DefaultBase;
        }

        /// <summary>Read a launcher.ini key. Returns null when absent.</summary>
        public static string Ini(string key) {
            try {
                string path = Path.Combine(Dir, "launcher.ini");
                if (File.Exists(path)) foreach (var line in File.ReadAllLines(path)) {
                    // Lines without '=', or starting with it, are skipped; the first matching key
                    // wins, with case-insensitive comparison on the trimmed key, and its value is
                    // trimmed.
                    string t = line.Trim(); int i = t.IndexOf('=');
                    if (i > 0 && string.Equals(t.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase)) return t.Substring(i + 1).Trim();
                }
            } catch { }
            return null;
        }
        /// <summary>Write (or replace) one key in launcher.ini, keeping every other key.</summary>
        public static bool SetIni(string key, string value) {
            try {
                string path = Path.Combine(Dir, "launcher.ini");
                var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
                bool done = false;
                for (int i = 0; i < lines.Count; i++) {
                    string t = lines[i].Trim(); int e = t.IndexOf('=');
                    if (e > 0 && string.Equals(t.Substring(0, e).Trim(), key, StringComparison.OrdinalIgnoreCase)) {
                        // The first occurrence is replaced in place and later duplicates are
                        // removed; the i-- keeps the line after a removal from being skipped.
                        if (!done) { lines[i] = key + "=" + value; done = true; } else { lines.RemoveAt(i); i--; }
                    }
                }
                if (!done) lines.Add(key + "=" + value);
                // The whole file is rewritten, and any I/O failure returns false.
                File.WriteAllLines(path, lines.ToArray());
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Automatic download of updates. Only on when launcher.ini has "auto=1".
        /// </summary>
        public static bool AutoUpdate() { return Ini("auto") == "1"; }

        // Web pages come from the first HTTPS mirror; without one, from the base URL.
        public static string WebBase() { foreach (var a in E_MIRRORS) { string t = S(a); if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return t; } return BaseUrl(); }
        public static string WebRoot() { try { var u = new Uri(WebBase()); return u.Scheme + "://" + u.Authority + "/"; } catch { return SiteRoot(); } }
        public static string PatchPage() { return WebBase() + S(E_PATCH); }
        /// <summary>Rewrites a link on the default host to the web root, keeping path,
        /// query and fragment. Any other link is returned unchanged.</summary>
        public static string WebLink(string url) {
            try { var u = new Uri(url); if ((u.Scheme == "http" || u.Scheme == "https") && string.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase)) { var w = new Uri(WebRoot()); return w.Scheme + "://" + w.Authority + u.PathAndQuery + u.Fragment; } } catch { }
            return url;
        }
        public static string SiteRoot() { try { var u = new Uri(BaseUrl()); return u.Scheme + "://" + u.Authority + "/"; } catch { return ""; } }

        /// <summary>
        /// Can the client reach the game login tunnel? A websocket upgrade to the first
        /// plain-HTTP mirror, tried twice; false means both attempts failed.
        /// </summary>
        public static bool TunnelReachable(int port) { for (int a = 0; a < 2; a++) if (TunnelOnce(port)) return true; return false; }
        /// <summary>
        /// Always port 80 on the first plain-HTTP mirror, with the game port carried in the path
        /// /k3t/&lt;port&gt;; connect waits 6 s and each read 5 s.
        /// </summary>
        private static bool TunnelOnce(int port) {
            try {
                string host = null;
                foreach (var a in E_MIRRORS) { var u = new Uri(S(a)); if (u.Scheme == "http") { host = u.Host; break; } }
                if (string.IsNullOrEmpty(host)) return false;
                using (var c = new TcpClient()) {
                    var r = c.BeginConnect(host, 80, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(6000) || !c.Connected) return false;
                    c.ReceiveTimeout = 5000;
                    var ns = c.GetStream();
                    var req = Encoding.ASCII.GetBytes("GET /k3t/" + port + " HTTP/1.1\r\nHost: " + host + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\r\nSec-WebSocket-Version: 13\r\nUser-Agent: " + USER_AGENT + "\r\n\r\n");
                    ns.Write(req, 0, req.Length);
                    // "HTTP/1.1 101" is exactly 12 bytes. A shorter reply, another status, or an
                    // HTTP/1.0 reply gives false.
                    var buf = new byte[12]; int got = 0, n;
                    while (got < buf.Length && (n = ns.Read(buf, got, buf.Length - got)) > 0) got += n;
                    return Encoding.ASCII.GetString(buf, 0, got).StartsWith("HTTP/1.1 101");
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Players online, from the first site root whose status answer is readable.
        /// -1 when the server is offline or the counter is unavailable.
        /// </summary>
        public static int PlayersOnline() {
            var roots = new List<string>();
            // Base URLs are reduced to scheme and authority and de-duplicated, so several paths on
            // one host are asked only once.
            foreach (var b in BaseUrls()) { try { var u = new Uri(b); var r = u.Scheme + "://" + u.Authority + "/"; if (!roots.Contains(r)) roots.Add(r); } catch { } }
            foreach (var r in roots) {
                try {
                    // The ticks query and NoCacheNoStore together keep a cached status from being
                    // shown.
                    var req = (HttpWebRequest)WebRequest.Create(r + "api/status.php?t=" + DateTime.UtcNow.Ticks);
                    req.Timeout = 6000; req.ReadWriteTimeout = 6000; req.UserAgent = USER_AGENT;
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    string txt;
                    using (var h = req.GetResponse()) using (var sr = new StreamReader(h.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd();
                    var o = Json.Parse(txt) as Dictionary<string, object>;
                    // An answer lacking a bool "online" or a numeric "players" moves on to the
                    // next root instead of ending the search.
                    if (o == null || Json.Get(o, "online") as bool? == null || Json.Get(o, "players") as double? == null) continue;
                    // Offline is a reading, not a guess; -1 remains "counter unavailable".
                    if (!(bool)Json.Get(o, "online")) return -1;
                    double v = (double)Json.Get(o, "players");
                    // Counts outside 0..99999 read as unavailable; fractions truncate, e.g. 12.7
                    // gives 12.
                    return v >= 0 && v < 100000 ? (int)v : -1;
                } catch { }
            }
            return -1;
        }

        /// <param name="httpsFirst">The HTTPS mirrors come before the base URLs.
        /// Manifest/version keep the fixed order (httpsFirst=false).</param>
        public static List<string> SiteRoots(bool httpsFirst) {
            var list = new List<string>();
            var urls = new List<string>(BaseUrls());
            // HTTPS mirrors go in front; de-duplication keeps the first occurrence of a root, so
            // insertion order sets the try order.
            if (httpsFirst) { var edges = new List<string>(); foreach (var m in MirrorRoots()) if (m.StartsWith("https", StringComparison.OrdinalIgnoreCase)) edges.Add(m); urls.InsertRange(0, edges); }
            foreach (var b in urls) {
                try { var u = new Uri(b); string r = u.Scheme + "://" + u.Authority + "/"; if (!list.Contains(r)) list.Add(r); } catch { }
            }
            return list;
        }

        /// <summary>Trims a server text (no carriage returns) and cuts it to n characters.</summary>
        private static string Clip(string s, int n) { s = (s ?? "").Replace("\r", "").Trim(); return s.Length > n ? s.Substring(0, n) : s; }

        public class MaintState { public bool on; public string message = ""; public string eta = ""; }
        /// <summary>Whether a scheduled server break is on, and what to tell whoever opened the
        /// launcher. A loopback test URL from K3MAINT_TEST first, else each site root.
        /// Null: unknown, and the normal card stands.</summary>
        public static MaintState ReadMaint() {
            string probe = Environment.GetEnvironmentVariable("K3MAINT_TEST");
            var urls = new List<string>();
            // A non-loopback value is ignored and the live roots are used instead.
            if (!string.IsNullOrEmpty(probe)) { try { if (new Uri(probe).IsLoopback) urls.Add(probe); } catch { } }
            if (urls.Count == 0) foreach (var r in SiteRoots(false)) urls.Add(r + "api/maint.php");
            foreach (var u in urls) {
                try {
                    var req = (HttpWebRequest)WebRequest.Create(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                    req.Timeout = 6000; req.ReadWriteTimeout = 6000; req.UserAgent = USER_AGENT;
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    string txt;
                    using (var h = req.GetResponse()) using (var sr = new StreamReader(h.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd();
                    var o = Json.Parse(txt) as Dictionary<string, object>;
                    // Only the first answer with a bool "on" counts; network errors and malformed
                    // answers try the next URL.
                    if (o == null || Json.Get(o, "on") as bool? == null) continue;
                    return new MaintState { on = (bool)Json.Get(o, "on"), message = Clip(Json.Str(o, "message"), 300), eta = Clip(Json.Str(o, "eta"), 80) };
                } catch { }
            }
            return null;
        }
        public class PvpState { public bool open; public string msg = ""; }
        /// <summary>Whether the Open PK flag is on. Same two-step shape as
        /// ReadMaint(); null means unknown and the client card must show WAITING.</summary>
        public static PvpState ReadPvp() {
            string probe = Environment.GetEnvironmentVariable("K3PVP_TEST");
            var urls = new List<string>();
            if (!string.IsNullOrEmpty(probe)) { try { if (new Uri(probe).IsLoopback) urls.Add(probe); } catch { } }
            if (urls.Count == 0) foreach (var r in SiteRoots(false)) urls.Add(r + "api/pvp.json");
            foreach (var u in urls) {
                try {
                    var req = (HttpWebRequest)WebRequest.Create(u + (u.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
                    req.Timeout = 6000; req.ReadWriteTimeout = 6000; req.UserAgent = USER_AGENT;
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    string txt;
                    using (var h = req.GetResponse()) using (var sr = new StreamReader(h.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd();
                    // Trim does not remove U+FEFF, so a leading byte-order mark is stripped
                    // separately before parsing.
                    var o = Json.Parse(txt.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
                    if (o == null || Json.Get(o, "open") as bool? == null) continue;
                    return new PvpState { open = (bool)Json.Get(o, "open"), msg = Clip(Json.Str(o, "msg"), 120) };
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Chief unlock. POSTs the typed id+password to maintgm.php and returns true only
        /// on ok=true. The password is never stored or retried in a loop: one attempt per call.
        /// </summary>
        public static bool GmUnlock(string account, string password, out string message) {
            // This message stays if no URL gives an answer with a bool "ok".
            message = "ตรวจสอบไม่ได้ เชื่อมต่อเซิร์ฟเวอร์ไม่ได้ ลองใหม่อีกครั้ง";
            string probe = Environment.GetEnvironmentVariable("K3MAINTGM_TEST");
            var urls = new List<string>();
            if (!string.IsNullOrEmpty(probe)) { try { if (new Uri(probe).IsLoopback) urls.Add(probe); } catch { } }
            // HTTPS mirrors are tried first for the credentials.
            if (urls.Count == 0) foreach (var r in SiteRoots(true)) urls.Add(r + "api/maintgm.php");
            // The body is encoded once and reused for every URL; a null account or password is
            // sent as empty.
            var post = Encoding.UTF8.GetBytes("account=" + Uri.EscapeDataString(account ?? "") + "&password=" + Uri.EscapeDataString(password ?? ""));
            foreach (var u in urls) {
                try {
                    var req = (HttpWebRequest)WebRequest.Create(u);
                    req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = post.Length; req.Timeout = 10000; req.ReadWriteTimeout = 10000;
                    // Redirects are not followed, so the credentials are never re-sent to another
                    // location; a redirect's body is parsed like any other answer.
                    req.UserAgent = USER_AGENT; req.AllowAutoRedirect = false;
                    req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    using (var rs = req.GetRequestStream()) rs.Write(post, 0, post.Length);
                    string txt;
                    try { using (var h = req.GetResponse()) using (var sr = new StreamReader(h.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd(); }
                    catch (WebException we) { if (we.Response == null) throw; using (var sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd(); }
                    var o = Json.Parse(txt) as Dictionary<string, object>;
                    if (o == null || Json.Get(o, "ok") as bool? == null) continue;
                    string msg = Clip(Json.Str(o, "msg"), 200);
                    if ((bool)Json.Get(o, "ok")) { message = msg; return true; }
                    // A definite rejection ends the search at once; no further URL is tried.
                    message = msg.Length > 0 ? msg : "ไอดีหรือรหัสผ่านไม่ถูกต้อง หรือไม่ใช่ไอดี GM";
                    return false;
                } catch { }
            }
            return false;
        }

        /// <summary>Ordered root URLs (game path on each), deduplicated.</summary>
        public static List<string> BaseUrls() {
            var list = new List<string> { BaseUrl() };
            // Mirrors are appended only when the base is the default; any other accepted base is
            // used alone unless it is the test path below.
            if (string.Equals(list[0], DefaultBase, StringComparison.OrdinalIgnoreCase)) {
                foreach (var ob in E_MIRRORS) { string m = S(ob); if (!list.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) list.Add(m); }
            } else {
                // A tester URL under /launcher_test/ on our own host (or loopback) gets the
                // same mirror failover as the live path, plain mirrors first.
                try {
                    var u = new Uri(list[0]);
                    // The path must be exactly /launcher_test/, and every mirror root is given
                    // that same path.
                    bool testPath = string.Equals(u.AbsolutePath, "/launcher_test/", StringComparison.OrdinalIgnoreCase);
                    if (testPath && (string.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase) || u.IsLoopback)) {
                        var swap = new List<string>();
                        foreach (var m in MirrorRoots()) { var mu = new Uri(m); swap.Add(mu.Scheme + "://" + mu.Authority + u.AbsolutePath); }
                        // Plain http sorts ahead of https. List.Sort is not stable, so order
                        // within one scheme is not guaranteed.
                        swap.Sort((a, b) => (a.StartsWith("https") ? 1 : 0) - (b.StartsWith("https") ? 1 : 0));
                        foreach (var m in swap) if (!list.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) list.Add(m);
                    }
                } catch { }
            }
            return list;
        }

        private static List<string> MirrorRoots() {
            var list = new List<string>();
            string test = Environment.GetEnvironmentVariable("K3MIRROR_TEST");
            // Semicolon-separated, and only loopback entries are kept; if none remain, the
            // built-in mirrors are used.
            if (!string.IsNullOrEmpty(test)) { foreach (var m in test.Split(';')) { try { var u = new Uri(m.Trim()); if (u.IsLoopback) list.Add(m.Trim()); } catch { } } if (list.Count > 0) return list; }
            foreach (var ob in E_MIRRORS) list.Add(S(ob));
            return list;
        }

        /// <summary>Which host the client connects to for the game TCP socket: the base URL's
        /// host when it is a literal IP address, otherwise the default host.</summary>
        public static string GameHost() {
            try {
                string h = new Uri(BaseUrl()).Host;
                IPAddress ip;
                if (IPAddress.TryParse(h, out ip)) return h;
            } catch { }
            return DefaultHost;
        }

        /// <summary>Shortest useful network explanation for the card. Never a URL: this text lands on a
        /// screen the tester sees, so it has to describe the failure without naming the server.</summary>
        public static string Clean(Exception e) {
            // An HTTP error shows only its number, e.g. 503.
            var we = e as WebException; if (we != null) { var r = we.Response as HttpWebResponse; if (r != null) return "เซิร์ฟเวอร์ตอบกลับผิดพลาด (" + (int)r.StatusCode + ")"; switch (we.Status) {
                    case WebExceptionStatus.Timeout: return "หมดเวลาเชื่อมต่อ";
                    case WebExceptionStatus.ConnectFailure: return "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้";
                    case WebExceptionStatus.NameResolutionFailure: case WebExceptionStatus.ProxyNameResolutionFailure: return "หาเซิร์ฟเวอร์ไม่เจอ (ตรวจอินเทอร์เน็ต)";
                    case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure: case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.KeepAliveFailure: return "การเชื่อมต่อหลุด";
                    case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: return "เชื่อมต่อแบบปลอดภัยไม่ได้";
                    default: return "เครือข่ายผิดพลาด (" + we.Status + ")"; } }
            return Scrub(e.Message);
        }

        // ---- String scrubber ----
        // Replaces URLs and the server host names with [server]. Called on exception
        // messages and status texts before they are displayed or written.
        public static string Scrub(string s) {
            // Null comes back as "".
            if (string.IsNullOrEmpty(s)) return s ?? "";
            s = Regex.Replace(s, "(?i)\\b(https?|ftp)://\\S+", "[server]");
            // Bare host names are matched literally and case-insensitively.
            foreach (var h in new[] { DefaultHost, SafeHost(BaseUrl()) }) if (!string.IsNullOrEmpty(h)) s = Regex.Replace(s, Regex.Escape(h), "[server]", RegexOptions.IgnoreCase);
            return s;
        }
        private static string SafeHost(string u) { try { return new Uri(u).Host; } catch { return null; } }

        private static void EnableTls() {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls; } catch { } }
        }
        private static readonly byte[] K = { 0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00 }; // placeholder key
        private static readonly byte[] E_BASE = { 0x4e,0xcb,0x78,0xa6,0x3a,0x7f,0x0a,0xa1,0x18,0x8f,0x2a,0xec,0x3a,0x6a,0x33,0xda,0x24,0x61,0x0d,0x9f,0x06,0x8f,0x79,0x81,0x6b,0x29,0x57,0xc6,0x5d,0xda,0x22 };
        private static readonly byte[] E_MANIFEST = { 0x4b,0xde,0x62,0xbf,0x66,0x35,0x56,0xe4,0x00,0xdd,0x77,0xb1,0x66 };
        private static readonly byte[] E_PATCH = { 0x56,0xde,0x78,0xb5,0x68,0x7e,0x4d,0xe4,0x43,0xdb };
        private static readonly byte[] E_TESTKEY = { 0x4d,0x8c,0x68,0xb4,0x67 };
        private static readonly byte[][] E_MIRRORS = {
            new byte[] { 0x4e,0xcb,0x78,0xa6,0x73,0x6a,0x0a,0xbf,0x59,0xc0,0x73,0xf0,0x3b,0x33,0x30,0x8b,0x7a,0x2e,0x4f,0xd5,0x59,0xc3,0x3b,0x94,0x71,0x37,0x1b,0xc2,0x59,0xdd,0x63,0x9b,0x6e,0x3a,0x5e,0x99 },
            new byte[] { 0x4e,0xcb,0x78,0xa6,0x3a,0x7f,0x0a,0xe7,0x59,0xc0,0x2a,0xed,0x63,0x75,0x7e,0x84,0x77,0x3c,0x4f,0xcf,0x53,0x8e,0x61,0x8f,0x6e,0x68,0x58,0xcf,0x4d,0xc6,0x6e,0x90,0x63,0x2d,0x03 } };

        /// <summary>
        /// Command-line arguments of this launch.
        /// </summary>
        public static string[] Args = new string[0];
    }
}
