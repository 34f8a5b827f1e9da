/*
 * Tests the QuavoRia core: how Report.Send posts a report and reads the answer, how Report.Tail
 * cuts a log, which tester and mirror URLs EngineCore accepts, and K3's text and path rules. Each
 * test points Program.DataDir at its own temp folder, where Tester writes the k3dbg line that
 * later calls see, and Dispose restores DataDir and clears the variables set. Stand serves a local
 * HTTP endpoint that records what is posted to it and answers with a chosen status and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The test classes share process-wide environment settings and one X display: one collection at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launchers.Tests
{
    // These tests change process-wide settings (environment, Program.DataDir): run them alone.
    [CollectionDefinition("core-serial", DisableParallelization = true)]
    public class CoreSerial { }

    [Collection("core-serial")]
    public class CoreTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "k3core-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read when the instance is built, before the constructor changes it, so Dispose can put
        /// it back.
        /// </summary>
        readonly string oldData = QuavoRia.Program.DataDir;

        public CoreTests()
        {
            Directory.CreateDirectory(dir);
            QuavoRia.Program.DataDir = dir;
            // keeps every probe on this machine: no built-in mirror is asked
            Environment.SetEnvironmentVariable("K3MIRROR_TEST", "http://127.0.0.1:9/");
        }

        public void Dispose()
        {
            QuavoRia.Program.DataDir = oldData;
            Environment.SetEnvironmentVariable("K3MIRROR_TEST", null);
            Environment.SetEnvironmentVariable("K3REPORT_URL", null);
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Overwrites launcher3k.ini in the test DataDir with a single k3dbg line naming the tester
        /// base.
        /// </summary>
        void Tester(string url) { File.WriteAllText(Path.Combine(dir, "launcher3k.ini"), "k3dbg=" + url + "\r\n"); }

        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, then frees it for the HttpListener.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        // A stand-in on loopback: answers status with 200, a POST with the given status and body,
        // and keeps each POST's path and gunzipped body.
        sealed class Stand : IDisposable
        {
            public readonly HttpListener L = new HttpListener();
            public readonly List<string> Posts = new List<string>();
            public readonly string Root;
            public Stand(int status, string answer)
            {
                Root = "http://127.0.0.1:" + FreePort() + "/";
                L.Prefixes.Add(Root); L.Start();
                // Serves one request at a time on a background thread; GetContext throws once the
                // listener is stopped, which ends the loop.
                new Thread(() =>
                {
                    while (L.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = L.GetContext(); } catch { return; }
                        // Anything but a POST, such as the status probe, gets 200 with an empty
                        // JSON object.
                        int code = 200; string text = "{}";
                        if (c.Request.HttpMethod == "POST")
                        {
                            // POST bodies are read as gzip, and each is kept under a lock as its
                            // path, a space, then the decompressed text.
                            using (var gz = new GZipStream(c.Request.InputStream, CompressionMode.Decompress))
                            using (var r = new StreamReader(gz, Encoding.UTF8))
                                lock (Posts) Posts.Add(c.Request.Url.AbsolutePath + " " + r.ReadToEnd());
                            code = status; text = answer;
                        }
                        byte[] b = Encoding.UTF8.GetBytes(text);
                        c.Response.StatusCode = code;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { try { L.Stop(); L.Close(); } catch { } }
        }

        [Fact]
        public void OldLauncherReportReachesTheTestEndpointAndReturnsTheCode()
        {
            using (var s = new Stand(200, "{\"ok\":true,\"code\":\"O-U00-0A1B2C\"}"))
            {
                // The tester base and the report URL both point at this Stand, so the status probe
                // and the report land on it.
                Tester(s.Root + "launcher/");
                Environment.SetEnvironmentVariable("K3REPORT_URL", s.Root + "rep/in.php");
                string err;
                // 001's call, as --report-test makes it
                string code = Report.Send("O", "acc1", "report test", out err);
                Assert.Equal("O-U00-0A1B2C", code);
                Assert.Single(s.Posts);
                Assert.StartsWith("/rep/in.php {", s.Posts[0]);
                Assert.Contains("\"issue\":\"O\"", s.Posts[0]);
                Assert.Contains("\"account\":\"acc1\"", s.Posts[0]);
                Assert.Contains("K3L/30", s.Posts[0]);           // the old launcher's own agent
                Assert.Contains("web http: 200", s.Posts[0]);    // the status probe went to the tester root
            }
        }

        [Fact]
        public void ReportErrorAnswerIsReturnedAndNoCode()
        {
            using (var s = new Stand(429, "{\"error\":\"too many reports\"}"))
            {
                Tester(s.Root + "launcher/");
                Environment.SetEnvironmentVariable("K3REPORT_URL", s.Root + "api/report.php");
                string err;
                // A 429 with an error body gives no code, and the server's error text comes back
                // in err.
                Assert.Null(Report.Send(new EngineCore(Profiles.Legacy(), ""), "L", "a", "n", out err));
                Assert.Equal("too many reports", err);
                // The Legacy profile's server name goes into the posted body.
                Assert.Contains("\"server\":\"legacy\"", s.Posts[0]);
            }
        }

        // A report's log tail cut inside a Thai letter is still read as UTF-8, so the password
        // line is hidden and the Thai text stays whole.
        [Fact]
        public void ReportLogTailCutInsideAThaiLetterStaysUtf8()
        {
            string log = Path.Combine(dir, "3kgm.log");
            byte[] b = Encoding.UTF8.GetBytes("กกก\nรหัสผ่าน abc\nเข้าเกม\n");
            File.WriteAllBytes(log, b);
            // Each of these Thai letters is three bytes in UTF-8, so taking all but the first byte
            // leaves two stray bytes of the first letter; the expected tail starts at the second
            // letter, and the line after it is replaced by a marker.
            Assert.Equal("กก\n[ซ่อนบรรทัด]\nเข้าเกม\n", Report.Tail(log, b.Length - 1));
        }

        [Fact]
        public void TesterBaseIsHonouredOnlyOnLoopback()
        {
            // Three mirrors: two on loopback and one on a private network address.
            Environment.SetEnvironmentVariable("K3MIRROR_TEST", "http://127.0.0.1:7/;https://localhost:8/;http://10.0.0.1/");
            Tester("http://127.0.0.1:5/launcher_test");
            var core = new EngineCore(Profiles.Classic(), "");
            // The tester base comes first, then the loopback mirrors with its launcher_test path
            // appended and a trailing slash; the non-loopback mirror is dropped.
            Assert.Equal(new[] { "http://127.0.0.1:5/launcher_test/", "http://127.0.0.1:7/launcher_test/", "https://localhost:8/launcher_test/" }, core.BaseUrls().ToArray());
            Assert.Equal("127.0.0.1", core.GameHost());
            // Site roots are the hosts alone, and here the https root comes before the http ones.
            Assert.Equal(new[] { "https://localhost:8/", "http://127.0.0.1:5/", "http://127.0.0.1:7/" }, core.SiteRoots(true).ToArray());

            // A tester base on a non-loopback host or with a non-http scheme is ignored: the
            // default base comes first and the game host is not taken from it.
            foreach (string bad in new[] { "http://10.1.2.3/launcher/", "ftp://127.0.0.1/launcher/" })
            {
                Tester(bad);
                core = new EngineCore(Profiles.Yaksa(), "");
                Assert.Equal(core.DefaultBase, core.BaseUrls()[0]);
                Assert.NotEqual("10.1.2.3", core.GameHost());
            }
        }

        [Fact]
        public void ScrubRelationAndRelativeRules()
        {
            // A URL inside the text becomes [server], and null gives an empty string.
            Assert.Equal("failed at [server] now", K3.Scrub("failed at https://dl.example/3k/launcher/x?y=1 now"));
            Assert.Equal("", K3.Scrub(null));

            string game = Path.Combine(dir, "game");
            string sep = Path.DirectorySeparatorChar.ToString();
            // Relation gives 1 for the same folder despite a trailing separator and different
            // case, 2 for a path inside, 3 when the first folder holds the second, and 0
            // otherwise.
            Assert.Equal(1, K3.Relation(game + sep, game.ToUpperInvariant()));
            Assert.Equal(2, K3.Relation(Path.Combine(game, "QuavoRia.exe"), game));
            Assert.Equal(3, K3.Relation(dir, game));
            Assert.Equal(0, K3.Relation(game + "2", game));      // a name prefix is not inside
            // Under holds only for a path strictly inside the folder, not for the folder itself.
            Assert.True(K3.Under(Path.Combine(game, "a", "b.txt"), game));
            Assert.False(K3.Under(game, game));

            Assert.True(K3.RelOk("launcher/QuavoRia.exe"));
            // Rejected: empty, any parent step with either separator, rooted paths, a drive
            // letter, and a URL.
            foreach (string bad in new[] { "", "../x.exe", "a\\..\\b", "/abs.exe", "\\abs.exe", "C:x.exe", "http://h/x" })
                Assert.False(K3.RelOk(bad), bad);
        }
    }
}
