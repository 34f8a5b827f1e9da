/*
 * Builds and sends problem reports for the game launcher, and defines the per-server profiles the
 * launcher runs with. A report gathers the tails of the game, tunnel and launcher logs, with lines
 * that look like passwords, tokens or secrets blanked. It times TCP connects to the game ports and
 * HTTP requests to each site's status page, and turns the results into short diagnosis codes.
 * These are packed into one JSON document, gzipped and posted to each report URL in turn until one
 * answers with a reply code. The Show methods wrap this in two dialogs: one collects the issue,
 * account and note, and the other runs the send on a background thread. The profile factories
 * build a fresh ServerProfile on each call and pair each profile with its address tables and token
 * function.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace QuavoRia
{
    /// <summary>
    /// Stateless helpers. Every method takes the EngineCore whose profile, site roots and user
    /// agent it should use, so one report always describes one server.
    /// </summary>
    internal static class Report
    {
        /// <summary>
        /// Default byte cap for Tail: the last 256 KiB of each log.
        /// </summary>
        private const int TAIL = 256 * 1024;
        /// <summary>
        /// Turns a null ReportTag into "", so callers can test Length and concatenate without null
        /// checks.
        /// </summary>
        private static string Tag(EngineCore core) { return core.Profile.ReportTag ?? ""; }
        /// <summary>
        /// Yields the report endpoints in the order Send tries them.
        /// </summary>
        private static string[] Urls(EngineCore core)
        {
            List<string> urls = new List<string>();
            // A loopback endpoint in K3REPORT_URL (the tester modes --report-ui/--report-test) is
            // used alone, as K3MAINT_TEST is for maint.php.
            string test = Environment.GetEnvironmentVariable("K3REPORT_URL");
            // A value that is not a valid absolute URI makes the Uri constructor throw; the catch
            // drops it and falls through to the site list.
            try { if (!string.IsNullOrEmpty(test) && new Uri(test).IsLoopback) return new string[] { test }; } catch { }
            // For example, the tag "yaksa" gives site + "api/report.php?srv=yaksa", and an empty
            // tag adds no query at all.
            foreach (string site in core.SiteRoots(true))
                urls.Add(site + "api/report.php" + (Tag(core).Length > 0 ? "?srv=" + Tag(core) : ""));
            return urls.ToArray();
        }
        /// <summary>
        /// Builds the "ver" field: launcher version first, then the profile user agent, then the
        /// server tag.
        /// </summary>
        public static string ReportVer(EngineCore core)
        {
            string tag = Tag(core);
            string ua = core.UserAgent ?? "";
            // The Classic profile's user agent ends with " 3K/<build>", so this suffix is cut to
            // avoid repeating the build. For example, version V, build 7, user agent "K3L/31 3K/7"
            // and tag "yaksa" give "3K/V K3L/31 srv=yaksa".
            string addon = " 3K/" + K3.LauncherBuild;
            if (K3.LauncherBuild > 0 && ua.EndsWith(addon, StringComparison.Ordinal))
                ua = ua.Substring(0, ua.Length - addon.Length);
            return (K3.LauncherVersion.Length > 0 ? "3K/" + K3.LauncherVersion + " " : "") + ua + (tag.Length > 0 ? " srv=" + tag : "");
        }

        /// <summary>
        /// Puts the unified launcher's own log in front of the older launcher.log text, each under
        /// a header line.
        /// </summary>
        public static string WithShellLog(string oldLog)
        {
            string shell = Tail(Path.Combine(K3.LogDir, "launcher3k.log"), 96 * 1024);
            // With no shell log and no launcher version, the old log is returned as it is (null
            // becomes "").
            if (shell.Length == 0 && K3.LauncherVersion.Length == 0) return oldLog ?? "";
            oldLog = oldLog ?? "";
            // Keeps only the last 150000 characters of the old log, so the combined field stays
            // bounded next to the 96 KiB shell tail.
            if (oldLog.Length > 150000) oldLog = oldLog.Substring(oldLog.Length - 150000);
            return "=== launcher3k.log (" + (K3.LauncherVersion.Length > 0 ? "3K/" + K3.LauncherVersion : "unified") + ") ===\r\n"
                + shell
                + (oldLog.Length > 0 ? "\r\n=== launcher.log (old standalone launcher) ===\r\n" + oldLog : "");
        }

        public static string Tail(string path) { return Tail(path, TAIL); }
        /// <summary>
        /// Returns up to max bytes from the end of a file as text, with sensitive lines blanked. It
        /// returns "" for a missing file and "[read failed: &lt;type&gt;]" on any error.
        /// </summary>
        public static string Tail(string path, int max)
        {
            try
            {
                if (!File.Exists(path)) return "";
                // Sharing ReadWrite and Delete lets the log be read while another process still
                // has it open for writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A 100-byte file read with max 262144 gives start = 100, so the whole file is
                    // read from offset 0.
                    long start = Math.Min(fs.Length, max);
                    fs.Seek(-start, SeekOrigin.End);
                    byte[] buf = new byte[start];
                    int read = 0, got;
                    while (read < start && (got = fs.Read(buf, read, (int)start - read)) > 0) read += got;
                    // UTF-8 แบบเคร่งก่อน ไม่ผ่านค่อยถอยไปใช้โค้ดเพจของระบบ
                    bool isUtf8 = true;
                    // A cut that lands inside a multi-byte character leaves up to three UTF-8
                    // continuation bytes at the buffer start; they are skipped, so the strict test
                    // below judges only whole characters.
                    int skip = 0;
                    // Skipping happens only when the read began mid-file. Bytes of the form
                    // 10xxxxxx (0x80 to 0xBF) are the continuation bytes being dropped.
                    if (start < fs.Length) while (skip < 3 && skip < read && (buf[skip] & 0xC0) == 0x80) skip++;
                    // A strict decoder throws on invalid UTF-8.
                    try { new UTF8Encoding(false, true).GetString(buf, skip, read - skip); } catch { isUtf8 = false; }
                    // The code-page fallback decodes from offset 0, since the skip only matters
                    // for UTF-8.
                    string tail = isUtf8 ? Encoding.UTF8.GetString(buf, skip, read - skip) : Encoding.Default.GetString(buf, 0, read);
                    // In multiline, case-insensitive mode, any whole line containing pass, pwd,
                    // the Thai word for password, token or secret is replaced by a placeholder.
                    // This also catches words such as "passed".
                    return Regex.Replace(tail, @"(?im)^.*(pass|pwd|รหัสผ่าน|token|secret).*$", "[ซ่อนบรรทัด]");
                }
            }
            catch (Exception ex) { return "[read failed: " + ex.GetType().Name + "]"; }
        }

        /// <summary>
        /// Returns the connect time in ms, -1 if no connection is made within timeout ms, and -2 on
        /// any exception such as refused or unresolved.
        /// </summary>
        private static int TcpMs(string host, int port, int timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(timeout)) return -1;
                    c.EndConnect(ar);
                    return (int)sw.ElapsedMilliseconds;
                }
            }
            catch { return -2; }
        }
        /// <summary>
        /// Sends a GET and returns the HTTP status as text: "200" or "404", a WebExceptionStatus
        /// name such as "Timeout" when there is no response, or an exception type name. ms is set
        /// on every path.
        /// </summary>
        private static string Web(EngineCore core, string url, out int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 12000;
                req.UserAgent = core.UserAgent;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    ms = (int)sw.ElapsedMilliseconds;
                    return ((int)resp.StatusCode).ToString();
                }
            }
            catch (WebException ex)
            {
                ms = (int)sw.ElapsedMilliseconds;
                // An HTTP error status still comes with a response object, which is disposed here
                // after its code is read.
                using (HttpWebResponse r = ex.Response as HttpWebResponse)
                    return r != null ? ((int)r.StatusCode).ToString() : ex.Status.ToString();
            }
            catch (Exception ex) { ms = (int)sw.ElapsedMilliseconds; return ex.GetType().Name; }
        }

        // รายพอร์ต: แยกพอร์ตล็อกอินออกจากพอร์ตเสริม
        public static string Probe(EngineCore core, string gm, string tunnel, out List<string> codes)
        {
            // Times each probe port and each site's status page, writes a readable summary and
            // fills codes. codes always ends with at least one entry, which Send relies on when it
            // reads codes[0].
            codes = new List<string>();
            StringBuilder sb = new StringBuilder();
            int login = -9;
            List<int> deadExtra = new List<int>();
            bool slow = false, try2 = false;
            string host = core.GameHost();
            int loginPort = core.Profile.LoginPort;
            // Without profile ProbePorts it probes the login port plus the ports 4, 5 and 6 above
            // it.
            int[] ports = core.Profile.ProbePorts != null && core.Profile.ProbePorts.Length > 0
                ? core.Profile.ProbePorts : new int[] { loginPort, loginPort + 4, loginPort + 5, loginPort + 6 };
            foreach (int port in ports)
            {
                // A failed connect gets one retry. The summary shows the first result, plus the
                // retry time only when the retry succeeds, and ms, the better of the two, is what
                // the diagnosis uses.
                int first = TcpMs(host, port, try2 ? 500 : 6000);
                int ms = first >= 0 ? first : TcpMs(host, port, try2 ? 500 : 6000);
                sb.AppendFormat("direct {0}: {1}\r\n", port, first >= 0 ? first + " ms" : (first == -1 ? "timeout" : "refused or error"));
                if (first < 0 && ms >= 0) sb.AppendFormat("  second try {0} ms\r\n", ms);
                // If the list lacks the login port, login stays -9 and is treated below as a login
                // failure.
                if (port == loginPort) login = ms; else if (ms < 0) deadExtra.Add(port);
                // Any connect that took more than 3000 ms, including a successful retry, marks the
                // line as slow (N03).
                if (ms > 3000) slow = true;
            }
            int webMs;
            bool downloadOk = false;
            foreach (string site in core.SiteRoots(true))
            {
                // Checks status.php under the profile ApiPath on every site root; a single "200"
                // is enough for downloadOk.
                string result = Web(core, site + (core.Profile.ApiPath ?? "") + "status.php", out webMs);
                // webMs holds the elapsed ms from Web, not a status.
                sb.AppendFormat("web {0}: {1} in {2} ms\r\n", site.StartsWith("https") ? "https" : "http", result, webMs);
                if (result == "200") downloadOk = true;
            }
            // C01 is set by any "CRASH:" in the game log tail.
            if (Regex.IsMatch(gm, @"(?m)CRASH:")) codes.Add("C01");
            // N01 means the web check passed but the login port did not; N02 means both failed.
            if (login < 0) codes.Add(downloadOk ? "N01" : "N02"); // โหลดไฟล์ได้แต่เข้าเกมไม่ได้ = ทาง socket หลุด
            if (slow) codes.Add("N03");
            // The lookahead at the line start leaves out lines such as "listen 31010 failed". A
            // line such as "connect timed out" still sets N04.
            if (Regex.IsMatch(tunnel, @"(?im)^(?!.*\blisten\s+\d+\s+failed).*(failed|error|cannot|no path|timed out)")) codes.Add("N04");
            // N05 is set only when login works but some other probed port is dead.
            if (login >= 0 && deadExtra.Count > 0) codes.Add("N05");
            // Only the last "largest free block N MB" line counts; below 64 MB it adds M01.
            MatchCollection blocks = Regex.Matches(gm, @"largest free block (\d+) MB");
            if (blocks.Count > 0 && int.Parse(blocks[blocks.Count - 1].Groups[1].Value) < 64) codes.Add("M01");
            // U00 marks a run with no finding.
            if (codes.Count == 0) codes.Add("U00");
            return sb.ToString();
        }

        private static string Js(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char ch in s ?? "")
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 32) sb.AppendFormat("\\u{0:x4}", (int)ch);
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Returns the reply code from the first endpoint that gives one, or null with error set.
        /// Logs are read only when the core uses its own folder; otherwise those fields are empty.
        /// </summary>
        public static string Send(EngineCore core, string issue, string account, string note, out string error)
        {
            bool own = core.OwnFolder();
            string gm = own ? Tail(core.PathIn("3kgm.log")) : "";
            string tunnel = own ? Tail(core.PathIn("k3tunnel.log")) : "";
            string launcherLog = own ? Tail(core.PathIn("launcher.log")) : "";
            launcherLog = Report.WithShellLog(launcherLog);
            List<string> codes;
            string summary = Probe(core, gm, tunnel, out codes);
            string srv = Tag(core);
            // Unless the user chose the crash issue, C01 is moved to the end so diag names the
            // other finding. For example, [C01, N03] becomes [N03, C01], and [C01] alone becomes
            // [U00, C01].
            if (issue != "C" && codes.Remove("C01"))
            {
                if (codes.Count == 0) codes.Add("U00");
                codes.Add("C01");
            }
            // The server key appears only for tagged profiles. clock is local time with no zone.
            StringBuilder json = new StringBuilder("{");
            if (srv.Length > 0) json.Append("\"server\":").Append(Js(srv)).Append(",");
            json.Append("\"issue\":").Append(Js(issue))
             .Append(",\"diag\":").Append(Js(codes[0]))
             .Append(",\"diags\":").Append(Js(string.Join(" ", codes.ToArray())))
             .Append(",\"account\":").Append(Js(account))
             .Append(",\"note\":").Append(Js(note))
             .Append(",\"ver\":").Append(Js(ReportVer(core)))
             .Append(",\"os\":").Append(Js(Environment.OSVersion.VersionString))
             .Append(",\"clock\":").Append(Js(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")))
             .Append(",\"probes\":").Append(Js(summary))
             .Append(",\"logs\":{\"3kgm.log\":").Append(Js(gm))
             .Append(",\"k3tunnel.log\":").Append(Js(tunnel))
             .Append(",\"launcher.log\":").Append(Js(launcherLog))
             .Append("}}");
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable; the gzip stream must be disposed before ToArray so
                // the gzip trailer is in body.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    byte[] raw = Encoding.UTF8.GetBytes(json.ToString());
                    gz.Write(raw, 0, raw.Length);
                }
                body = ms.ToArray();
            }
            // This message stays the result unless a reply carries its own error text.
            error = "ส่งไม่สำเร็จ ลองใหม่อีกครั้ง";
            foreach (string url in Urls(core))
            {
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/octet-stream";
                    req.UserAgent = core.UserAgent;
                    req.Timeout = 60000;
                    req.ReadWriteTimeout = 60000;
                    req.ContentLength = body.Length;
                    // ContentLength is set before the request stream is opened, as HttpWebRequest
                    // requires.
                    using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                    int status;
                    string text;
                    try
                    {
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            status = (int)resp.StatusCode;
                            text = K3.ReadText(resp, 65536);
                        }
                    }
                    catch (WebException ex)
                    {
                        // A non-2xx reply is still read for its JSON. A failure with no response
                        // is rethrown to the outer catch, which logs it and moves on to the next
                        // URL.
                        HttpWebResponse resp = ex.Response as HttpWebResponse;
                        if (resp == null) throw;
                        status = (int)resp.StatusCode;
                        using (resp) text = K3.ReadText(resp, 65536);
                    }
                    // An accepted code looks like "L-N01-0A1B2C": one issue letter, an uppercase
                    // letter with two digits, then six hex digits.
                    Match good = Regex.Match(text, "\"code\":\"([LDWCO]-[A-Z][0-9]{2}-[0-9A-F]{6})\"");
                    if (good.Success) return good.Groups[1].Value;
                    // The error text is at most 120 characters without quotes. With status 429 or
                    // 413, Send returns at once; otherwise it tries the next URL, and the last
                    // error seen is reported.
                    Match fail = Regex.Match(text, "\"error\":\"([^\"]{1,120})\"");
                    if (fail.Success)
                    {
                        error = fail.Groups[1].Value;
                        if (status == 429 || status == 413) return null;
                    }
                }
                catch (Exception ex) { core.CrashLog("report", ex); }
            }
            return null;
        }

        /// <summary>
        /// Each entry pairs the issue letter sent as "issue" with its dropdown label. The dropdown
        /// index selects the entry, so order matters.
        /// </summary>
        private static readonly string[][] ISSUES = new string[][]
        {
            new string[] { "L", "ล็อกอินช้า / เข้าเกมไม่ได้" },
            new string[] { "W", "วาร์ปแล้วค้าง / เชื่อมต่อหลุด" },
            new string[] { "D", "หลุดระหว่างเล่น" },
            new string[] { "C", "เกมเด้ง" },
            new string[] { "O", "อื่น ๆ" }
        };
        // The old standalone launcher reports as the classic server, from its own game folder
        // and under its own user agent.
        private static EngineCore Classic() { return new EngineCore(Profiles.Classic(), PelraLio.Program.Dir) { UserAgent = PelraLio.Program.USER_AGENT }; }
        /// <summary>
        /// Without a core, the report is made for the old standalone launcher's classic setup.
        /// </summary>
        public static void Show(IWin32Window owner) { Show(owner, Classic()); }
        public static string Send(string issue, string account, string note, out string error) { return Send(Classic(), issue, account, note, out error); }
        /// <summary>
        /// Asks for the issue, account and note, then sends on a worker thread behind a progress
        /// dialog, and finally shows the code (copied to the clipboard) or the error.
        /// </summary>
        public static void Show(IWin32Window owner, EngineCore core)
        {
            string issue = "", acc = "", note = "";
            using (K3Dialog d = new K3Dialog(Tag(core).Length > 0 ? "แจ้งปัญหา - " + core.Profile.Short : "แจ้งปัญหา", K3Icon.Question))
            {
                d.BodyWidth = 390;
                d.AddText("ระบบจะส่งบันทึกของเกมช่วงล่าสุดและผลทดสอบการเชื่อมต่อให้ทีมงาน\nไม่มีการส่งรหัสผ่าน ส่งเมื่อกดปุ่มนี้เท่านั้น", K3.F(9f), Theme.Cream);
                d.AddText("อาการ", K3.F(9f, FontStyle.Bold), Theme.Gold);
                ComboBox box = d.AddControl(new ComboBox { Width = 390, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, Font = K3.F(9.5f), FlatStyle = FlatStyle.Flat });
                foreach (string[] it in ISSUES) box.Items.Add(it[1]);
                box.SelectedIndex = 0;
                d.AddText("ไอดีเกม (ไม่ต้องใส่รหัสผ่าน)", K3.F(9f, FontStyle.Bold), Theme.Gold);
                TextBox accBox = d.AddControl(new TextBox { Width = 390, MaxLength = 21, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, BorderStyle = BorderStyle.FixedSingle, Font = K3.F(9.5f) });
                d.AddText("เล่าเพิ่ม เช่น เกิดตอนกี่โมง แผนที่ไหน", K3.F(9f, FontStyle.Bold), Theme.Gold);
                TextBox noteBox = d.AddControl(new TextBox { Width = 390, MaxLength = 500, BackColor = Color.FromArgb(44, 30, 22), ForeColor = Theme.Cream, BorderStyle = BorderStyle.FixedSingle, Font = K3.F(9.5f) });
                d.AddButton("ส่งให้ทีมงาน", DialogResult.OK, true);
                d.AddButton("ยกเลิก", DialogResult.Cancel, false);
                d.DefaultIndex = 0;
                // Values are captured while the controls still exist, because the dialog is
                // disposed at the end of the using block. Max guards a SelectedIndex of -1.
                d.FormClosing += delegate { issue = ISSUES[Math.Max(0, box.SelectedIndex)][0]; acc = accBox.Text.Trim(); note = noteBox.Text.Trim(); };
                // Any result other than OK ends here, and nothing is probed or sent.
                if (d.ShowFor(owner) != DialogResult.OK) return;
            }
            string code = null, err = "";
            // gate guards code and err, which the worker thread writes and the UI thread reads
            // after the dialog closes.
            object gate = new object();
            using (K3Dialog d = new K3Dialog("แจ้งปัญหา", K3Icon.Info))
            {
                d.BodyWidth = 330;
                d.AddText("กำลังทดสอบการเชื่อมต่อและส่งข้อมูล...\nใช้เวลาไม่เกิน 1 นาที", K3.F(9.5f), Theme.Cream);
                // The thread starts on Shown so the dialog is visible during the send, which can
                // take a minute. IsBackground keeps it from holding the process open.
                d.Shown += delegate
                {
                    new Thread(delegate()
                    {
                        Action done = delegate { d.DialogResult = DialogResult.OK; d.Close(); };
                        // Send sets its default error text before the upload. It reaches err only
                        // when Send returns, so a hide during the upload still reads "still sending".
                        string c = null, e = "";
                        try { c = Report.Send(core, issue, acc, note, out e); }
                        catch (Exception ex) { e = "ส่งไม่สำเร็จ ลองใหม่อีกครั้ง"; core.CrashLog("report", ex); }
                        lock (gate) { code = c; err = e; }
                        // Close is marshalled to the UI thread. If the dialog is already gone,
                        // BeginInvoke throws and the error is ignored.
                        try { d.BeginInvoke(done); } catch { }
                    }) { IsBackground = true }.Start();
                };
                // Hiding closes the dialog while the worker keeps running, so the result read next
                // may still be empty.
                d.AddButton("ซ่อน", DialogResult.Cancel, false);
                d.ShowFor(owner);
            }
            string sent, why;
            lock (gate) { sent = code; why = err; }
            if (sent == null)
            {
                // err stays "" until Send returns. An empty one is shown as
                // "still sending, result will not be shown".
                K3Dialog.Say(owner, why == "" ? "กำลังส่งอยู่ ผลจะไม่แสดงเพราะปิดหน้าต่างไปแล้ว" : why, "แจ้งปัญหา", K3Icon.Warn);
                return;
            }
            // Clipboard access can fail when another process holds it; the code is still shown.
            try { Clipboard.SetText(sent); } catch { }
            K3Dialog.Say(owner, "ส่งแล้ว รหัสของคุณคือ\n\n" + sent + "\n\nคัดลอกรหัสให้แล้ว ส่งรหัสนี้ให้ทีมงานได้เลย", "แจ้งปัญหา", K3Icon.Info);
        }
    }
    /// <summary>
    /// Holds this profile's encoded address tables, the decoder used as the profile's Decode, and
    /// an hourly token used as its Token.
    /// </summary>
    internal static class ClassicAddresses
    {
        internal static string S(byte[] e)
        {
            byte[] d = new byte[e.Length];
            // Each byte is XORed with the key byte at i mod 8 and with (i*31+109)&255. That mask
            // is 109 at i=0, 140 at i=1 and 132 at i=9 (388 & 255), and the result is read as
            // UTF-8.
            for (int i = 0; i < e.Length; i++) d[i] = (byte)(e[i] ^ K[i % K.Length] ^ ((i * 31 + 109) & 255));
            return Encoding.UTF8.GetString(d);
        }
        internal static string SecToken()
        {
            // Computes 32-bit FNV-1a: 2166136261 is the offset basis and 16777619 the prime. Only
            // the low byte of each salt character is mixed in.
            uint h = 2166136261u;
            foreach (char c in "TOKEN_SALT_PLACEHOLDER") { h = (h ^ (byte)c) * 16777619u; }
            // Counts whole hours since the Unix epoch in UTC, so the token changes once an hour.
            ulong t = (ulong)((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000000L / 3600L);
            // All eight bytes of the hour count are mixed in low byte first.
            for (int i = 0; i < 8; i++) { h = (h ^ (byte)(t >> (i * 8))) * 16777619u; }
            // Formats as eight lowercase hex digits with leading zeros.
            return h.ToString("x8");
        }
        private static readonly byte[] K = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        internal static readonly byte[] E_BASE = new byte[] { 0x4E, 0xCB, 0x78, 0xA6, 0x3A, 0x7F, 0x0A, 0xA1, 0x18, 0x8F, 0x2A, 0xEC, 0x3A, 0x6A, 0x33, 0xDA, 0x26, 0x61, 0x04, 0x96, 0x1F, 0xCC, 0x74, 0x95, 0x70, 0x24, 0x5C, 0xCB, 0x4A, 0x87 };
        internal static readonly byte[] E_MANIFEST = new byte[] { 0x4B, 0xDE, 0x62, 0xBF, 0x66, 0x35, 0x56, 0xE4, 0x00, 0xDD, 0x77, 0xB1, 0x66 };
        internal static readonly byte[] E_PATCH = new byte[] { 0x56, 0xDE, 0x78, 0xB5, 0x68, 0x7E, 0x4D, 0xE4, 0x43, 0xDB };
        internal static readonly byte[][] E_MIRRORS = new byte[][] { new byte[] { 0x4E, 0xCB, 0x78, 0xA6, 0x73, 0x6A, 0x0A, 0xBF, 0x59, 0xC0, 0x73, 0xF0, 0x3B, 0x33, 0x30, 0x8B, 0x7A, 0x2E, 0x4F, 0xD5, 0x59, 0xC3, 0x3B, 0x94, 0x71, 0x37, 0x1B, 0xC2, 0x59, 0xDD, 0x63, 0x9B, 0x6E, 0x3A, 0x5E, 0x99 }, new byte[] { 0x4E, 0xCB, 0x78, 0xA6, 0x3A, 0x7F, 0x0A, 0xE7, 0x59, 0xC0, 0x2A, 0xED, 0x63, 0x75, 0x7E, 0x84, 0x77, 0x3C, 0x4F, 0xCF, 0x53, 0x8E, 0x61, 0x8F, 0x6E, 0x68, 0x58, 0xCF, 0x4D, 0xC6, 0x6E, 0x90, 0x63, 0x2D, 0x03 } };
    }
    /// <summary>
    /// Same decoder and token steps as ClassicAddresses, with the same salt text and different
    /// address tables.
    /// </summary>
    internal static class YaksaAddresses
    {
        internal static string S(byte[] e)
        {
            byte[] d = new byte[e.Length];
            for (int i = 0; i < e.Length; i++) d[i] = (byte)(e[i] ^ K[i % K.Length] ^ ((i * 31 + 109) & 255));
            return Encoding.UTF8.GetString(d);
        }
        internal static string SecToken()
        {
            uint h = 2166136261u;
            foreach (char c in "TOKEN_SALT_PLACEHOLDER") { h = (h ^ (byte)c) * 16777619u; }
            ulong t = (ulong)((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000000L / 3600L);
            for (int i = 0; i < 8; i++) { h = (h ^ (byte)(t >> (i * 8))) * 16777619u; }
            return h.ToString("x8");
        }
        private static readonly byte[] K = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        internal static readonly byte[] E_BASE = new byte[] { 0x4E, 0xCB, 0x78, 0xA6, 0x3A, 0x7F, 0x0A, 0xA1, 0x18, 0x8F, 0x2A, 0xEC, 0x3A, 0x6A, 0x33, 0xDA, 0x26, 0x61, 0x04, 0x96, 0x1F, 0xD9, 0x74, 0x8B, 0x6D, 0x26, 0x1B, 0xC2, 0x59, 0xDD, 0x63, 0x9B, 0x6E, 0x3A, 0x5E, 0x99 };
        internal static readonly byte[] E_MANIFEST = new byte[] { 0x4B, 0xDE, 0x62, 0xBF, 0x66, 0x35, 0x56, 0xE4, 0x00, 0xDD, 0x77, 0xB1, 0x66 };
        internal static readonly byte[] E_PATCH = new byte[] { 0x56, 0xDE, 0x78, 0xB5, 0x68, 0x7E, 0x4D, 0xE4, 0x43, 0xDB };
        internal static readonly byte[][] E_MIRRORS = new byte[][] { new byte[] { 0x4E, 0xCB, 0x78, 0xA6, 0x73, 0x6A, 0x0A, 0xBF, 0x59, 0xC0, 0x73, 0xF0, 0x3B, 0x33, 0x30, 0x91, 0x77, 0x24, 0x4F, 0xC7, 0x1E, 0xD4, 0x7A, 0x90, 0x31, 0x3E, 0x55, 0xC5, 0x4B, 0xC9, 0x22, 0x94, 0x67, 0x2A, 0x42, 0xD5, 0x48, 0xD5, 0x77, 0xDF }, new byte[] { 0x4E, 0xCB, 0x78, 0xA6, 0x3A, 0x7F, 0x0A, 0xE7, 0x59, 0xC0, 0x2A, 0xED, 0x63, 0x75, 0x64, 0x89, 0x7D, 0x3C, 0x5D, 0x88, 0x44, 0xCF, 0x65, 0xCF, 0x67, 0x26, 0x5F, 0xDD, 0x59, 0x87, 0x61, 0x99, 0x73, 0x31, 0x4F, 0xDE, 0x45, 0xC2, 0x2A } };
    }
    /// <summary>
    /// Same decoder and token steps as the other address classes, but with its own salt text, so
    /// its tokens differ from theirs.
    /// </summary>
    internal static class LegacyAddresses
    {
        internal static string S(byte[] e)
        {
            byte[] d = new byte[e.Length];
            for (int i = 0; i < e.Length; i++) d[i] = (byte)(e[i] ^ K[i % K.Length] ^ ((i * 31 + 109) & 255));
            return Encoding.UTF8.GetString(d);
        }
        internal static string SecToken()
        {
            uint h = 2166136261u;
            foreach (char c in "LEGACY_TOKEN_SALT_PLACEHOLDER") { h = (h ^ (byte)c) * 16777619u; }
            ulong t = (ulong)((DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000000L / 3600L);
            for (int i = 0; i < 8; i++) { h = (h ^ (byte)(t >> (i * 8))) * 16777619u; }
            return h.ToString("x8");
        }
        private static readonly byte[] K = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        internal static readonly byte[] E_BASE = new byte[] { 0x9E, 0x96, 0x5D, 0xD4, 0xBD, 0x3C, 0x83, 0xA9, 0xC8, 0xD2, 0x0F, 0x9E, 0xBD, 0x29, 0xBA, 0xD2, 0xF6, 0x3C, 0x2E, 0xED, 0x98, 0x8F, 0xFD, 0x9D, 0xA0, 0x79, 0x79, 0xB9, 0xCD, 0xC4 };
        internal static readonly byte[] E_MANIFEST = new byte[] { 0x9B, 0x83, 0x47, 0xCD, 0xE1, 0x76, 0xDF, 0xEC, 0xD0, 0x80, 0x52, 0xC3, 0xE1 };
        internal static readonly byte[] E_PATCH = new byte[] { 0x86, 0x83, 0x5D, 0xC7, 0xEF, 0x3D, 0xC4, 0xEC, 0x93, 0x86 };
        internal static readonly byte[][] E_MIRRORS = new byte[][] { new byte[] { 0x9E, 0x96, 0x5D, 0xD4, 0xF4, 0x29, 0x83, 0xB7, 0x92, 0x8F, 0x46, 0xCD, 0xEC, 0x62, 0xBA, 0xD3, 0xAD, 0x7B, 0x77, 0xB3, 0xD3, 0x8C, 0xF1, 0x9B, 0xE3, 0x6E, 0x79, 0xF2, 0xDC, 0x84, 0xE9, 0xDF, 0xBA, 0x63, 0x7C, 0xAA, 0xC4, 0x9B, 0xE9, 0x8A, 0xF1 }, new byte[] { 0x9E, 0x96, 0x5D, 0xD4, 0xBD, 0x3C, 0x83, 0xF4, 0x9B, 0x8D, 0x40, 0xCF, 0xF6, 0x35, 0xA7, 0x8B, 0xAF, 0x7C, 0x7E, 0xB0, 0xD8, 0x8E, 0xEF, 0xC5, 0xBA, 0x72, 0x3F, 0xBF, 0xD0, 0x86, 0xAB, 0x9C, 0xB7, 0x77, 0x67, 0xA7, 0xCF, 0x96, 0xFE, 0xD7 } };
    }
    /// <summary>
    /// Each call builds a new profile, so callers never share or change one instance.
    /// </summary>
    internal static class Profiles
    {
        public static ServerProfile Classic()
        {
            // The " 3K/<build>" suffix appears only when LauncherBuild > 0, and it is the part
            // ReportVer strips. An empty ReportTag means reports carry no srv query or server key.
            ServerProfile classic = new ServerProfile {
                Id = "classic", Title = "3K-Classic", Short = "3K-Classic", FolderName = "3K-Classic",
                InstallMark = "3K-Classic.install",
                UserAgent = "K3L/31" + (K3.LauncherBuild > 0 ? " 3K/" + K3.LauncherBuild : ""),
                ApiPath = "api/", MaintFile = "maint.php", StatusFile = "status.php",
                MaintGmFile = "maintgm.php", TunnelPath = null, LoginPort = ClassicStarter.LOGIN_PORT,
                ProbePorts = new int[] { 31010, 31014, 31015, 31016 },
                ReportTag = "",
                EncBase = ClassicAddresses.E_BASE, EncMirrors = ClassicAddresses.E_MIRRORS,
                EncManifest = ClassicAddresses.E_MANIFEST, EncPatch = ClassicAddresses.E_PATCH,
                Decode = ClassicAddresses.S, Token = ClassicAddresses.SecToken, Voice = true, LauncherChannel = true,
                DonateUrl = "https://www.game-portal.example/topup.html"
            };
            // The starter is given the finished profile, so it is assigned after the initializer.
            classic.Starter = new ClassicStarter(classic);
            return classic;
        }
        public static ServerProfile Yaksa()
        {
            // ReportTag "yaksa" makes reports add ?srv=yaksa and puts Short in the report dialog
            // title.
            ServerProfile yaksa = new ServerProfile {
                Id = "yaksa", Title = "เซิฟ PVP", Short = "เซิฟ PVP", FolderName = "3K-Yaksa",
                InstallMark = "3K-Yaksa.install", UserAgent = "K3Y/U1",
                ApiPath = "yaksa/api/", MaintFile = "maint.json", StatusFile = "status.php",
                MaintGmFile = "maintgm.php", TunnelPath = "/k3ty/", LoginPort = YaksaStarter.LOGIN_PORT,
                ProbePorts = new int[] { 34010, 34014, 34015, 34016 },
                ReportTag = "yaksa",
                EncBase = YaksaAddresses.E_BASE, EncMirrors = YaksaAddresses.E_MIRRORS,
                EncManifest = YaksaAddresses.E_MANIFEST, EncPatch = YaksaAddresses.E_PATCH,
                Decode = YaksaAddresses.S, Token = YaksaAddresses.SecToken,
                Voice = false, DonateUrl = ""
            };
            yaksa.Starter = new YaksaStarter(yaksa);
            return yaksa;
        }
        public static ServerProfile Legacy()
        {
            // Legacy names its own TunnelHost and leaves out the 3K suffix form, so ReportVer
            // keeps its user agent whole.
            ServerProfile legacy = new ServerProfile {
                Id = "legacy", Title = "3K LEGACY", Short = "3K LEGACY", FolderName = "3K-Legacy", InstallMark = "3K-Legacy.install",
                UserAgent = "K3L/31 LEGACY/U" + K3.LauncherBuild, ApiPath = "api/", MaintFile = "maint.php", StatusFile = "status.php",
                MaintGmFile = "maintgm.php", TunnelPath = "/k3t/", TunnelHost = "tunnel.server-two.example", LoginPort = LegacyStarter.LOGIN_PORT,
                ProbePorts = new int[] { 31010, 31014, 31015, 31016 },
                ReportTag = "legacy",
                EncBase = LegacyAddresses.E_BASE, EncMirrors = LegacyAddresses.E_MIRRORS, EncManifest = LegacyAddresses.E_MANIFEST, EncPatch = LegacyAddresses.E_PATCH, Decode = LegacyAddresses.S, Token = LegacyAddresses.SecToken, Voice = true, LauncherChannel = false, DonateUrl = ""
            };
            legacy.Starter = new LegacyStarter(legacy);
            return legacy;
        }
        /// <summary>
        /// Legacy is left out here; WithLegacy adds it as a third entry.
        /// </summary>
        public static ServerProfile[] All() { return new ServerProfile[] { Classic(), Yaksa() }; }
        public static ServerProfile[] WithLegacy() { return new ServerProfile[] { Classic(), Yaksa(), Legacy() }; }
        /// <summary>
        /// Matches ids ignoring case and returns null for an unknown or null id.
        /// </summary>
        public static ServerProfile ById(string id)
        {
            if (string.Equals(id, "classic", StringComparison.OrdinalIgnoreCase)) return Classic();
            if (string.Equals(id, "yaksa", StringComparison.OrdinalIgnoreCase)) return Yaksa();
            if (string.Equals(id, "legacy", StringComparison.OrdinalIgnoreCase)) return Legacy();
            return null;
        }
    }

}
