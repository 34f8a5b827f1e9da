using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace QuavoRia
{
    /// <summary>
    /// Per server profile, what PelraLio.Program does for the old launcher: base and mirror roots,
    /// site roots, game host, user agent, manifest name and crash log, read from the profile
    /// instead of constants. Dir is the game folder ("" while there is none).
    /// </summary>
    internal sealed class EngineCore
    {
        public readonly ServerProfile Profile;
        public string Dir;
        public string UserAgent;

        public EngineCore(ServerProfile profile, string dir)
        {
            Profile = profile;
            Dir = dir ?? "";
            UserAgent = profile.UserAgent;
        }

        public string DefaultBase { get { return Profile.Decode(Profile.EncBase); } }
        public string DefaultHost { get { try { return new Uri(DefaultBase).Host; } catch { return ""; } } }
        public string ManifestName { get { return Profile.Decode(Profile.EncManifest); } }

        /// <summary>
        /// A folder without a trailing separator, "" for none.
        /// </summary>
        public static string NormDir(string dir)
        {
            return string.IsNullOrEmpty(dir) ? "" : Path.GetFullPath(dir).TrimEnd('\\', '/');
        }
        public bool OwnFolder() { return Dir.Length > 0 && Directory.Exists(Dir); }
        public string PathIn(string name) { return Path.Combine(Dir, name); }

        public void CrashLog(string where, Exception e) { K3.CrashLog(Profile.Id + " " + where, e); }

        /// <summary>
        /// The tester key of the old launcher.ini (KeepOld.TESTKEY), read from launcher3k.ini
        /// beside the launcher, else from launcher.ini there. Only an http(s) URL on the profile's
        /// default host or on loopback is honoured.
        /// </summary>
        public string BaseUrl()
        {
            string k = new ShellSettings(Path.Combine(Program.DataDir, "launcher3k.ini")).Get(KeepOld.TESTKEY, null)
                ?? PelraLio.Program.Ini(KeepOld.TESTKEY);
            if (!string.IsNullOrEmpty(k))
            {
                if (!k.EndsWith("/")) k += "/";
                try
                {
                    Uri u = new Uri(k);
                    if ((u.Scheme == "http" || u.Scheme == "https") && (u.IsLoopback || string.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase))) return k;
                }
                catch { }
            }
            return DefaultBase;
        }

        /// <summary>Ordered root URLs (game path on each), deduplicated; as PelraLio.Program.BaseUrls.</summary>
        public List<string> BaseUrls()
        {
            List<string> list = new List<string> { BaseUrl() };
            if (string.Equals(list[0], DefaultBase, StringComparison.OrdinalIgnoreCase))
            {
                foreach (byte[] ob in Profile.EncMirrors ?? new byte[0][]) { string m = Profile.Decode(ob); if (!list.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) list.Add(m); }
            }
            else
            {
                // A tester URL under /launcher_test/ on the default host (or loopback) gets the
                // same mirror failover as the live path, plain mirrors first.
                try
                {
                    Uri u = new Uri(list[0]);
                    bool testPath = string.Equals(u.AbsolutePath, "/launcher_test/", StringComparison.OrdinalIgnoreCase);
                    if (testPath && (string.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase) || u.IsLoopback))
                    {
                        List<string> swap = new List<string>();
                        foreach (string m in MirrorRoots()) { Uri mu = new Uri(m); swap.Add(mu.Scheme + "://" + mu.Authority + u.AbsolutePath); }
                        swap.Sort((a, b) => (a.StartsWith("https") ? 1 : 0) - (b.StartsWith("https") ? 1 : 0));
                        foreach (string m in swap) if (!list.Exists(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) list.Add(m);
                    }
                }
                catch { }
            }
            return list;
        }

        /// <summary>K3MIRROR_TEST (';'-separated, loopback entries only), else the profile's mirrors.</summary>
        private List<string> MirrorRoots()
        {
            List<string> list = new List<string>();
            string test = Environment.GetEnvironmentVariable("K3MIRROR_TEST");
            if (!string.IsNullOrEmpty(test)) { foreach (string m in test.Split(';')) { try { Uri u = new Uri(m.Trim()); if (u.IsLoopback) list.Add(m.Trim()); } catch { } } if (list.Count > 0) return list; }
            foreach (byte[] ob in Profile.EncMirrors ?? new byte[0][]) list.Add(Profile.Decode(ob));
            return list;
        }

        /// <param name="httpsFirst">The HTTPS mirrors come before the base URLs.</param>
        public List<string> SiteRoots(bool httpsFirst)
        {
            List<string> list = new List<string>();
            List<string> urls = new List<string>(BaseUrls());
            if (httpsFirst) { List<string> edges = new List<string>(); foreach (string m in MirrorRoots()) if (m.StartsWith("https", StringComparison.OrdinalIgnoreCase)) edges.Add(m); urls.InsertRange(0, edges); }
            foreach (string b in urls)
            {
                try { Uri u = new Uri(b); string r = u.Scheme + "://" + u.Authority + "/"; if (!list.Contains(r)) list.Add(r); } catch { }
            }
            return list;
        }

        /// <summary>The base URL's host when it is a literal IP address, otherwise the default host.</summary>
        public string GameHost()
        {
            try
            {
                string h = new Uri(BaseUrl()).Host;
                IPAddress ip;
                if (IPAddress.TryParse(h, out ip)) return h;
            }
            catch { }
            return DefaultHost;
        }
    }
}
