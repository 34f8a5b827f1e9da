using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;

namespace PelraLio {
    /// <summary>One file of the manifest: its path under the game folder ('/' or '\\'), its size
    /// in bytes and its sha256 (hex). An entry without a hash is checked by size only.</summary>
    public class FileEntry {
        public string path;
        public long size;
        public string sha256;
    }

    /// <summary>The server's manifest: the game's files, the launcher's texts and links. Empty
    /// strings, a zero port and a null news list keep the launcher's own values.</summary>
    public class Manifest {
        public List<FileEntry> files = new List<FileEntry>();
        public string game, website, register, notice;
        public int loginPort;
        public List<NewsItem> news;
        public long TotalSize() { long n = 0; foreach (var f in files) n += f.size; return n; }
    }

    /// <summary>
    /// The download engine. Reads the manifest from the first base URL that answers (mirrors
    /// after it), takes a newer launcher build first, then checks the game folder's files by size
    /// and sha256 and downloads what differs. Every download goes to a .part file and is moved
    /// into place only after its size and hash match. Runs on a background thread: Status and
    /// Progress fire from that thread.
    /// </summary>
    public class Updater {
        public const string CACHE = "launcher.cache";           // path, size, time and hash of files already checked
        public const string NEW_EXE = "launcher.new.exe";       // the launcher's new build before it is swapped in

        readonly string dir;
        readonly List<string> bases;
        int baseAt;                                              // the base that gave the manifest; downloads try it first

        /// <summary>Off: differing files are only listed in Pending, DownloadPending fetches them.</summary>
        public bool AutoDownload = true;
        /// <summary>Start the new launcher build once it is in place.</summary>
        public bool RelaunchAfterSelfUpdate = true;
        /// <summary>The manifest's "launcher" entry is this program's own build (off: it is skipped).</summary>
        public bool LauncherChannel = true;
        /// <summary>The manifest's name and the user agent sent (QuavoRia: the profile's).</summary>
        public string ManifestName = Program.ManifestName, UserAgent = Program.USER_AGENT;
        public volatile bool Downloading, SelfUpdating;
        /// <summary>The launcher's new build is in place; the running one should close.</summary>
        public bool SelfUpdatePending;
        public Manifest Manifest;
        /// <summary>Files that differ and were not downloaded (AutoDownload off); null when none.</summary>
        public List<FileEntry> Pending;
        public long PendingBytes;
        public event Action<string> Status;
        /// <summary>(bytes done, bytes total) of the current check or download.</summary>
        public event Action<long, long> Progress;

        FileEntry self;                                          // the launcher's build offered by the manifest
        int selfVersion;
        readonly StringBuilder fresh = new StringBuilder();      // launcher.cache lines of this run

        public Updater(string dir, List<string> baseUrls) { this.dir = dir; bases = baseUrls; }

        void Say(string s) { var h = Status; if (h != null) h(s); }
        void Tell(long done, long total) { var h = Progress; if (h != null && total > 0) h(done, total); }

        /// <summary>Reads the manifest. The first base that answers with a manifest wins; when
        /// none does, the last failure is thrown.</summary>
        public void Fetch() {
            Say("กำลังเชื่อมต่อเซิร์ฟเวอร์...");
            Exception last = new WebException("no server", WebExceptionStatus.ConnectFailure);
            for (int i = 0; i < bases.Count; i++) {
                try {
                    string txt;
                    using (var h = Req(bases[i] + ManifestName + "?t=" + DateTime.UtcNow.Ticks, 0).GetResponse())
                    using (var sr = new StreamReader(h.GetResponseStream(), Encoding.UTF8)) txt = sr.ReadToEnd();
                    Manifest = Parse(txt.Trim().TrimStart('\uFEFF'));
                    baseAt = i;
                    return;
                } catch (Exception e) { last = e; }
            }
            throw last;
        }

