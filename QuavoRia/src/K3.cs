using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace QuavoRia
{
    /// <summary>
    /// Process-wide helpers of the unified launcher: what PelraLio.Program does for the old
    /// launcher (logs, fonts, scrubbing), plus the path relations the relocation needs.
    /// </summary>
    internal static class K3
    {
        public static int LauncherBuild;
        public static string LauncherVersion = "";
        // The folder of launcher3k.log; RealEngines.Setup points it at the data folder.
        public static string LogDir = Program.DataDir;
        // The game folder an entry point keeps working from, "" otherwise.
        public static string EntryGameDir = "";
        // "system32" once SetDefaultDllDirectories took, "nocwd" for SetDllDirectory(""), else "default".
        public static string DllSearchMode = "";
        // Art.EmbeddedFamilies, handed in by ShellFonts.Startup.
        public static Func<FontFamily[]> EmbeddedFamilies;
        // The launcher's own files beside a game: no game job may remove or replace them.
        public static readonly HashSet<string> ProtectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One switch for both launchers: PelraLio.Program's fonts read the same flag.
        /// </summary>
        public static bool FontSafeMode
        {
            get { return PelraLio.Program.FontSafeMode; }
            set { PelraLio.Program.FontSafeMode = value; }
        }

        public static string SelfExe
        {
            get { try { return typeof(K3).Assembly.Location ?? ""; } catch { return ""; } }
        }

        public static string[] InstallMarks
        {
            get
            {
                List<string> marks = new List<string>();
                foreach (ServerProfile p in Profiles.WithLegacy()) if (!string.IsNullOrEmpty(p.InstallMark)) marks.Add(p.InstallMark);
                return marks.ToArray();
            }
        }

        public static void InitProcess()
        {
            // The same process settings as the old launcher's Main: POST bodies go at once, and
            // TLS 1.1/1.2 are on before the first request.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 8;
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls; } catch { } }
        }

        /// <summary>
        /// DLLs load from System32 only, so a ddraw.dll beside the launcher (entry point in a game
        /// folder) is never loaded by it and stays updatable.
        /// </summary>
        public static void HardenDllSearch()
        {
            try { if (SetDefaultDllDirectories(0x800)) { DllSearchMode = "system32"; return; } } catch { }
            try { if (SetDllDirectory("")) { DllSearchMode = "nocwd"; return; } } catch { }
            DllSearchMode = "default";
        }

        public static void ProtectFile(string path)
        {
            try { ProtectedFiles.Add(Path.GetFullPath(path)); } catch { }
        }

        public static void CrashLog(string where, Exception e) { PelraLio.Program.CrashLog(where, e); }

        public static Font F(float size) { return F(size, FontStyle.Regular); }
        public static Font F(float size, FontStyle style)
        {
            // In font safe mode the embedded families come before the generic ones the old
            // launcher falls back to.
            if (FontSafeMode && EmbeddedFamilies != null)
            {
                try { foreach (FontFamily f in EmbeddedFamilies()) if (f.IsStyleAvailable(style)) return new Font(f, size, style); }
                catch { }
            }
            return PelraLio.Program.F(size, style);
        }

        /// <summary>
        /// PelraLio.Program.Scrub, then every profile's own host as well.
        /// </summary>
        public static string Scrub(string s)
        {
            s = PelraLio.Program.Scrub(s);
            if (s.Length == 0) return s;
            foreach (ServerProfile p in Profiles.WithLegacy())
            {
                string h = new EngineCore(p, "").DefaultHost;
                if (!string.IsNullOrEmpty(h)) s = Regex.Replace(s, Regex.Escape(h), "[server]", RegexOptions.IgnoreCase);
            }
            return s;
        }
        public static string Clean(Exception e) { return Scrub(PelraLio.Program.Clean(e)); }

        /// <summary>Trims a server text (no carriage returns) and cuts it to n characters.</summary>
        public static string Clip(string s, int n) { s = (s ?? "").Replace("\r", "").Trim(); return s.Length > n ? s.Substring(0, n) : s; }

        /// <summary>
        /// The body as UTF-8, at most max bytes of it; the rest is not read.
        /// </summary>
        public static string ReadText(WebResponse resp, int max)
        {
            using (Stream s = resp.GetResponseStream())
            {
                byte[] buf = new byte[max];
                int read = 0, n;
                while (read < max && (n = s.Read(buf, read, max - read)) > 0) read += n;
                return Encoding.UTF8.GetString(buf, 0, read);
            }
        }

        /// <summary>
        /// A relative path that stays below the root it is joined to: not empty, not rooted, no
        /// drive or scheme colon, no ".." step, no control characters.
        /// </summary>
        public static bool RelOk(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel[0] == '/' || rel[0] == '\\' || rel.IndexOf(':') >= 0) return false;
            foreach (char c in rel) if (c < 32) return false;
            foreach (string step in rel.Split('/', '\\')) if (step == "..") return false;
            return true;
        }

        // ---- path relations: 0 apart, 1 the same, 2 a inside b, 3 b inside a, -1 unreadable ----
        static string Norm(string p)
        {
            return Path.GetFullPath(p).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
        }
        public static int Relation(string a, string b)
        {
            try
            {
                string x = Norm(a), y = Norm(b);
                string sep = Path.DirectorySeparatorChar.ToString();
                if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) return 1;
                if (x.StartsWith(y + sep, StringComparison.OrdinalIgnoreCase)) return 2;
                if (y.StartsWith(x + sep, StringComparison.OrdinalIgnoreCase)) return 3;
                return 0;
            }
            catch { return -1; }
        }
        // Junctions and links resolved first, so a linked folder is seen where it really is.
        public static int RelationReal(string a, string b) { return Relation(RealPath(a), RealPath(b)); }
        public static bool Under(string path, string dir) { return Relation(path, dir) == 2; }

        /// <summary>
        /// The final path of an existing file or folder (Windows resolves junctions and links);
        /// otherwise, or where that call is missing, the full path.
        /// </summary>
        public static string RealPath(string path)
        {
            try
            {
                IntPtr h = CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
                if (h != new IntPtr(-1))
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder(1024);
                        uint n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
                        if (n > 0 && n < sb.Capacity)
                        {
                            string r = sb.ToString();
                            if (r.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + r.Substring(8);
                            return r.StartsWith(@"\\?\", StringComparison.Ordinal) ? r.Substring(4) : r;
                        }
                    }
                    finally { CloseHandle(h); }
                }
            }
            catch { }
            try { return Path.GetFullPath(path); } catch { return path ?? ""; }
        }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetDefaultDllDirectories(uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetDllDirectory(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(IntPtr h, StringBuilder path, uint size, uint flags);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    }
}
