/*
 * Drives PelraLio's Updater from start to finish against Srv, an HttpListener on a free loopback
 * port. Srv serves a manifest built from its Files table, plus those files. Each test gets a fresh
 * target folder and server. Run reads the manifest, compares local files by size, time and SHA-256
 * through a hash cache, and either downloads what differs or leaves it in Pending for
 * DownloadPending. Srv records each requested path and User-Agent so tests can count fetches. Lie
 * swaps the served bytes without touching the manifest, which provokes hash failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Launchers.Tests
{
    // The old launcher's download engine (PelraLio.Updater) against a tiny loopback server.
    public class UpdaterTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "k3upd_" + Guid.NewGuid().ToString("N"));
        readonly Srv srv = new Srv();
        /// <summary>
        /// 200000 bytes of i*7 cut to a byte, for example i = 37 gives 259, stored as 3. The file
        /// is large enough that progress is reported in several steps.
        /// </summary>
        static readonly byte[] Pak = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
        static readonly byte[] Map = Encoding.ASCII.GetBytes("map 299");

        public UpdaterTests()
        {
            Directory.CreateDirectory(dir);
            srv.Files["SOLData.pak"] = Pak;
            srv.Files["data/Map/Map_299.dat"] = Map;
        }
        public void Dispose() { srv.Dispose(); try { Directory.Delete(dir, true); } catch { } }

        /// <summary>
        /// Only the live server is listed. RelaunchAfterSelfUpdate is off, so a self-update here
        /// starts no process.
        /// </summary>
        Updater New(bool auto) { return new Updater(dir, new List<string> { srv.Base }) { AutoDownload = auto, RelaunchAfterSelfUpdate = false }; }
        /// <summary>
        /// Manifest-style '/' paths are turned into local paths under the test folder.
        /// </summary>
        string At(string p) { return Path.Combine(dir, p.Replace('/', Path.DirectorySeparatorChar)); }

        [Fact]
        public void FirstInstall_DeadBaseFirst_MirrorAnswers_AllFilesInPlace()
        {
            // a closed loopback port first: the next base in the list serves everything
            var u = new Updater(dir, new List<string> { "http://127.0.0.1:" + Srv.FreePort() + "/launcher/", srv.Base }) { AutoDownload = true };
            var said = new List<string>(); long last = 0, total = 0;
            u.Status += s => { lock (said) said.Add(s); };
            // Progress reports bytes done and the total. The last call must report the manifest's
            // full size as both.
            u.Progress += (d, t) => { last = d; total = t; };
            u.Run();
            Assert.Equal(Pak, File.ReadAllBytes(At("SOLData.pak")));
            Assert.Equal(Map, File.ReadAllBytes(At("data/Map/Map_299.dat")));
            Assert.Null(u.Pending);
            Assert.False(u.SelfUpdatePending);
            Assert.Equal(u.Manifest.TotalSize(), total);
            Assert.Equal(total, last);
            // Status names each download as n/total, and the second of two is the data/Map file.
            Assert.Contains(said, s => s.StartsWith("ดาวน์โหลด 2/2 : data"));
            // Finished downloads leave no .part file anywhere under the folder.
            Assert.Empty(Directory.GetFiles(dir, "*.part", SearchOption.AllDirectories));
            Assert.Equal("3KGame.exe", u.Manifest.game);
            Assert.Equal(31010, u.Manifest.loginPort);
            Assert.Equal("news one", u.Manifest.news[0].title);
            // Every request, the manifest included, carries Program.USER_AGENT.
            Assert.All(srv.Agents, a => Assert.Equal(PelraLio.Program.USER_AGENT, a));
        }

        [Fact]
        public void DamagedFile_IsFoundByHash_AndOnlyItIsFetchedAgain()
        {
            New(true).Run();
            // Flipping one bit keeps the size, so only a new hash can reveal the damage.
            var bad = (byte[])Pak.Clone(); bad[1234] ^= 0xFF;           // same size, other bytes
            File.WriteAllBytes(At("SOLData.pak"), bad);
            // A write time a minute later differs from the cached one, so the file is hashed again
            // instead of trusted.
            File.SetLastWriteTimeUtc(At("SOLData.pak"), DateTime.UtcNow.AddMinutes(1));
            srv.Hits.Clear();
            New(true).Run();
            Assert.Equal(Pak, File.ReadAllBytes(At("SOLData.pak")));
            Assert.Single(srv.Hits, h => h.Contains("SOLData.pak"));
            Assert.DoesNotContain(srv.Hits, h => h.Contains("Map_299"));
        }

        [Fact]
        public void CachedHash_HidesDamageWithTheSameTime_UntilTheCacheIsDropped()
        {
            New(true).Run();
            var t = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);  // whole seconds: Mono sets times to the microsecond
            File.SetLastWriteTimeUtc(At("SOLData.pak"), t);
            // A run with AutoDownload off stores SOLData.pak's hash in the cache together with
            // time t.
            New(false).Run();
            var bad = (byte[])Pak.Clone(); bad[0] ^= 0xFF;
            File.WriteAllBytes(At("SOLData.pak"), bad);
            // Same size and the same time t as the cached entry, with different bytes.
            File.SetLastWriteTimeUtc(At("SOLData.pak"), t);
            var u = New(false); u.Run();
            Assert.Null(u.Pending);                                      // size and time unchanged: the cached hash stands
            File.Delete(At(Updater.CACHE));                              // F5 drops launcher.cache
            u = New(false); u.Run();
            Assert.Equal("SOLData.pak", Assert.Single(u.Pending).path);
        }

        [Fact]
        public void AutoDownloadOff_OffersPending_DownloadPendingFetchesThem()
        {
            var u = New(false);
            u.Run();
            Assert.Equal(2, u.Pending.Count);
            // PendingBytes is the sum of the pending sizes: 200000 + 7 = 200007.
            Assert.Equal(Pak.Length + Map.Length, u.PendingBytes);
            Assert.False(File.Exists(At("SOLData.pak")));
            u.DownloadPending();
            Assert.Null(u.Pending);
            Assert.Equal(0, u.PendingBytes);
            Assert.Equal(Map, File.ReadAllBytes(At("data/Map/Map_299.dat")));
        }

        [Fact]
        public void WrongHashFromServer_Throws_AndLeavesNoFileInPlace()
        {
            // Zeros of the right length pass the size check but fail the manifest's hash.
            srv.Lie["SOLData.pak"] = new byte[Pak.Length];              // right size, wrong content
            // Any exception type counts.
            Assert.ThrowsAny<Exception>(() => New(true).Run());
            Assert.False(File.Exists(At("SOLData.pak")));
            Assert.Empty(Directory.GetFiles(dir, "*.part"));
        }

        [Fact]
        public void NewerLauncherBuild_IsTakenFirst_OldExeSetAside()
        {
            var exe = At(PelraLio.Program.EXE_NAME);
            File.WriteAllText(exe, "old build");
            var nb = Encoding.ASCII.GetBytes("new build K3L/31");
            srv.Files["bin/3K-Classic.exe"] = nb;
            // The launcher entry advertises Program.VERSION + 1 and ends with a comma, because
            // Manifest places it ahead of "game".
            srv.Launcher = "\"launcher\":{\"version\":" + (PelraLio.Program.VERSION + 1) + ",\"url\":\"bin/3K-Classic.exe\",\"size\":" + nb.Length + ",\"sha256\":\"" + Srv.Sha(nb) + "\"},";
            var u = New(true);
            u.Run();
            Assert.True(u.SelfUpdatePending);
            Assert.Equal(nb, File.ReadAllBytes(exe));
            // The old exe is kept under EXE_NAME plus ".old-" and a suffix that is not checked.
            // Exactly one such file must exist.
            Assert.Equal("old build", File.ReadAllText(Assert.Single(Directory.GetFiles(dir, PelraLio.Program.EXE_NAME + ".old-*"))));
            Assert.False(File.Exists(At("SOLData.pak")));               // the game files wait for the new build
            // The NEW_EXE staging file must not be left behind.
            Assert.False(File.Exists(At(Updater.NEW_EXE)));
        }

        // Serves /launcher/<file> from Files (Lie overrides the bytes, not the manifest) and the
        // manifest for any other name under /launcher/.
        sealed class Srv : IDisposable
        {
            /// <summary>
            /// Lie changes only the bytes served for a path. The manifest still describes Files.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(), Lie = new Dictionary<string, byte[]>();
            public readonly List<string> Hits = new List<string>(), Agents = new List<string>();
            public string Launcher = "";
            public readonly string Base;
            readonly HttpListener l = new HttpListener();

            public Srv()
            {
                // The prefix ends in a slash, as HttpListener requires. Only paths under
                // /launcher/ reach Loop.
                Base = "http://127.0.0.1:" + FreePort() + "/launcher/";
                l.Prefixes.Add(Base); l.Start();
                new Thread(Loop) { IsBackground = true }.Start();
            }
            public static int FreePort() { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); int p = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); return p; }
            public static string Sha(byte[] b) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2"))); }

            string Manifest()
            {
                // bin/ entries stay out of files, so the launcher build appears only through the
                // Launcher fragment. Each '/' becomes an escaped backslash: data/Map/Map_299.dat
                // is written as data\\Map\\Map_299.dat in the JSON and decodes to
                // data\Map\Map_299.dat.
                var files = Files.Where(f => !f.Key.StartsWith("bin/")).Select(f =>
                    "{\"path\":\"" + f.Key.Replace("/", "\\\\") + "\",\"size\":" + f.Value.Length + ",\"sha256\":\"" + Sha(f.Value) + "\"}");
                return "{" + Launcher + "\"game\":\"3KGame.exe\",\"loginPort\":31010,\"news\":[{\"title\":\"news one\",\"url\":\"http://127.0.0.1/n\"}],\"files\":[" + string.Join(",", files) + "]}";
            }

            void Loop()
            {
                while (l.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose stops the listener, which ends the loop.
                    try { c = l.GetContext(); } catch { return; }
                    // The path after /launcher/ is unescaped, so it matches the keys of Files and
                    // Lie.
                    string p = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.Substring("/launcher/".Length));
                    lock (Hits) { Hits.Add(p); Agents.Add(c.Request.UserAgent); }
                    byte[] b;
                    // Any path that is not a file gets the manifest, so the manifest's own name
                    // does not matter.
                    if (!Lie.TryGetValue(p, out b) && !Files.TryGetValue(p, out b)) b = Encoding.UTF8.GetBytes(Manifest());
                    // Errors from a client that closed early are ignored, and the loop keeps
                    // serving.
                    try { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } catch { }
                }
            }
            public void Dispose() { try { l.Stop(); l.Close(); } catch { } }
        }
    }
}