        Manifest Parse(string txt) {
            var o = Json.Parse(txt) as Dictionary<string, object>;
            var list = o == null ? null : Json.Get(o, "files") as object[];
            if (list == null) throw new InvalidDataException("ข้อมูลอัปเดตจากเซิร์ฟเวอร์ไม่ถูกต้อง");
            var m = new Manifest { game = Json.Str(o, "game"), website = Json.Str(o, "website"), register = Json.Str(o, "register"), notice = Json.Str(o, "notice") };
            double port = Json.Num(o, "loginPort");
            if (port > 0 && port < 65536) m.loginPort = (int)port;
            foreach (var x in list) { var f = Entry(x as Dictionary<string, object>); if (f != null) m.files.Add(f); }
            var news = Json.Get(o, "news") as object[];
            if (news != null) {
                m.news = new List<NewsItem>();
                foreach (var x in news) {
                    var d = x as Dictionary<string, object>;
                    if (d != null) m.news.Add(new NewsItem { title = Json.Str(d, "title"), date = Json.Str(d, "date"), url = Json.Str(d, "url") });
                }
            }
            // "launcher": {"version", "url", "size", "sha256"}: only a version above ours counts.
            var lo = Json.Get(o, "launcher") as Dictionary<string, object>;
            self = null;
            if (lo != null) {
                double v = Json.Num(lo, "version");
                self = Entry(lo);
                if (self != null) self.path = Json.Str(lo, "url");
                selfVersion = v > 0 && v < 1000000 ? (int)v : 0;
            }
            return m;
        }

        static FileEntry Entry(Dictionary<string, object> d) {
            if (d == null) return null;
            double sz = Json.Num(d, "size");
            // NaN and negative sizes fail this test, and such an entry is dropped.
            if (!(sz >= 0)) return null;
            return new FileEntry { path = Json.Str(d, "path") ?? "", size = (long)sz, sha256 = (Json.Str(d, "sha256") ?? "").Trim().ToLowerInvariant() };
        }

        /// <summary>Manifest, then the launcher's own build, then the game files.</summary>
        public void Run() {
            Fetch();
            // Builds set aside by an earlier self-update are no longer running.
            foreach (var f in Directory.GetFiles(dir, Program.EXE_NAME + ".old-*")) { try { File.Delete(f); } catch { } }
            if (LauncherChannel && self != null && selfVersion > Program.VERSION && !string.IsNullOrEmpty(self.path) && self.size > 0) { TakeSelf(); return; }
            var need = Check();
            Pending = null; PendingBytes = 0;
            if (need.Count == 0) { Say("ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว"); return; }
            if (AutoDownload) { Download(need); return; }
            Pending = need;
            foreach (var f in need) PendingBytes += f.size;
            Say("มีอัปเดตใหม่ " + need.Count + " ไฟล์ ยังไม่ได้โหลด");
        }

        /// <summary>Downloads the files Run left pending.</summary>
        public void DownloadPending() {
            var need = Pending ?? new List<FileEntry>();
            Pending = null; PendingBytes = 0;
            Download(need);
        }

