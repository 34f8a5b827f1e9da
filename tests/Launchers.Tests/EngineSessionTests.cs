/*
 * Runs the classic profile's EngineSession through polling, install, forced checks, pending
 * updates, pause/resume/cancel, uninstall and the GM check against a loopback HttpListener that
 * answers status, maint, maintgm, file and manifest requests. Each test gets its own temp data
 * folder, with launcher3k.ini pointing k3dbg at the server's launcher base and K3MIRROR_TEST
 * pointing at its root, and Dispose puts DataDir and the environment back. The engine hands state
 * changes to Host.Post, which runs them under the host's lock, so Wait reads its condition under
 * that same lock. The class joins the "core-serial" collection because it changes process-wide
 * statics such as DataDir, NoticeSink and ClassicStarter.Spawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Launchers.Tests
{
    // The card engine (EngineSession) of the classic profile against a loopback stand-in that
    // serves the manifest, the files, status/maint/maintgm and a login port.
    [Collection("core-serial")]
    public class EngineSessionTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance (a Guid in "N" form is 32 hex digits), removed again in
        /// Dispose.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "k3es_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// DataDir is static, so its old value is kept here and restored in Dispose for the tests
        /// that run after this one.
        /// </summary>
        readonly string oldData = QuavoRia.Program.DataDir;
        readonly Stand srv = new Stand();
        readonly Host host = new Host();
        /// <summary>
        /// Collects every notice text from NoticeSink; the sink locks the list because notices can
        /// arrive from worker threads.
        /// </summary>
        readonly List<string> said = new List<string>();
        /// <summary>
        /// Not readonly: the legacy test disposes this engine and replaces it with one built on
        /// another profile.
        /// </summary>
        EngineSession e;

        public EngineSessionTests()
        {
            Directory.CreateDirectory(root);
            QuavoRia.Program.DataDir = root;
            // The ini is written before the EngineSession is built at the end of the constructor,
            // so it is already in place when the engine is created.
            File.WriteAllText(Path.Combine(root, "launcher3k.ini"), "k3dbg=" + srv.Base + "\r\n");
            Environment.SetEnvironmentVariable("K3MIRROR_TEST", srv.Root);
            srv.Files["3KGame.exe"] = Encoding.ASCII.GetBytes("MZ game");
            // 300,000 bytes in a repeating pattern of (i*13) truncated to a byte, so a single
            // flipped byte changes the content but not the size.
            srv.Files["SOLData.pak"] = Enumerable.Range(0, 300000).Select(i => (byte)(i * 13)).ToArray();
            srv.Files["data/Map_299.dat"] = Encoding.ASCII.GetBytes("map 299");
            // NoticeSink is static, so Dispose resets it to null to stop later tests writing into
            // this instance's list.
            EngineSession.NoticeSink = (t, s) => { lock (said) said.Add(s); };
            e = new EngineSession(Profiles.Classic(), host, "");
        }

        public void Dispose()
        {
            // The engine is disposed first, while the server and the folder are still there; a
            // failed folder delete is ignored so cleanup never fails a test.
            e.Dispose();
            EngineSession.NoticeSink = null;
            QuavoRia.Program.DataDir = oldData;
            Environment.SetEnvironmentVariable("K3MIRROR_TEST", null);
            srv.Dispose();
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// The classic install folder; its name matches the 3K-Classic.install marker and the
        /// host.OwnDir the tests expect.
        /// </summary>
        string Game { get { return Path.Combine(root, "3K-Classic"); } }
        /// <summary>
        /// Manifest keys use '/', so At converts them into a real path under the install folder.
        /// </summary>
        string At(string p) { return Path.Combine(Game, p.Replace('/', Path.DirectorySeparatorChar)); }

        // Read under the host's lock: a posted state change (Done) is seen whole, never half made.
        void Wait(Func<bool> ok)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 20 ms and fails with "timed out" after 30 s; because ok() runs under the
            // host's lock, it never sees a state change that Post is still applying.
            while (true) { lock (host) if (ok()) return; Assert.True(sw.ElapsedMilliseconds < 30000, "timed out"); Thread.Sleep(20); }
        }

        void Installed()
        {
            // Install returns before the work is done, so the helper waits for Busy to drop and
            // then reports StatusText if the install failed.
            e.Install(Game);
            Wait(() => !e.Busy);
            Assert.True(e.Installed, e.StatusText);
        }

        // What the window shows from the start: state, players plus the manifest's online_add,
        // news with its tag, links, then maintenance on the next poll; each change raises Changed.
        [Fact]
        public void Poll_ShowsServerPlayersNewsLinks_ThenMaintenance()
        {
            int changed = 0;
            // Changed can fire from worker threads, so the count is kept with Interlocked.
            e.Changed += () => Interlocked.Increment(ref changed);
            // Nothing is known about the server before the first Poll.
            Assert.Null(e.ServerOnline);
            e.Poll();
            Wait(() => e.ServerOnline != null);
            Assert.True(e.ServerOnline);
            // Players comes from status.php (120) and OnlineAdd from the manifest's online_add
            // (30), so the pill shows 120 + 30 = 150.
            Assert.Equal(120, e.Players);
            Assert.Equal(30, e.OnlineAdd);
            string pill; int dot;
            ShellLogic.CardPill(e, out pill, out dot);
            Assert.Equal("ออนไลน์ 150 คน", pill);
            Assert.Equal("ข่าวหนึ่ง", e.News[0].title);
            Assert.Equal("ประกาศ", e.News[0].tag);
            Assert.Equal("http://127.0.0.1/fanpage", e.LinkUrl("page"));
            // InstallBytes is the sum of the manifest sizes: 7 + 300,000 + 7 = 300,014 bytes.
            Assert.Equal(srv.Files.Values.Sum(b => (long)b.Length), e.InstallBytes);
            Assert.True(changed > 0);

            // Maint is volatile so the server's pool threads see the new answer; the second Poll
            // then turns maintenance on and the pill switches to the maintenance label.
            srv.Maint = "{\"on\":true,\"message\":\"ปรับปรุงระบบ\",\"eta\":\"18:00\"}";
            e.Poll();
            Wait(() => e.MaintOn);
            Assert.Equal("ปรับปรุงระบบ", e.MaintMessage);
            ShellLogic.CardPill(e, out pill, out dot);
            Assert.Equal("ปิดปรับปรุง", pill);
        }

        // Install claims the folder through the starter, records it as this launcher's own and
        // downloads every file of the manifest.
        [Fact]
        public void Install_ClaimsFolder_DownloadsGame_KeepsOwnRecord()
        {
            Installed();
            foreach (var f in srv.Files) Assert.Equal(f.Value, File.ReadAllBytes(At(f.Key)));
            // The marker file and the host record together mark the folder as this launcher's own
            // install; the recorded id is 32 characters long.
            Assert.True(File.Exists(At("3K-Classic.install")));
            Assert.Equal(Game, host.OwnDir);
            Assert.Equal(32, host.OwnId.Length);
        }

        // F5: a damaged file of the same size is found by its hash and fetched again.
        [Fact]
        public void ForcedCheck_FindsDamagedAndMissingFiles()
        {
            Installed();
            // XOR with 0x5A at offset 777 keeps the file length, so only a hash comparison can
            // detect the damage.
            var bad = File.ReadAllBytes(At("SOLData.pak")); bad[777] ^= 0x5A;
            File.WriteAllBytes(At("SOLData.pak"), bad);
            File.Delete(At("data/Map_299.dat"));
            // Check(true) forces a full re-check: the damaged file is fetched again and the
            // deleted map is restored.
            e.Check(true);
            Wait(() => !e.Busy);
            Assert.Equal(srv.Files["SOLData.pak"], File.ReadAllBytes(At("SOLData.pak")));
            Assert.True(File.Exists(At("data/Map_299.dat")));
            Assert.False(e.HasPendingUpdate);
        }

        // Auto-update off: a new file waits for the choice. "Play without" starts the game with
        // the profile's token and tells the host; "update now" fetches it.
        [Fact]
        public void PendingUpdate_SkipPlays_UpdateNowFetches()
        {
            Installed();
            e.Poll();
            Wait(() => e.ServerOnline == true);
            var started = new List<ProcessStartInfo>();
            var old = ClassicStarter.Spawn;
            // Spawn is replaced so no process starts: the ProcessStartInfo is captured and the
            // current process is handed back. The finally block restores it.
            ClassicStarter.Spawn = psi => { started.Add(psi); return Process.GetCurrentProcess(); };
            try
            {
                // The new bytes change both the size and the hash of one manifest entry, so with
                // auto-update off Check(false) leaves exactly one file pending.
                srv.Files["data/Map_299.dat"] = Encoding.ASCII.GetBytes("map 299 v2");
                e.Check(false);
                Wait(() => !e.Busy);
                Assert.True(e.HasPendingUpdate);
                Assert.Equal(1, e.PendingCount);
                Assert.Equal("มีอัปเดต", e.PlayText);
                Assert.True(e.CanPlay);

                // Asserted without Wait: SkipUpdate clears the pending state and starts the game
                // before it returns, and the old file is left on disk.
                e.SkipUpdate();
                Assert.False(e.HasPendingUpdate);
                Assert.Single(started);
                // The game receives the profile's token in the K3S environment variable.
                Assert.Equal(Profiles.Classic().Token(), started[0].EnvironmentVariables["K3S"]);
                Assert.Equal(1, host.Started);
                Assert.Equal("map 299", File.ReadAllText(At("data/Map_299.dat")));

                // UpdateNow runs asynchronously and fetches the pending file, which clears
                // HasPendingUpdate.
                e.UpdateNow();
                Wait(() => !e.Busy);
                Assert.Equal("map 299 v2", File.ReadAllText(At("data/Map_299.dat")));
                Assert.False(e.HasPendingUpdate);
            }
            finally { ClassicStarter.Spawn = old; }
        }

        // Pause ends the download with its .part kept; resume asks for the rest only. A cancel
        // keeps the .part too.
        [Fact]
        public void PauseResumeCancel_FollowTheDownloadStates()
        {
            // 2,000,000 bytes in 32,768-byte chunks is 62 writes; with a 15 ms sleep after each,
            // the file takes about 930 ms, long enough to pause it part way through.
            srv.Files["SOLData.pak"] = Enumerable.Range(0, 2000000).Select(i => (byte)(i * 7)).ToArray();
            srv.Slow = 15;
            e.Install(Game);
            Wait(() => e.DownloadControl == DownloadCtl.DL_RUNNING && e.Progress > 0.05);
            // Pause is two-step: DL_STOPPING at once, then DL_PAUSED once the worker has finished.
            e.PauseDownload();
            Assert.Equal(DownloadCtl.DL_STOPPING, e.DownloadControl);
            Wait(() => !e.Busy);
            Assert.Equal(DownloadCtl.DL_PAUSED, e.DownloadControl);
            Assert.Equal(DownloadCtl.T_PAUSED, e.StatusText);
            Assert.Equal("หยุดชั่วคราว", e.PlayText);
            // The partial file stays on disk, shorter than the full file and not empty.
            long part = new FileInfo(At("SOLData.pak.part")).Length;
            Assert.True(part > 0 && part < 2000000);

            e.ResumeDownload();
            Wait(() => e.DownloadControl == DownloadCtl.DL_RUNNING);
            // Cancel ends at DL_NONE with T_CANCELLED, but like pause it keeps the .part file.
            e.CancelDownload();
            Wait(() => !e.Busy);
            Assert.Equal(DownloadCtl.DL_NONE, e.DownloadControl);
            Assert.Equal(DownloadCtl.T_CANCELLED, e.StatusText);
            Assert.True(File.Exists(At("SOLData.pak.part")));

            srv.Slow = 0;
            e.ResumeDownload();                          // not paused: nothing happens
            Assert.False(e.Busy);
            // With the delay off, the forced check finishes the file; a Range offset above 0 shows
            // that it resumed from the kept .part.
            e.Check(true);
            Wait(() => !e.Busy);
            Assert.Equal(srv.Files["SOLData.pak"], File.ReadAllBytes(At("SOLData.pak")));
            // Ranges is filled by the server's pool threads, so it is read under its lock.
            lock (srv.Ranges) Assert.Contains(srv.Ranges, r => r > 0);
        }

        // Uninstall removes the manifest's files and the launcher's marks, never a file of the
        // player's or one of the launcher's protected files.
        [Fact]
        public void Uninstall_RemovesOnlyTheGamesFiles()
        {
            // The game folder's launcher3k.ini is protected, and the server also lists a file of
            // that name, so install must skip it.
            K3.ProtectFile(At("launcher3k.ini"));
            srv.Files["launcher3k.ini"] = Encoding.ASCII.GetBytes("server copy");
            Installed();
            Assert.False(File.Exists(At("launcher3k.ini")));    // never fetched over the launcher's own
            File.WriteAllText(At("mynotes.txt"), "mine");
            File.WriteAllText(At("data/screenshot.bmp"), "mine");
            File.WriteAllText(At("launcher3k.ini"), "selected=classic");
            // By now the manifest has four entries, the protected one among them; the preview must
            // report the count shown.
            string preview = e.UninstallPreview();
            Assert.Contains("จะลบไฟล์เกม 5 ไฟล์", preview);

            e.Uninstall();
            Assert.False(File.Exists(At("SOLData.pak")));
            Assert.False(File.Exists(At("data/Map_299.dat")));
            Assert.False(File.Exists(At("3K-Classic.install")));
            Assert.Equal("mine", File.ReadAllText(At("mynotes.txt")));
            Assert.Equal("mine", File.ReadAllText(At("data/screenshot.bmp")));
            Assert.Equal("selected=classic", File.ReadAllText(At("launcher3k.ini")));
            // Uninstall clears GameDir, and SetOwnInstall with a null id and the same folder
            // clears the host's record.
            Assert.Equal("", e.GameDir);
            Assert.Null(host.OwnId);
            Assert.Contains(said, s => s.StartsWith("ถอนการติดตั้งเรียบร้อยแล้ว"));
        }

        // The legacy card's Updater asks for its own manifest with its own user agent; the old
        // launcher's newer build in the manifest does not hold back the game's files.
        // Only legacy can: the classic manifest name is the Updater's own default, legacy's is not.
        [Fact]
        public void LegacyInstall_OwnManifestAndAgent_LauncherBuildSkipped()
        {
            // A launcher entry is injected at the start of the manifest, with build 999 pointing
            // at a game file; the install must still fetch every game file.
            srv.Launcher = "\"launcher\":{\"version\":999,\"url\":\"data/Map_299.dat\",\"size\":7},";
            // This core is only used to read the legacy profile's UserAgent and ManifestName.
            var core = new EngineCore(Profiles.Legacy(), "");
            // The classic engine from the constructor is disposed before it is replaced; Dispose
            // later disposes the new one.
            e.Dispose();
            e = new EngineSession(core.Profile, host, "");
            Installed();
            lock (srv.Seen)
            {
                // The "?t=1" query is only there to build a Uri; AbsolutePath drops it, just as
                // Seen keeps only the path before '?'.
                Assert.Contains(core.UserAgent + " " + new Uri(srv.Base + core.ManifestName + "?t=1").AbsolutePath, srv.Seen);
                // Every request, files included, must carry the legacy user agent.
                Assert.All(srv.Seen, s => Assert.StartsWith(core.UserAgent + " ", s));
            }
        }

        // A stop thrown from Progress (pause, cancel) ends the download: no other base is tried.
        [Fact]
        public void Updater_StopFromProgress_TriesNoOtherBase()
        {
            // Only SOLData.pak is left: 2,000,000 zero bytes, served slowly.
            srv.Files.Remove("3KGame.exe"); srv.Files.Remove("data/Map_299.dat");
            srv.Files["SOLData.pak"] = new byte[2000000];
            srv.Slow = 15;
            Directory.CreateDirectory(Game);
            // The same base is listed twice, so any retry on a second base would show up as a
            // second Range entry.
            var u = new PelraLio.Updater(Game, new List<string> { srv.Base, srv.Base });
            // The throw fires only once Downloading is true, i.e. from inside the file transfer.
            u.Progress += (d, t) => { if (u.Downloading) throw new OperationCanceledException(); };
            Assert.Throws<OperationCanceledException>(() => u.Run());
            // A single Ranges entry means just one file request was made.
            lock (srv.Ranges) Assert.Single(srv.Ranges);
        }

        // GM unlock posts to the profile's maintgm page: a chief's id passes, another is refused
        // with the server's message.
        [Fact]
        public void GmCheck_AsksTheServer()
        {
            string msg;
            // The server accepts only the exact body "account=gm_owner&password=secret"; anything
            // else gets a 403 with the refusal message, which GmCheck hands back in msg.
            Assert.True(e.GmCheck("gm_owner", "secret", out msg));
            Assert.False(e.GmCheck("gm_owner", "wrong", out msg));
            Assert.Equal("ไม่ใช่ไอดี GM", msg);
        }

        // The window's home button on a machine that can't open an address: the toast tells so.
        [Fact]
        public void Window_HomeLinkThatCannotOpen_ShowsTheToast()
        {
            const System.Reflection.BindingFlags ANY = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
            // The setup method and the window internals below are reached through reflection with
            // flags that match any member.
            typeof(ShellForm).Assembly.GetType("QuavoRia.RealEngines").GetMethod("Setup", ANY).Invoke(null, null);
            Lay.Load(Art.ReadText("layout.json"));
            // The window reads the settings from the same ini in the test folder.
            var f = QuavoRia.Program.MakeWindow(new ShellSettings(Path.Combine(root, "launcher3k.ini")), 0);
            try
            {
                // A click on "home" goes through DoClick; the toast is then read from the form's
                // view field.
                typeof(ShellForm).GetMethod("DoClick", ANY).Invoke(f, new object[] { "home" });
                Assert.Equal("เปิดลิงก์ไม่ได้", ((ViewState)typeof(ShellForm).GetField("view", ANY).GetValue(f)).Toast);
            }
            finally
            {
                // The engines the window created are disposed before the form, but only those that
                // implement IDisposable.
                foreach (var x in (IServerEngine[])typeof(ShellForm).GetField("eng", ANY).GetValue(f)) (x as IDisposable)?.Dispose();
                f.Dispose();
            }
        }

        /// <summary>
        /// Post runs the action inline under a lock on this object, the same lock Wait takes. There
        /// are no foreign folders, and the host owns the prompts.
        /// </summary>
        sealed class Host : IEngineHost
        {
            public int Started;
            public string OwnId, OwnDir;
            public IWin32Window Owner { get { return null; } }
            public void Post(Action a) { lock (this) a(); }
            public void GameStarted(IServerEngine e) { Started++; }
            public IList<string> ForeignDirs(IServerEngine e) { return new string[0]; }
            public bool IsOwnInstall(IServerEngine e, string dir, string id) { return id == OwnId && dir == OwnDir; }
            public void SetOwnInstall(IServerEngine e, string dir, string id)
            {
                // A null id clears the record only when the folder matches the recorded one; a
                // clear for another folder is ignored.
                if (id != null) { OwnId = id; OwnDir = dir; } else if (dir == OwnDir) OwnId = OwnDir = null;
            }
            public bool OwnsPrompts { get { return true; } }
        }

        /// <summary>
        /// An HTTP server on loopback. Any path that is not an api page and not a known file gets
        /// the manifest, and file requests honour Range and the Slow delay.
        /// </summary>
        sealed class Stand : IDisposable
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<long> Ranges = new List<long>();
            public readonly List<string> Seen = new List<string>();     // user agent and path of every request
            /// <summary>
            /// Volatile because the test thread sets these while pool threads read them.
            /// </summary>
            public volatile string Maint = "{\"on\":false}", Launcher = "";
            public volatile int Slow;
            public readonly string Root, Base;
            readonly HttpListener l = new HttpListener();
            /// <summary>
            /// Bound to a free loopback port only so the manifest has a loginPort to give out.
            /// </summary>
            readonly TcpListener login = new TcpListener(IPAddress.Loopback, 0);

            public Stand()
            {
                login.Start();
                var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
                // A free port is found by binding a TcpListener to port 0 and stopping it; the
                // HttpListener then takes that port.
                Root = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/"; t.Stop();
                Base = Root + "launcher/";
                l.Prefixes.Add(Root); l.Start();
                // Accepts requests on a background thread and answers each one on the thread pool;
                // GetContext throws once the listener stops, which ends the loop.
                new Thread(() => { while (l.IsListening) { try { var c = l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(c)); } catch { return; } } }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// The SHA-256 of the bytes as lowercase hex.
            /// </summary>
            static string Sha(byte[] b) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2"))); }

            string Manifest()
            {
                List<string> files;
                // Keys with '/' are written with a backslash, escaped in the JSON, so
                // "data/Map_299.dat" appears as data\\Map_299.dat in the manifest text.
                lock (Files) files = Files.Select(f => "{\"path\":\"" + f.Key.Replace("/", "\\\\") + "\",\"size\":" + f.Value.Length + ",\"sha256\":\"" + Sha(f.Value) + "\"}").ToList();
                // Launcher goes right after the opening brace, so it must be empty or end with a
                // comma.
                return "{" + Launcher + "\"game\":\"3KGame.exe\",\"loginPort\":" + ((IPEndPoint)login.LocalEndpoint).Port + ",\"online_add\":30,"
                    + "\"news\":[{\"title\":\"ข่าวหนึ่ง\",\"date\":\"2026-12-01\",\"url\":\"http://127.0.0.1/n1\",\"tag\":\"ประกาศ\"}],"
                    + "\"links\":{\"page\":\"http://127.0.0.1/fanpage\"},\"files\":[" + string.Join(",", files) + "]}";
            }

            void Answer(HttpListenerContext c)
            {
                try
                {
                    string p = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                    // Records the user agent and the raw path without its query for the legacy
                    // test.
                    lock (Seen) Seen.Add(c.Request.UserAgent + " " + c.Request.RawUrl.Split('?')[0]);
                    byte[] b; long from = 0; bool slow = false;
                    if (p == "/api/status.php") b = Encoding.UTF8.GetBytes("{\"online\":true,\"players\":120}");
                    else if (p == "/api/maint.php") b = Encoding.UTF8.GetBytes(Maint);
                    else if (p == "/api/maintgm.php")
                    {
                        bool ok = new StreamReader(c.Request.InputStream).ReadToEnd() == "account=gm_owner&password=secret";
                        if (!ok) c.Response.StatusCode = 403;
                        b = Encoding.UTF8.GetBytes(ok ? "{\"ok\":true,\"msg\":\"ok\"}" : "{\"ok\":false,\"msg\":\"ไม่ใช่ไอดี GM\"}");
                    }
                    else
                    {
                        // Removes the ten-character "/launcher/" prefix, so
                        // "/launcher/data/Map_299.dat" becomes the key "data/Map_299.dat".
                        string rel = p.StartsWith("/launcher/") ? p.Substring(10) : p;
                        lock (Files) Files.TryGetValue(rel, out b);
                        if (b == null) b = Encoding.UTF8.GetBytes(Manifest());
                        else
                        {
                            string r = c.Request.Headers["Range"];
                            // Only the open-ended "bytes=N-" form is handled; for example,
                            // bytes=65536- on a 2,000,000-byte file answers 206 with "bytes
                            // 65536-1999999/2000000".
                            if (r != null && r.StartsWith("bytes=")) { from = long.Parse(r.Substring(6).TrimEnd('-')); c.Response.StatusCode = 206; c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (b.Length - 1) + "/" + b.Length); }
                            // Every file request records its start offset; a full fetch records 0.
                            lock (Ranges) Ranges.Add(from);
                            slow = Slow > 0;
                        }
                    }
                    // Writes in chunks of 32,768 bytes from the requested offset, and sleeps only
                    // on file responses while Slow is set.
                    c.Response.ContentLength64 = b.Length - from;
                    for (long at = from; at < b.Length; at += 32768)
                    {
                        c.Response.OutputStream.Write(b, (int)at, (int)Math.Min(32768, b.Length - at));
                        if (slow) Thread.Sleep(Slow);
                    }
                    c.Response.Close();
                }
                catch { try { c.Response.Abort(); } catch { } }
            }

            /// <summary>
            /// Stopping the HttpListener ends the accept loop's GetContext.
            /// </summary>
            public void Dispose() { try { l.Stop(); l.Close(); } catch { } login.Stop(); }
        }
    }
}
