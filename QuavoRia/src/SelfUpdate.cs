/*
 * Replaces the running launcher file with a newer build the server offers, and puts the previous
 * build back when the new one keeps failing to start. AtStart reads a small JSON offer on a
 * background thread raced against a fixed budget. It downloads the file beside the launcher,
 * checks its size, SHA-256 and assembly identity, then Swap renames the old file to .prev.exe,
 * moves the new one into place and leaves a plain-text mark. Later starts count tries in that mark
 * until ConfirmStarted or PastPhase1 delete it; at MAX_TRIES, Rollback restores .prev.exe and
 * records the build as refused in the settings. KeepPath runs the same check under a named mutex
 * without restarting, Handoff counts starts for a home copy, and RefreshEntries copies the current
 * build over older copies listed in the settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QuavoRia
{
    /// <summary>Update of the launcher itself. Reads one small launcher3k.json from the same server roots
    /// the game core uses. On the 'not now' path a new build is only taken at the next start.</summary>
    internal static class SelfUpdate
    {
        /// <summary>
        /// Requested in Fetch as root URL + this name + "?t=" + current UTC ticks, so every request
        /// carries a different query string.
        /// </summary>
        public const string FILE = "launcher3k.json";
        /// <summary>
        /// AtStart joins the check thread for at most this long, and waits this long again for a
        /// cancelled download thread to wind down.
        /// </summary>
        public const int CHECK_BUDGET_MS = 3000;        // hard, so starting never waits
        /// <summary>
        /// Shared by AtStart and EarlyGuard (mark Tries) and Handoff (mark Handoffs): once the
        /// count has reached 2, the next start rolls back instead of counting again.
        /// </summary>
        public const int MAX_TRIES = 2;                 // unconfirmed starts before stepping back
        /// <summary>
        /// Compared with the tick value stored in su.skip; the comparison uses the absolute
        /// difference, so a stored time up to 6 h in the future also counts as recent.
        /// </summary>
        public const int SKIP_HOURS = 6;                // same refused file is not fetched again sooner
        /// <summary>
        /// Handoff ignores a mark whose last write is within this many seconds of now, in either
        /// direction.
        /// </summary>
        public const int HANDOFF_GAP_SEC = 20;          // home-copy checks only near an update we made
        /// <summary>
        /// Together with MAX_SIZE, bounds the offered size before any download starts; an offer
        /// outside 200 KiB..100 MiB is ignored, not refused.
        /// </summary>
        public const long MIN_SIZE = 200 * 1024L;       // a unified launcher is about 1 MB, never small
        public const long MAX_SIZE = 100 * 1024 * 1024L;

        /// <summary>
        /// Set by AtStart only when the server's notice_id differs from the stored su.notice, so
        /// each notice id is shown at most once; KeepPath reads and clears it.
        /// </summary>
        public static string Notice;                    // shown once after the loading window
        /// <summary>
        /// "" when nothing changed, "updated" after Swap, "rolled-back" after a successful
        /// Rollback.
        /// </summary>
        public static string Outcome = "";
        /// <summary>
        /// The Local\ prefix puts the mutex in the current session's namespace, so only starts
        /// within one logon session exclude each other.
        /// </summary>
        const string KEEP_MUTEX = @"Local\QuavoRia_keep_selfupdate";
        /// <summary>
        /// While true, Swap writes keep=1 into the mark (which EarlyGuard looks for) and AtStart
        /// waits for the download without a progress window.
        /// </summary>
        static bool KeepMode;                           // running for the 'not now' path
        /// <summary>
        /// Set only after EarlyGuard has written an incremented try to disk; PastPhase1 does
        /// nothing while it is false.
        /// </summary>
        static bool EarlyCounted;                       // EarlyGuard counted this start; PastPhase1 confirms it

        /// <summary>
        /// Restart tells the caller the file at the launcher path was just changed (updated or
        /// rolled back) and should be started again; KeepPath only logs it.
        /// </summary>
        public enum Result
        {
            Continue = 0,
            Restart = 1,
        }

        // ------------------------------------------------------------- naming
        /// <summary>This unified build, for the decline sentences on the server.</summary>
        public static int OwnBuild
        {
            get { try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision; } catch { return 0; } }
        }
        public static string OwnVersion
        {
            get { try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { return ""; } }
        }
        /// <summary>
        /// Appends one local-time line per message to launcher3k.log in Program.DataDir; any write
        /// error is swallowed so logging never stops an update.
        /// </summary>
        static void Say(string s) { try { File.AppendAllText(Path.Combine(Program.DataDir, "launcher3k.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [selfupdate] " + K3.Scrub(s) + "\r\n", Encoding.UTF8); } catch { } }

        /// <summary>
        /// Example: C:\G\Launch.exe gives C:\G\Launch, so NewPath is C:\G\Launch.new.exe; a name
        /// not ending in .exe (any case) is used whole.
        /// </summary>
        static string Stem(string exe) { return exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe; }
        public static string NewPath(string exe) { return Stem(exe) + ".new.exe"; }           // downloaded, not taken yet
        public static string PrevPath(string exe) { return Stem(exe) + ".prev.exe"; }         // the build we replaced, kept
        public static string BadPath(string exe) { return Stem(exe) + ".bad.exe"; }           // a build that rolled back
        public static string MarkPath(string exe) { return Stem(exe) + ".update"; }           // build/tries/handoffs

        /// <summary>
        /// Attributes are reset first so read-only or hidden files can be deleted; callers that
        /// must know whether removal worked check File.Exists afterwards.
        /// </summary>
        static void DeleteQuiet(string f)
        { try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } } catch { } }

        // ---------------------------------------------------------------- mark
        sealed class Mark { public int From, To, Tries, Handoffs; public bool Keep; }
        /// <summary>
        /// Parses key=value lines; lines without '=', with an empty key, a non-integer value or an
        /// unknown key are skipped. Example "to=58\r\ntries=1" gives To 58, Tries 1, From 0.
        /// Returns null for a missing file, a file over 4096 bytes, a To of 0 or less, or any read
        /// error.
        /// </summary>
        static Mark ReadMark(string exe)
        {
            try
            {
                string f = MarkPath(exe);
                if (!File.Exists(f) || new FileInfo(f).Length > 4096) return null;
                Mark m = new Mark();
                foreach (string l in File.ReadAllLines(f))
                {
                    int e = l.IndexOf('='); if (e <= 0) continue;
                    int v; if (!int.TryParse(l.Substring(e + 1).Trim(), out v)) continue;
                    switch (l.Substring(0, e).Trim())
                    {
                        case "from": m.From = v; break;
                        case "to": m.To = v; break;
                        case "tries": m.Tries = v; break;
                        case "handoffs": m.Handoffs = v; break;
                        case "keep": m.Keep = v == 1; break;
                    }
                }
                // A mark without a positive To cannot be tied to a build, so it is treated as
                // absent.
                return m.To > 0 ? m : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Written without a byte-order mark; the keep line appears only when Keep is true, so
        /// ReadMark leaves Keep false otherwise. IO errors propagate to the caller.
        /// </summary>
        static void WriteMark(string exe, Mark m)
        {
            File.WriteAllText(MarkPath(exe),
                "from=" + m.From + "\r\nto=" + m.To + "\r\ntries=" + m.Tries + "\r\nhandoffs=" + m.Handoffs + "\r\n"
                + (m.Keep ? "keep=1\r\n" : ""), new UTF8Encoding(false));
        }

        /// <summary>The build number of a launcher file, or -1 when it is not us: it must carry OUR assembly
        /// name AND product name, and Revision is the build number in both the header and the version resource.</summary>
        public static int BuildOf(string file)
        {
            try
            {
                // Every refusal returns -1; callers treat any value of 0 or below as "not a
                // launcher of this line".
                if (string.IsNullOrEmpty(file) || !File.Exists(file)) return -1;
                // Throws for a file that is not a .NET assembly; the catch turns that into -1.
                AssemblyName an = AssemblyName.GetAssemblyName(file);
                if (!string.Equals(an.Name, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, StringComparison.Ordinal))
                    return -1;                                          // a renamed launcher must not be taken
                System.Diagnostics.FileVersionInfo fi = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                // The product name comes from the running file; when the running file has no
                // product name, every candidate is refused.
                System.Diagnostics.FileVersionInfo ours = System.Diagnostics.FileVersionInfo.GetVersionInfo(K3.SelfExe);
                string oursProduct = ours.ProductName ?? "";
                if (oursProduct.Length == 0 || oursProduct != (fi.ProductName ?? "")) return -1;  // different build line
                if (an.Version == null || an.Version.Revision <= 0 || fi.FilePrivatePart != an.Version.Revision)
                    return -1;                                          // header and resource must agree
                return an.Version.Revision;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Exactly 64 hex digits, the length of a SHA-256 digest in hex; either letter case passes.
        /// </summary>
        static bool Hex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        // --------------------------------------------------------------- check
        sealed class Info
        {
            /// <summary>
            /// 0 when the offer had no usable whole build number; AtStart's "not newer" test then
            /// skips it.
            /// </summary>
            public int Version;
            public int NoticeId;
            public string Url = "";
            public string Sha = "";
            /// <summary>
            /// Byte count the download must match exactly; 0 when missing or out of range, which
            /// then fails MIN_SIZE.
            /// </summary>
            public long Size;
            public string Notice = "";
            /// <summary>
            /// Index into the list from Bases; stored as su.base so Fetch and Download try that
            /// root first next time.
            /// </summary>
            public int Base;            // which server root answered
        }

        /// <summary>
        /// Strips a leading BOM and accepts both a top-level object and one nested under
        /// "launcher3k". Returns null only when the text is not a JSON object; missing fields stay
        /// 0 or "".
        /// </summary>
        static SelfUpdate.Info Parse(string json)
        {
            Dictionary<string, object> o = Json.Parse(json.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
            if (o == null) return null;
            Dictionary<string, object> nested = Json.Get(o, "launcher3k") as Dictionary<string, object>;
            if (nested != null) o = nested;                             // tolerate the {"launcher3k":{...}} form
            SelfUpdate.Info i = new SelfUpdate.Info();
            double v = Json.Num(o, "version");
            // The negated comparison also falls through when the number is not a number, not only
            // when it is below 1.
            if (!(v >= 1)) v = Json.Num(o, "build");                   // ...and {"build":N}
            // Only whole numbers in 1..999999 are kept: 58.0 gives 58, 57.5 gives 0.
            i.Version = v >= 1 && v < 1000000 && v == Math.Floor(v) ? (int)v : 0;
            double sz = Json.Num(o, "size");
            i.Size = sz >= 0 && sz < 1e12 ? (long)sz : 0;
            double nid = Json.Num(o, "notice_id");
            i.NoticeId = nid >= 0 && nid < 1000000000 ? (int)nid : 0;
            i.Url = Json.Str(o, "url") ?? "";
            // Lowercased so the SHA-256 comparison and the 16-character prefix in the su.skip key
            // are consistent.
            i.Sha = (Json.Str(o, "sha256") ?? "").Trim().ToLowerInvariant();
            i.Notice = K3.Clip(Json.Str(o, "notice") ?? "", 800);
            return i;
        }

        /// <summary>
        /// The core built here is handed back so Req can reuse its UserAgent for every request.
        /// </summary>
        static List<string> Bases(out EngineCore core)
        {
            core = new EngineCore(Profiles.Classic(), "");
            return core.BaseUrls();
        }

        /// <summary>
        /// The same timeout applies to getting the response and to each stream read; the cache
        /// policy keeps the response out of any local request cache in both directions.
        /// </summary>
        static HttpWebRequest Req(EngineCore core, string url, int timeout)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = timeout; r.ReadWriteTimeout = timeout;
            r.UserAgent = core.UserAgent;
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        /// <summary>Reads launcher3k.json from every server root, the last one that answered first. Called
        /// on a background thread raced against the budget, so it does not have to bound its own time.</summary>
        static SelfUpdate.Info Fetch(ShellSettings cfg, EngineCore core, List<string> bases, Func<bool> stop)
        {
            int last;
            // A missing, non-numeric or out-of-range stored index falls back to root 0.
            if (!int.TryParse(cfg.Get("su.base", "0"), out last) || last < 0 || last >= bases.Count) last = 0;
            List<int> order = new List<int>(bases.Count);
            order.Add(last);
            for (int i = 0; i < bases.Count; i++) if (i != last) order.Add(i);
            int tries = 0;
            foreach (int bi in order)
            {
                // Once AtStart stops waiting, the delegate returns true and no further root is
                // tried.
                if (stop()) return null;
                // The first root gets 2000 ms, each later root 1200 ms.
                int budget = tries == 0 ? 2000 : 1200;       // one short retry, like the core's probe
                tries++;
                // The first root that answers ends the loop, even when Parse fails. A WebException
                // carrying an HTTP response (such as 404) also ends it with null, because a server
                // did answer; one without a response (timeout, name or connection failure) moves
                // on to the next root; any other exception ends it.
                try
                {
                    HttpWebRequest r = Req(core, bases[bi] + FILE + "?t=" + DateTime.UtcNow.Ticks, budget);
                    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    {
                        string json = K3.ReadText(resp, 16 * 1024);
                        SelfUpdate.Info info = Parse(json);
                        if (info != null) info.Base = bi;
                        return info;
                    }
                }
                catch (WebException we) { if (we.Response is HttpWebResponse) { try { we.Response.Close(); } catch { } return null; } continue; }
                catch { return null; }
            }
            // Reached only when every root failed without an HTTP response, or the list was empty.
            return null;
        }

        // ----------------------------------------------------------- download
        sealed class Job
        {
            /// <summary>
            /// Set by ShowProgress on close or by AtStart; Download checks it before each root and
            /// after each read.
            /// </summary>
            public volatile bool Cancel;
            /// <summary>
            /// Set last, in the finally block, after Error is final; it is the single completion
            /// signal for the timer and AtStart.
            /// </summary>
            public volatile bool Done;
            /// <summary>
            /// Bytes written for the current attempt; reset to 0 at each new root and read by the
            /// progress timer.
            /// </summary>
            public long Got;
            /// <summary>
            /// Null after success; otherwise the reason, which AtStart logs or, when Rejected,
            /// keeps as the refusal verdict.
            /// </summary>
            public string Error;
            public volatile HttpWebRequest Live;       // aborted at the time cap
            public bool Rejected;                      // failed verification: no point retrying
        }

        /// <summary>
        /// Lowercase hex of the whole file, 64 characters, in the same form as Info.Sha.
        /// </summary>
        static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Tries the root that answered the check first, then the rest, within one 240-second
        /// deadline. Data goes to dest + ".part" and is moved to dest only after the byte count and
        /// SHA-256 match. The finally block deletes the part file on any error and sets Done last.
        /// </summary>
        static void Download(EngineCore core, List<string> bases, SelfUpdate.Info info, string dest, SelfUpdate.Job job)
        {
            string part = dest + ".part";
            try
            {
                List<int> order = new List<int>(bases.Count);
                order.Add(info.Base);
                for (int i = 0; i < bases.Count; i++) if (i != info.Base) order.Add(i);
                DateTime deadline = DateTime.UtcNow.AddSeconds(240);
                foreach (int bi in order)
                {
                    if (job.Cancel || DateTime.UtcNow > deadline) break;
                    try
                    {
                        // Drops a partial file left by the previous root's attempt.
                        DeleteQuiet(part);
                        job.Got = 0;
                        // The URL is root + offered relative path with backslashes turned into
                        // slashes, plus the first 12 hex digits of the hash as a query; each
                        // request allows 15 s.
                        HttpWebRequest r = Req(core, bases[bi] + info.Url.Replace('\\', '/') + "?h=" + info.Sha.Substring(0, 12), 15000);
                        // Published so ShowProgress or AtStart can Abort a request blocked in
                        // GetResponse or Read.
                        job.Live = r;
                        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                        using (Stream inp = resp.GetResponseStream())
                        using (FileStream outp = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                        {
                            byte[] buf = new byte[65536]; int n; long got = 0;
                            while ((n = inp.Read(buf, 0, buf.Length)) > 0)
                            {
                                // The thrown IOException is caught below and recorded; the loop
                                // head then sees Cancel or the deadline and stops.
                                if (job.Cancel || DateTime.UtcNow > deadline) throw new IOException("cancelled");
                                got += n;
                                // The chunk that would pass Size is not written, so the part file
                                // never grows beyond the offered size.
                                if (got > info.Size) break;         // more than offered: stop, do not grow
                                outp.Write(buf, 0, n);
                                job.Got = got;
                            }
                            // Example with Size 1048576: 1048577 bytes received is a rejection
                            // with no retry, while 1000000 bytes is "incomplete" and the next root
                            // is tried.
                            if (got != info.Size)
                            {
                                if (got > info.Size)
                                {
                                    // Returning skips the other roots; Rejected makes AtStart
                                    // record the offer in su.skip instead of retrying at the next
                                    // start.
                                    job.Rejected = true; job.Error = "size differs (more than " + info.Size + " bytes)"; return;
                                }
                                throw new IOException("incomplete (" + got + "/" + info.Size + ")");
                            }
                        }
                        job.Live = null;
                        // A hash mismatch is final like an oversize file: another root would serve
                        // the same wrong file.
                        if (!string.Equals(Sha256(part), info.Sha, StringComparison.OrdinalIgnoreCase))
                        {
                            job.Rejected = true; job.Error = "sha256 differs"; return;
                        }
                        // Any earlier file at dest is removed first, since the rename fails when
                        // the target exists.
                        DeleteQuiet(dest); File.Move(part, dest);
                        job.Error = null; return;
                    }
                    catch (Exception e) { job.Live = null; job.Error = e is WebException ? K3.Clean(e) : e.GetType().Name + ": " + K3.Scrub(e.Message); }
                }
                // Error is still null here only when no attempt started, because Cancel was set or
                // the deadline had passed before the first root.
                if (job.Error == null) job.Error = "cancelled";
            }
            catch (Exception e) { job.Error = e.GetType().Name; }
            finally { job.Live = null; if (job.Error != null) DeleteQuiet(part); job.Done = true; }
        }

        /// <summary>
        /// Shows a modal window; a 100 ms timer moves the bar in thousandths and closes the window
        /// once Done is set. ShowDialog returns when the download finishes or the user closes the
        /// window.
        /// </summary>
        static void ShowProgress(SelfUpdate.Job job, SelfUpdate.Info info)
        {
            using (Form f = new Form())
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer())
            {
                f.Text = "3 ก๊ก เซิร์ฟเวอร์ไทย";
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(380, 86);
                f.ShowInTaskbar = true;
                try { Font fn = ShellUi.F(9f, FontStyle.Regular); if (fn != null) f.Font = fn; } catch { }
                try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                Label l = new Label { Left = 14, Top = 12, Width = 352, Height = 22, Text = "กำลังอัปเดตตัวเปิดเกมเป็นรุ่นใหม่ (รุ่น " + info.Version + ") ..." };
                ProgressBar bar = new ProgressBar { Left = 14, Top = 42, Width = 352, Height = 20, Minimum = 0,
                    Maximum = 1000 };
                f.Controls.Add(l); f.Controls.Add(bar);
                t.Interval = 100;
                t.Tick += delegate
                {
                    // Example: 524288 of 1048576 bytes gives 500 of 1000; Math.Max(1, Size) keeps
                    // a zero size from dividing by zero.
                    try { bar.Value = (int)Math.Max(0L, Math.Min(1000L, job.Got * 1000 / Math.Max(1L, info.Size))); } catch { }
                    // Done is already true when this Close raises FormClosing, so the closing
                    // handler does not cancel.
                    if (job.Done) { t.Stop(); f.Close(); }
                };
                f.FormClosing += delegate
                {
                    // A user close before the end cancels and aborts the live request; AtStart
                    // then sees Done false and waits for the thread.
                    if (!job.Done) { job.Cancel = true; HttpWebRequest r = job.Live; if (r != null) { try { r.Abort(); } catch { } } }
                };
                t.Start();
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Order matters: the old .prev.exe must be gone, the mark is written before any rename so
        /// the new build finds it at its first start, then self becomes .prev.exe and fresh becomes
        /// self. Any failure removes the mark and rethrows to AtStart's catch.
        /// </summary>
        static void Swap(string self, string fresh, int to)
        {
            string prev = PrevPath(self);
            DeleteQuiet(prev);
            // DeleteQuiet hides its failure; a remaining .prev.exe would make the next rename
            // fail, so the swap stops before touching anything.
            if (File.Exists(prev)) throw new IOException("the kept previous build can not be removed");
            // From is the running build, Tries and Handoffs start at 0, Keep copies KeepMode.
            WriteMark(self, new Mark { From = OwnBuild, To = to, Keep = KeepMode });         // before the swap
            // If this first rename fails nothing has moved yet, so only the mark has to go.
            try { File.Move(self, prev); }
            catch { DeleteQuiet(MarkPath(self)); throw; }
            try { File.Move(fresh, self); }
            catch
            {
                // Puts the old build back under its own name; if that rename fails, a copy of
                // .prev.exe is tried so a launcher still exists at the path.
                try { File.Move(prev, self); } catch { }
                if (!File.Exists(self)) { try { File.Copy(prev, self); } catch { } }
                DeleteQuiet(MarkPath(self));
                throw;
            }
        }

        /// <summary>The mark ran out: put the previous build back, remember this one as refused.
        /// True = the caller must restart now.</summary>
        static bool Rollback(string exe, ShellSettings cfg, SelfUpdate.Mark m, Action<string> say)
        {
            // Needs a .prev.exe that is a launcher of this line with a build other than m.To. The
            // running file moves to .bad.exe, .prev.exe moves into its place, and su.bad records
            // m.To so AtStart never takes that build again. Returns true only when both renames
            // succeeded.
            string prev = PrevPath(exe), bad = BadPath(exe);
            try
            {
                int prevBuild = BuildOf(prev);
                // A previous file of the same build as the failing one would change nothing.
                if (prevBuild <= 0 || prevBuild == m.To) { say("roll-back: no usable previous build next to " + Path.GetFileName(exe)); return false; }
                DeleteQuiet(bad);
                // The .bad.exe from an earlier rollback could not be deleted, so the rename onto
                // it would fail.
                if (File.Exists(bad)) { say("roll-back: the set-aside file is in use"); return false; }
                File.Move(exe, bad);
                try { File.Move(prev, exe); }
                catch
                {
                    // The second rename failed, so the failing build is moved back to keep a
                    // launcher at the path.
                    try { File.Move(bad, exe); } catch { }
                    say("roll-back: the previous build could not be put back"); return false;
                }
                cfg.Set("su.bad", m.To.ToString());
                DeleteQuiet(MarkPath(exe));                             // so the next look is on the new one
                say("ROLLED BACK build " + m.To + " -> build " + prevBuild
                    + " (the new build did not reach its window); build " + m.To + " will not be taken again");
                return true;
            }
            catch (Exception e) { say("roll-back failed: " + e.GetType().Name); return false; }
        }

        /// <summary>Before anything is shown: answer for the previous start, maybe restart with the new
        /// build. At most one update or one roll-back per process.</summary>
        public static SelfUpdate.Result AtStart(ShellSettings cfg)
        {
            // Reset so a Continue never reports an earlier call's outcome.
            Outcome = "";
            try
            {
                string self = K3.SelfExe;
                if (self.Length == 0 || !File.Exists(self)) return SelfUpdate.Result.Continue;  // no stable place: skip
                // A .bad.exe from a rollback in an earlier start and a .part from an interrupted
                // download are no longer needed.
                DeleteQuiet(BadPath(self));
                DeleteQuiet(NewPath(self) + ".part");

                SelfUpdate.Mark m = ReadMark(self);
                // A mark for another build is stale, for example after the file was replaced by
                // hand, so it is dropped and the normal check runs.
                if (m != null && m.To != OwnBuild) { DeleteQuiet(MarkPath(self)); m = null; }
                // A pending mark means this start is an unconfirmed try of a new build, and no
                // check is made. Trace: Swap writes Tries 0; starts one and two write 1 and 2; the
                // third start finds 2 >= MAX_TRIES and rolls back unless ConfirmStarted removed
                // the mark first.
                if (m != null)
                {
                    if (m.Tries >= MAX_TRIES)
                    {
                        Say("build " + OwnBuild + " was started " + m.Tries + " times without reaching its window");
                        if (Rollback(self, cfg, m, Say)) { Outcome = "rolled-back"; return Result.Restart; }
                        // The rollback was impossible, so the mark goes and this build stays
                        // without further counting.
                        DeleteQuiet(MarkPath(self)); return Result.Continue;
                    }
                    m.Tries++;
                    try { WriteMark(self, m); } catch { }
                    Say("build " + OwnBuild + " start " + m.Tries + " after the update from build " + m.From + " (not confirmed yet)");
                    return SelfUpdate.Result.Continue;
                }

                EngineCore core;
                List<string> bases = Bases(out core);
                SelfUpdate.Info info = null; bool late = false;
                // Fetch runs on a background thread so the join below can give up after
                // CHECK_BUDGET_MS; setting late makes Fetch stop before its next root.
                Thread t = new Thread(delegate ()
                {
                    try { info = Fetch(cfg, core, bases, delegate { return late; }); } catch { }
                });
                t.IsBackground = true; t.Start();
                // A late answer is dropped, and the background thread does not keep the process
                // alive.
                if (!t.Join(CHECK_BUDGET_MS)) { late = true; Say("no answer for " + FILE + " within " + CHECK_BUDGET_MS + " ms: started without the check"); return SelfUpdate.Result.Continue; }
                if (info == null) return SelfUpdate.Result.Continue;

                if (info.Base.ToString() != cfg.Get("su.base", "0")) cfg.Set("su.base", info.Base.ToString());
                // A notice needs both text and a positive id; an id already stored in su.notice is
                // not shown again.
                if (info.Notice.Length > 0 && info.NoticeId > 0 && cfg.Get("su.notice", "") != info.NoticeId.ToString())
                {
                    cfg.Set("su.notice", info.NoticeId.ToString()); Notice = info.Notice;
                    Say("server notice " + info.NoticeId + " will be shown once");
                }

                // Example: running build 57 ignores offers of 57 or lower.
                if (info.Version <= OwnBuild) return SelfUpdate.Result.Continue;
                // su.bad is written by Rollback and Handoff for the build that failed on this PC.
                if (cfg.Get("su.bad", "") == info.Version.ToString())
                { Say("build " + info.Version + " is offered but failed on this PC before: not taken"); return SelfUpdate.Result.Continue; }
                // The path must pass K3.RelOk and contain no "://", so downloads always come from
                // the same roots; hash and size must be well formed before anything is fetched.
                if (!K3.RelOk(info.Url) || info.Url.IndexOf("://", StringComparison.Ordinal) >= 0
                    || !Hex64(info.Sha) || info.Size < MIN_SIZE || info.Size > MAX_SIZE)
                { Say("build " + info.Version + " is offered with unusable values (url must be relative, size " + MIN_SIZE + ".." + MAX_SIZE + ", sha256 64 hex): ignored"); return SelfUpdate.Result.Continue; }
                // Key is build + "|" + first 16 hash digits; su.skip stores key + "|" + UTC ticks,
                // so a new file for the same build is downloaded even within 6 h.
                string skipKey = info.Version + "|" + info.Sha.Substring(0, 16);
                string[] skip = cfg.Get("su.skip", "").Split('|');
                long skipAt;
                if (skip.Length == 3 && skip[0] + "|" + skip[1] == skipKey && long.TryParse(skip[2], out skipAt)
                    && Math.Abs((DateTime.UtcNow - new DateTime(skipAt, DateTimeKind.Utc)).TotalHours) < SKIP_HOURS)
                { Say("build " + info.Version + ": the same file was refused less than " + SKIP_HOURS + " h ago, not downloaded again"); return SelfUpdate.Result.Continue; }

                string fresh = NewPath(self);
                DeleteQuiet(fresh);
                SelfUpdate.Job job = new SelfUpdate.Job();
                Thread dt = new Thread(delegate () { Download(core, bases, info, fresh, job); });
                dt.IsBackground = true; dt.Start();
                // In KeepMode the wait is bounded only by Download's own deadline and timeouts.
                // Otherwise a download finishing within 700 ms shows no window.
                if (KeepMode) dt.Join(); else if (!dt.Join(700)) ShowProgress(job, info);
                // The window was closed early: cancel, abort the live request, and give the thread
                // up to CHECK_BUDGET_MS to finish.
                if (!job.Done)
                {
                    job.Cancel = true;
                    HttpWebRequest live = job.Live;
                    if (live != null) { try { live.Abort(); } catch { } }
                    dt.Join(CHECK_BUDGET_MS);
                }

                // Network failures and cancellations record no skip, so the next start offers the
                // same build again.
                if (job.Error != null && !job.Rejected) { Say("build " + info.Version + ": download failed (" + job.Error + "), the next start tries again"); DeleteQuiet(fresh); return SelfUpdate.Result.Continue; }
                // Non-null here only for a Rejected job, carrying the size or hash complaint.
                string verdict = job.Error;                                       // the sha or size complaint
                if (verdict == null)
                {
                    // The downloaded file itself must be a launcher of this line with exactly the
                    // offered build: an offer of 58 whose file is 57 is refused.
                    int got = BuildOf(fresh);
                    if (got < 0) verdict = "the file is not a unified launcher";
                    else if (got != info.Version) verdict = "the file is build " + got + ", not build " + info.Version;
                    else if (got <= OwnBuild) verdict = "the file is not newer than this build";
                }
                if (verdict != null)
                {
                    DeleteQuiet(fresh);
                    // Starts the SKIP_HOURS window checked above for this exact build and hash
                    // prefix.
                    cfg.Set("su.skip", info.Version + "|" + info.Sha.Substring(0, 16) + "|" + DateTime.UtcNow.Ticks);
                    Say("build " + info.Version + " REFUSED: " + verdict + ". Nothing was changed.");
                    return SelfUpdate.Result.Continue;
                }

                // An exception here goes to the catch below, which deletes the .new.exe.
                Swap(self, fresh, info.Version);
                Say("UPDATED build " + OwnBuild + " -> build " + info.Version + " (sha256 and identity verified; the previous build is kept as " + Path.GetFileName(PrevPath(self)) + ")");
                Outcome = "updated";
                // The new build now sits at the launcher path; the caller starts it.
                return Result.Restart;
            }
            catch (Exception e)
            {
                // Any failure leaves the current build running and drops a half-finished .new.exe.
                Say("check failed: " + e.GetType().Name + ": " + e.Message);
                try { DeleteQuiet(NewPath(K3.SelfExe)); } catch { }
                return SelfUpdate.Result.Continue;
            }
        }

        /// <summary>For a build taken on the 'not now' path: true = a roll-back happened. Otherwise this start
        /// is counted and PastPhase1 confirms it.</summary>
        public static bool EarlyGuard()
        {
            // Cleared first so a return before counting leaves PastPhase1 inactive.
            EarlyCounted = false;
            try
            {
                string self = K3.SelfExe;
                if (self.Length == 0 || !File.Exists(self)) return false;
                SelfUpdate.Mark m = ReadMark(self);
                // Marks without keep=1 come from a restart update and are counted by AtStart
                // instead.
                if (m == null || !m.Keep) return false;                     // only the build taken for the next start
                if (m.To != OwnBuild) { DeleteQuiet(MarkPath(self)); return false; }
                if (m.Tries >= MAX_TRIES)
                {
                    Say("build " + OwnBuild + " (taken on the 'not now' path) was started " + m.Tries + " times without getting past the question");
                    // The same settings file KeepPath uses, so the su.bad entry written by
                    // Rollback is seen there.
                    ShellSettings cfg = new ShellSettings(Path.Combine(Program.DataDir, "launcher3k.ini"));
                    if (Rollback(self, cfg, m, Say)) { Outcome = "rolled-back"; return true; }
                    DeleteQuiet(MarkPath(self)); return false;
                }
                m.Tries++;
                // If the write throws, the catch leaves EarlyCounted false, so PastPhase1 will not
                // remove the mark.
                WriteMark(self, m);
                EarlyCounted = true;
                Say("build " + OwnBuild + " start " + m.Tries + " after the 'not now' update from build " + m.From + " (not confirmed yet)");
            }
            catch { }
            return false;
        }

        /// <summary>Confirms a start counted by EarlyGuard once it got past the question.</summary>
        public static void PastPhase1()
        {
            // Cleared before the work, so a second call does nothing.
            if (!EarlyCounted) return;
            EarlyCounted = false;
            try
            {
                string self = K3.SelfExe;
                SelfUpdate.Mark m = ReadMark(self);
                // The mark is removed only while it still describes this build on the 'not now'
                // path; any other mark is left for its own check.
                if (m != null && m.Keep && m.To == OwnBuild)
                { DeleteQuiet(MarkPath(self)); Say("build " + OwnBuild + " confirmed (got past the question)"); }
            }
            catch { }
        }
        /// <summary>The 'not now' path: check like AtStart while the old launcher stays open; a found build
        /// answers at the next start. A server notice is shown once.</summary>
        public static void KeepPath()
        {
            try
            {
                using (Mutex mu = new Mutex(false, KEEP_MUTEX))
                {
                    // WaitOne(0) does not wait; an abandoned mutex means the previous holder
                    // exited without releasing it, and ownership passes to this caller.
                    bool own; try { own = mu.WaitOne(0); } catch (AbandonedMutexException) { own = true; }
                    if (!own) { Say("'not now' path: another start is checking the launcher channel, skipped"); return; }
                    try
                    {
                        ShellSettings cfg = new ShellSettings(Path.Combine(Program.DataDir, "launcher3k.ini"));
                        // Set for the whole check so Swap marks the build with keep=1; the finally
                        // resets it even when AtStart throws.
                        KeepMode = true;
                        // Restart is not acted on: this process keeps running, and the file now at
                        // the launcher path runs at the next start.
                        if (AtStart(cfg) == Result.Restart)
                            Say("'not now' path: " + Outcome + "; the build at " + Path.GetFileName(K3.SelfExe) + " answers at the NEXT start (nothing restarted, the old launcher is open)");
                        // Taken and cleared so the same notice is not shown again in this process.
                        string notice = Notice; Notice = null;
                        if (!string.IsNullOrEmpty(notice))
                            MessageBox.Show("ประกาศจากทีมงาน\n\n" + notice,
                                "3 ก๊ก เซิร์ฟเวอร์ไทย", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    finally { KeepMode = false; try { mu.ReleaseMutex(); } catch { } }
                }
            }
            catch (Exception e) { Say("'not now' path: check failed: " + e.GetType().Name); }
        }

        /// <summary>Starts the launcher file again with the same arguments.</summary>
        public static bool Relaunch(string[] args)
        {
            // Each argument is quoted with Quote and joined by single spaces; the process handle
            // is disposed at once. True means only that the start call succeeded.
            try
            {
                StringBuilder sb = new StringBuilder();
                if (args != null) foreach (string a in args) { if (sb.Length > 0) sb.Append(' '); sb.Append(Quote(a)); }
                using (Process.Start(new ProcessStartInfo(K3.SelfExe, sb.ToString()) { WorkingDirectory = Path.GetDirectoryName(K3.SelfExe), UseShellExecute = false })) { }
                return true;
            }
            catch (Exception e) { Say("restart failed: " + e.GetType().Name); return false; }
        }

        /// <summary>Quoting for a start command line (Windows rules: backslashes only need doubling before a
        /// quote, quoted when the argument has spaces or is empty).</summary>
        public static string Quote(string a)
        {
            // Examples: abc stays abc; an empty string becomes ""; a b becomes "a b"; a\"b becomes
            // "a\\\"b"; C:\my dir\ becomes "C:\my dir\\", because the trailing backslash precedes
            // the closing quote.
            if (a == null) a = "";
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in a)
            {
                // Backslashes are held back until the next character shows whether they stand
                // before a quote and must be doubled.
                if (c == '\\') slashes++;
                else if (c == '"') { sb.Append('\\', slashes * 2 + 1).Append('"'); slashes = 0; }
                else { sb.Append('\\', slashes).Append(c); slashes = 0; }
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        // --------------------------------------------------------- confirmation
        /// <summary>Called when any build's window is up: its start is corroborated, the mark goes. Entry
        /// points still holding an older build are then brought up to date (see RefreshEntries).</summary>
        public static void ConfirmStarted(ShellSettings cfg)
        {
            // Removes any mark found, even a stale one, but logs only when it names the running
            // build. The entry.classic and entry.refresh lists, both '|'-separated, are joined and
            // handed to RefreshEntries on a background thread after a 4-second pause; all errors
            // are swallowed.
            try
            {
                string self = K3.SelfExe;
                SelfUpdate.Mark m = ReadMark(self);
                if (m != null) { DeleteQuiet(MarkPath(self)); if (m.To == OwnBuild) Say("build " + OwnBuild + " confirmed (its window is up)"); }

                string list = cfg.Get("entry.classic", "");
                string refresh = cfg.Get("entry.refresh", "");
                if (refresh.Length > 0) list = list.Length == 0 ? refresh : list + "|" + refresh;
                if (list.Length == 0) return;
                new Thread(delegate ()
                {
                    try { Thread.Sleep(4000); RefreshEntries(list); } catch { }
                }) { IsBackground = true }.Start();
            }
            catch { }
        }

        /// <summary>Keeps every entry point the user made pointing at a launcher of the CURRENT build, so
        /// copies in Downloads or the Desktop never stay behind after an auto-update. Only files that are an
        /// older build of this launcher are replaced.</summary>
        static void RefreshEntries(string list)
        {
            // For each listed path: skip missing files, files where K3.Relation against the
            // running file gives 1, files not of this line, and builds not older than this one.
            // Then copy the running file to .k3new, verify its hash, rename the old file to
            // .k3old, rename the copy into place, and delete .k3old. Errors on one path do not
            // stop the others.
            string self = K3.SelfExe;
            string selfSha = null;
            foreach (string p in list.Split('|'))
            {
                try
                {
                    if (p.Length == 0 || !File.Exists(p) || K3.Relation(p, self) == 1) continue;
                    int b = BuildOf(p);
                    // Example with running build 58: a copy of build 55 is replaced, while copies
                    // of 58 or 60 and non-launchers are left alone.
                    if (b <= 0 || b >= OwnBuild) continue;
                    // Hashed lazily and only once, and only when some entry needs replacing.
                    if (selfSha == null) selfSha = Sha256(self);
                    string fresh = p + ".k3new", old = p + ".k3old";
                    DeleteQuiet(fresh); File.Copy(self, fresh, true);
                    // A copy that differs from the running file is discarded rather than
                    // installed.
                    if (Sha256(fresh) != selfSha) { DeleteQuiet(fresh); continue; }
                    DeleteQuiet(old);
                    if (File.Exists(old)) { DeleteQuiet(fresh); continue; }     // a kept old file is never written over
                    // Attributes are cleared so a read-only copy can be renamed; a file that
                    // cannot be moved is left untouched.
                    try { File.SetAttributes(p, FileAttributes.Normal); File.Move(p, old); }
                    catch { DeleteQuiet(fresh); Say("entry point is in use or not writable, left as it is (build " + b + "): " + p); continue; }
                    try
                    {
                        File.Move(fresh, p);
                        DeleteQuiet(old);
                        Say("entry point brought up to date (build " + b + " -> " + OwnBuild + "): " + p);
                    }
                    catch
                    {
                        // Put the pair back and say so: the old file vanished from its path either way, and a
                        // silent one-sided outcome is what an auto-update refresh must never leave behind.
                        try { File.Move(old, p); } catch { }
                        // If the rename back failed, a copy of the old file is tried, and as a
                        // last resort the fresh copy, so some launcher ends up at the path.
                        if (!File.Exists(p)) { try { File.Copy(old, p); } catch { } }
                        if (!File.Exists(p)) { try { File.Move(fresh, p); } catch { } }
                        // Leftovers are removed only when the path is filled again; .k3old is
                        // deleted only when it matches what now sits at the path.
                        if (File.Exists(p)) { DeleteQuiet(fresh); try { if (File.Exists(old) && Sha256(old) == Sha256(p)) DeleteQuiet(old); } catch { } }
                        Say("entry point could not be replaced, " + (File.Exists(p) ? "the old file was put back" : "NOT RESTORED") + " (build " + b + "): " + p);
                        continue;
                    }
                }
                catch { }
            }
        }

        /// <summary>From the home copy's start path: count a hand-over when it is a kept build that never
        /// confirmed, or roll back when the hand-overs ran out. Returns the refused build when the roll-back
        /// failed, 0 otherwise.</summary>
        public static int Handoff(string homeExe, string homeIni, Action<string> say)
        {
            // Reads the mark beside the home copy. Within HANDOFF_GAP_SEC of the mark's last write
            // nothing is counted; otherwise up to MAX_TRIES hand-overs are counted, then Rollback
            // is tried. A failed rollback still records su.bad, drops the mark and returns the
            // refused build.
            try
            {
                SelfUpdate.Mark m = ReadMark(homeExe);
                if (m == null) return 0;
                // Swap and every WriteMark here refresh this write time, so a hand-over right
                // after an update or a previous count is not counted twice.
                DateTime w = File.GetLastWriteTimeUtc(MarkPath(homeExe));
                if (Math.Abs((DateTime.UtcNow - w).TotalSeconds) < HANDOFF_GAP_SEC) return 0;  // this start handed over already
                if (m.Handoffs < MAX_TRIES)
                {
                    m.Handoffs++;
                    WriteMark(homeExe, m);
                    say("home copy: build " + m.To + " has not confirmed its window yet (hand-over " + m.Handoffs + ")");
                    return 0;                                   // the caller relaunches the SAME file: the mark stays
                }
                ShellSettings cfg = new ShellSettings(homeIni);
                if (Rollback(homeExe, cfg, m, say)) return 0;   // a build that rolled back is not relaunched again
                // Rollback writes su.bad only when it succeeds, so the refusal is recorded here
                // for the failed case.
                cfg.Set("su.bad", m.To.ToString());
                DeleteQuiet(MarkPath(homeExe));
                return m.To;
            }
            catch { return 0; }
        }
    }
}