        // The new build goes to launcher.new.exe; the old exe is renamed aside (Windows allows
        // that for a running exe) and the new one takes its name.
        void TakeSelf() {
            SelfUpdating = true;
            try {
                Say("กำลังอัปเดตตัวเปิดเกม (รุ่น " + selfVersion + ")...");
                string exe = Path.Combine(dir, Program.EXE_NAME), nw = Path.Combine(dir, NEW_EXE);
                Get(self, nw, d => Tell(d, self.size));
                if (File.Exists(exe)) File.Move(exe, exe + ".old-" + DateTime.UtcNow.Ticks);
                File.Move(nw, exe);
                SelfUpdatePending = true;
                Say("อัปเดตตัวเปิดเกมเรียบร้อย");
                if (RelaunchAfterSelfUpdate) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir });
            } finally { SelfUpdating = false; }
        }

        // Files missing, of another size or another hash. launcher.cache keeps the hash of a
        // file whose size and write time have not changed, so it is not read again; deleting the
        // cache (F5) makes every file be hashed.
        List<FileEntry> Check() {
            var cache = ReadCache();
            fresh.Length = 0;
            var need = new List<FileEntry>();
            long total = Manifest.TotalSize(), done = 0;
            int i = 0;
            foreach (var f in Manifest.files) {
                i++;
                string full = Full(f);
                if (full == null) continue;                      // a path outside the game folder is never touched
                Say("ตรวจไฟล์ " + i + "/" + Manifest.files.Count + " : " + f.path);
                var fi = new FileInfo(full);
                bool ok = fi.Exists && fi.Length == f.size;
                if (ok && f.sha256.Length > 0) {
                    string key = Key(f, fi), h;
                    if (!cache.TryGetValue(key, out h)) h = Sha256(full);
                    ok = h == f.sha256;
                    fresh.Append(h + "\t" + key + "\n");
                }
                if (!ok) need.Add(f);
                done += f.size;
                Tell(done, total);
            }
            WriteCache();
            return need;
        }

        static string Key(FileEntry f, FileInfo fi) { return f.size + "\t" + fi.LastWriteTimeUtc.Ticks + "\t" + f.path; }
        void WriteCache() { try { File.WriteAllText(Path.Combine(dir, CACHE), fresh.ToString(), Encoding.UTF8); } catch { } }

        Dictionary<string, string> ReadCache() {
            var c = new Dictionary<string, string>();
            try {
                // One line per file: hash, size, write time (UTC ticks), path.
                foreach (var l in File.ReadAllLines(Path.Combine(dir, CACHE), Encoding.UTF8)) {
                    int t = l.IndexOf('\t');
                    if (t > 0) c[l.Substring(t + 1)] = l.Substring(0, t);
                }
            } catch { }
            return c;
        }

        void Download(List<FileEntry> need) {
            Downloading = true;
            try {
                long total = 0, done = 0;
                foreach (var f in need) total += f.size;
                for (int i = 0; i < need.Count; i++) {
                    var f = need[i];
                    string full = Full(f);
                    if (full == null) continue;
                    Say("ดาวน์โหลด " + (i + 1) + "/" + need.Count + " : " + f.path);
                    long at = done;
                    Get(f, full, d => Tell(at + d, total));
                    // a file just verified is not hashed again at the next start
                    if (f.sha256.Length > 0) fresh.Append(f.sha256 + "\t" + Key(f, new FileInfo(full)) + "\n");
                    done += f.size;
                    Tell(done, total);
                }
                Say("อัปเดตเรียบร้อย ไฟล์เกมเป็นเวอร์ชันล่าสุดแล้ว");
            } finally { Downloading = false; WriteCache(); }
        }

        // One file from the base that gave the manifest, then the others. A .part left by an
        // earlier try is continued when the server answers the range; it becomes dest only
        // after its size and hash match.
        void Get(FileEntry f, string dest, Action<long> got) {
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string rel = f.path.Replace('\\', '/');
            if (f.sha256.Length >= 12) rel += "?h=" + f.sha256.Substring(0, 12);   // a new hash is a new URL for every cache on the way
            Exception last = null;
            for (int k = 0; k < bases.Count; k++) {
                string b = bases[(baseAt + k) % bases.Count];
                try {
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (have >= f.size) { File.Delete(part); have = 0; }
                    var req = Req(new Uri(new Uri(b), rel).AbsoluteUri, have);
                    using (var h = (HttpWebResponse)req.GetResponse())
                    using (var inp = h.GetResponseStream())
                    using (var outp = new FileStream(part, h.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write)) {
                        if (h.StatusCode != HttpStatusCode.PartialContent) have = 0;
                        var buf = new byte[65536]; int n; int tick = Environment.TickCount;
                        while ((n = inp.Read(buf, 0, buf.Length)) > 0) {
                            have += n;
                            if (have > f.size) throw new InvalidDataException("ไฟล์ที่โหลดมาใหญ่เกินกำหนด: " + f.path);
                            outp.Write(buf, 0, n);
                            // at most ten progress reports a second
                            if (got != null && Environment.TickCount - tick > 100) { tick = Environment.TickCount; got(have); }
                        }
                    }
                    if (have != f.size || (f.sha256.Length > 0 && Sha256(part) != f.sha256)) {
                        File.Delete(part);
                        throw new InvalidDataException("ไฟล์ที่โหลดมาไม่ตรงกับเซิร์ฟเวอร์: " + f.path);
                    }
                    Place(part, dest);
                    return;
                } catch (OperationCanceledException) { throw; }      // a stop asked from Progress: no other base
                catch (Exception e) { last = e; }
            }
            throw last ?? new WebException("no server", WebExceptionStatus.ConnectFailure);
        }

        // A file in use (a running game's dll) cannot be replaced, but it can be renamed aside.
        static void Place(string part, string dest) {
            if (File.Exists(dest)) {
                File.SetAttributes(dest, FileAttributes.Normal);
                try { File.Delete(dest); } catch (IOException) { File.Move(dest, dest + ".old-" + DateTime.UtcNow.Ticks); }
            }
            File.Move(part, dest);
        }

        // The entry's place in the game folder, or null when its path leads outside it.
        string Full(FileEntry f) {
            if (string.IsNullOrEmpty(f.path)) return null;
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string p = Path.GetFullPath(Path.Combine(root, f.path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
            return p.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? p : null;
        }

        HttpWebRequest Req(string url, long from) {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 15000; r.ReadWriteTimeout = 30000; r.UserAgent = UserAgent;
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            if (from > 0) r.AddRange(from);
            return r;
        }

        static string Sha256(string file) {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
