/*
 * Runs real launcher builds as separate mono processes and judges them only by their effects: log
 * lines, ini keys, executable bytes, leftover files and the desktop shortcut. StartupBuilds
 * compiles builds 4 and 5 once for the whole class. Each StartupTests instance makes its own root
 * with run, home, desktop and tmp folders, and Start points the child's environment at them. Place
 * copies an exe and writes its ini, Serve can supply a channel for the self-update tests, and
 * WaitLog polls the log until the wanted line appears. Reap kills every process whose command line
 * mentions the root, relaunched ones included.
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
using System.Threading.Tasks;
using Xunit;

// QuavoRia.exe's start-up jobs, run as a player starts it: `mono QuavoRia.exe` in temp folders, with
// HOME, the local application data (3KThai's parent), the desktop and TMPDIR pointed at temp folders.
// Builds 1.0.0.4 and 1.0.0.5 of the launcher are compiled once (the "older" and "newer" build).
public sealed class StartupBuilds : IDisposable
{
    /// <summary>
    /// A short random suffix keeps concurrent runs apart. Each build lands in a subfolder named by
    /// its number, which is the layout Exe reads.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "k3builds-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public string Exe(int build) { return Path.Combine(Dir, build.ToString(), "QuavoRia.exe"); }

    public StartupBuilds()
    {
        string proj = StartupTests.Find("QuavoRia/QuavoRia.csproj");
        // The two builds run in parallel, each with its own intermediate folder, so they never
        // share obj output.
        Parallel.ForEach(new[] { 4, 5 }, b =>
        {
            var si = new ProcessStartInfo("dotnet", "build \"" + proj + "\" --no-restore -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false -p:Version=1.0.0." + b
                + " -p:IntermediateOutputPath=" + Path.Combine(Dir, "obj" + b) + "/ -o " + Path.Combine(Dir, b.ToString()))
            { UseShellExecute = false, RedirectStandardOutput = true };
            // MSBuild* variables inherited from the test host's own build are removed, so they
            // cannot steer the nested build.
            foreach (string k in si.EnvironmentVariables.Keys.Cast<string>().ToList())
                if (k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)) si.EnvironmentVariables.Remove(k);
            using (var p = Process.Start(si))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                // On failure the quiet build output goes into the exception.
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("build 1.0.0." + b + " failed:\n" + o);
            }
        });
    }
    /// <summary>
    /// Deletion failures, such as a file still held open, are ignored.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

public class StartupTests : IDisposable, IClassFixture<StartupBuilds>
{
    readonly StartupBuilds builds;
    readonly string root = Path.Combine(Path.GetTempPath(), "k3start-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    readonly string run, home, desk;
    TcpListener server;

    public StartupTests(StartupBuilds b)
    {
        builds = b;
        run = Path.Combine(root, "run");
        // home is the 3KThai folder under the XDG data folder. Only its parent is created, so the
        // launcher must create 3KThai itself when it relocates.
        home = Path.Combine(root, "home", ".local", "share", "3KThai");
        desk = Path.Combine(root, "home", "Desktop");
        foreach (string d in new[] { run, Path.GetDirectoryName(home), desk, Path.Combine(root, "tmp") }) Directory.CreateDirectory(d);
    }

    public void Dispose()
    {
        Reap();
        try { if (server != null) server.Stop(); } catch { }
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// Walks up from the test binaries' folder until rel exists, so the project is found wherever
    /// the test output is placed.
    /// </summary>
    public static string Find(string rel)
    {
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
        throw new FileNotFoundException(rel);
    }

    /// <summary>
    /// The launcher assembly this test project references. It is used where no particular version
    /// number matters.
    /// </summary>
    static string OwnExe { get { return typeof(QuavoRia.Program).Assembly.Location; } }

    /// <summary>
    /// Copies src into dir under name and overwrites the ini with only k3dbg set. Any earlier
    /// settings in dir are lost. By default k3dbg points at loopback port 9, which no test serves.
    /// </summary>
    string Place(string src, string dir, string name = "QuavoRia.exe", string tester = "http://127.0.0.1:9/game/")
    {
        Directory.CreateDirectory(dir);
        File.Copy(src, Path.Combine(dir, name), true);
        File.WriteAllText(Path.Combine(dir, "launcher3k.ini"), "k3dbg=" + tester + "\r\n");
        return Path.Combine(dir, name);
    }

    // Starts the launcher like a player does; returns its exit code when it ended within ms, else null.
    int? Start(string exe, int ms = 0)
    {
        // With ms at 0, WaitForExit only checks once, so a still-running launcher yields null and
        // keeps running until Reap. Disposing the Process object does not end it.
        var si = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
        si.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
        si.EnvironmentVariables["XDG_DATA_HOME"] = Path.GetDirectoryName(home);
        si.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "home", ".config");
        si.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
        // K3MIRROR_TEST is given the same unserved loopback port 9 base.
        si.EnvironmentVariables["K3MIRROR_TEST"] = "http://127.0.0.1:9/";
        using (var p = Process.Start(si)) return p.WaitForExit(ms) ? p.ExitCode : (int?)null;
    }

    // Every launcher process started from this test's folders (the relaunched ones too), by id.
    void Reap()
    {
        // Reads /proc, so this runs on Linux only. Every numeric folder is a process whose cmdline
        // holds its arguments, including an exe path under root.
        foreach (string d in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
            // A process that ends between the listing and the kill makes the read or Kill throw,
            // and that error is ignored.
            try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(root)) using (var p = Process.GetProcessById(pid)) p.Kill(); } catch { }
        }
        // The pause gives killed processes time to release their files before the folders are
        // reused or deleted.
        Thread.Sleep(300);
    }

    /// <summary>
    /// Rereads the log every 200 ms for up to ms (40 s by default) and returns the whole text once
    /// line appears. A read that fails while the launcher is writing keeps the previous text. On
    /// timeout the test fails and shows the log so far.
    /// </summary>
    static string WaitLog(string dir, string line, int ms = 40000)
    {
        string log = Path.Combine(dir, "launcher3k.log"), text = "";
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(200))
        {
            try { text = File.ReadAllText(log); } catch { }
            if (text.Contains(line)) return text;
        }
        Assert.Fail("no \"" + line + "\" in " + log + ":\n" + text);
        return text;
    }

    static string Ini(string dir) { return File.ReadAllText(Path.Combine(dir, "launcher3k.ini")); }
    /// <summary>
    /// Lower-case hex of SHA-256, the form Serve writes into the channel JSON.
    /// </summary>
    static string Sha(byte[] b) { using (var s = SHA256.Create()) return string.Concat(s.ComputeHash(b).Select(x => x.ToString("x2"))); }

    // A loopback stand-in of the launcher channel: game/launcher3k.json offers `file` as build 5,
    // with its real size and sha256 unless told otherwise.
    string Serve(byte[] file, string notice = "", long? size = null, string sha = null)
    {
        // Port 0 lets the system choose a free port, which is read back below to build the URL.
        server = new TcpListener(IPAddress.Loopback, 0); server.Start();
        // notice is pasted raw inside the JSON object, so callers start it with a comma. size and
        // sha override the real values to provoke the refusal checks.
        string json = "{\"version\":5,\"url\":\"launcher/QuavoRia.exe\",\"size\":" + (size ?? file.Length) + ",\"sha256\":\""
            + (sha ?? Sha(file)) + "\"" + notice + "}";
        // One background thread answers connections one at a time. It ends when Dispose stops the
        // listener and AcceptTcpClient throws.
        new Thread(() =>
        {
            try
            {
                while (true)
                    using (var c = server.AcceptTcpClient())
                    {
                        var r = new StreamReader(c.GetStream());
                        // The request line is "GET /path?query HTTP/1.x", so the second word
                        // without its query is the path.
                        string path = r.ReadLine().Split(' ')[1].Split('?')[0];
                        // Skips the request headers up to the blank line.
                        while (r.ReadLine().Length > 0) { }
                        byte[] body = path == "/game/launcher3k.json" ? Encoding.UTF8.GetBytes(json) : path == "/game/launcher/QuavoRia.exe" ? file : new byte[0];
                        // An empty body means any other path, such as the downloaded file's, gets
                        // a 404. Connection: close with Content-Length lets the client know where
                        // the body ends.
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + (body.Length > 0 ? "200 OK" : "404 Not Found") + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        c.GetStream().Write(head, 0, head.Length); c.GetStream().Write(body, 0, body.Length);
                    }
            }
            catch { }
        }) { IsBackground = true }.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
        // The returned base ends in game/, which Place stores as k3dbg, so the launcher asks for
        // game/launcher3k.json and game/launcher/QuavoRia.exe.
        return url + "game/";
    }

    [Fact]
    public void SelfUpdate_takes_the_newer_build_restarts_into_it_and_keeps_the_previous_one()
    {
        // Build 4 runs against a channel offering build 5's real bytes, together with notice 9.
        string exe = Place(builds.Exe(4), run, tester: Serve(File.ReadAllBytes(builds.Exe(5)), ",\"notice_id\":9,\"notice\":\"hello\""));
        Start(exe);
        // This line is written by the restarted build 5 on its first start, so reaching it proves
        // the update and the handover both happened.
        string log = WaitLog(run, "build 5 start 1 after the update from build 4");
        Assert.Contains("UPDATED build 4 -> build 5", log);
        Assert.Equal(File.ReadAllBytes(builds.Exe(5)), File.ReadAllBytes(exe));
        // The replaced build 4 stays beside the exe as QuavoRia.prev.exe.
        Assert.Equal(File.ReadAllBytes(builds.Exe(4)), File.ReadAllBytes(Path.Combine(run, "QuavoRia.prev.exe")));
        // The notice read on the restart was not shown there: its id is let go for a later start.
        Assert.Contains("server notice 9 will be shown once", log);
        Assert.DoesNotContain("su.notice=9", Ini(run));
    }

    [Theory]
    [InlineData("sha", "sha256 differs")]
    [InlineData("size", "size differs")]
    [InlineData("alien", "the file is not a unified launcher")]
    public void SelfUpdate_refuses_a_file_that_fails_its_checks_and_changes_nothing(string fault, string why)
    {
        byte[] file = File.ReadAllBytes(builds.Exe(5));
        // For "alien" the file is 300 KiB of seeded random bytes, and Serve gives its true size
        // and hash, so only the check of the content itself can reject it.
        if (fault == "alien") { file = new byte[300 * 1024]; new Random(1).NextBytes(file); }
        // "size" advertises 1000 bytes fewer than served, and "sha" advertises 64 'a' characters.
        // Each case breaks exactly one check.
        string exe = Place(builds.Exe(4), run, tester: Serve(file, size: fault == "size" ? file.Length - 1000 : (long?)null,
            sha: fault == "sha" ? new string('a', 64) : null));
        Start(exe);
        Assert.Contains("REFUSED: " + why, WaitLog(run, "build 5 REFUSED"));
        Assert.Equal(File.ReadAllBytes(builds.Exe(4)), File.ReadAllBytes(exe));
        // Exactly these three files remain: no prev copy and no partial download. Ordinal order
        // gives the array order shown.
        Assert.Equal(new[] { "QuavoRia.exe", "launcher3k.ini", "launcher3k.log" }, Directory.GetFiles(run).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        // Build 5 is recorded as skipped. Whatever follows '|' is not checked here.
        Assert.Contains("su.skip=5|", Ini(run));
    }

    [Fact]
    public void SelfUpdate_steps_back_when_the_new_build_never_reached_its_window()
    {
        string exe = Place(builds.Exe(5), run);
        File.Copy(builds.Exe(4), Path.Combine(run, "QuavoRia.prev.exe"));
        // The update marker says 4→5 was already tried twice with no handoff. The launcher must
        // step back to the prev copy on this start.
        File.WriteAllText(Path.Combine(run, "QuavoRia.update"), "from=4\r\nto=5\r\ntries=2\r\nhandoffs=0\r\n");
        Start(exe);
        WaitLog(run, "ROLLED BACK build 5 -> build 4");
        Assert.Equal(File.ReadAllBytes(builds.Exe(4)), File.ReadAllBytes(exe));
        // Build 5 is marked bad, and the marker file is gone, so the next start does not roll back
        // again.
        Assert.Contains("su.bad=5", Ini(run));
        Assert.False(File.Exists(Path.Combine(run, "QuavoRia.update")));
    }

    [Fact]
    public void Relocation_copies_itself_home_with_settings_and_shortcut_and_the_home_copy_cleans_up()
    {
        string game = Path.Combine(run, "3K");
        Directory.CreateDirectory(game);
        // These files make run/3K look like a game folder with a 3K-Classic.exe in it.
        foreach (string f in new[] { "3KGame.exe", "SOLData.pak", "3K-Classic.exe" }) File.WriteAllText(Path.Combine(game, f), "x");
        // A QuavoRia.exe inside the game folder is the stray copy that relocation moves home.
        string stray = Place(OwnExe, game);
        File.AppendAllText(Path.Combine(game, "launcher3k.ini"), "my.key=kept\r\n");
        // The stray copy must exit with 0 within 30 s after handing over to the home copy.
        Assert.Equal(0, Start(stray, 30000));
        // From here on the home copy writes the log, so it is read from home, not from the game
        // folder.
        string log = WaitLog(home, "phase 2: the stray copy was removed from the game folder");
        Assert.Contains("RELOCATED home=" + Path.Combine(home, "QuavoRia.exe"), log);
        Assert.Equal(File.ReadAllBytes(OwnExe), File.ReadAllBytes(Path.Combine(home, "QuavoRia.exe")));
        Assert.False(File.Exists(stray));
        string ini = Ini(home);
        Assert.Contains("my.key=kept", ini);
        // The home settings keep the stray copy's custom key and remember the game folder under
        // dir.classic.
        Assert.Contains("dir.classic=" + game, ini);
        Assert.Contains("relocated.notice=0", ini);    // told once
        // The desktop shortcut, named by Relocator.SHORTCUT, must point at the home copy.
        Assert.Equal(Path.Combine(home, "QuavoRia.exe"), QuavoRia.ShellLink.ReadTarget(Path.Combine(desk, QuavoRia.Relocator.SHORTCUT)));
    }

    [Fact]
    public void Relocation_leaves_the_entry_point_in_place_and_a_blocked_move_says_why()
    {
        string game = Path.Combine(run, "3K");
        Directory.CreateDirectory(game);
        File.WriteAllText(Path.Combine(game, "3KGame.exe"), "x");
        // Copied as 3K-Classic.exe, the launcher is the game folder's entry point. It hands over
        // to a home copy but stays where it is.
        string entry = Place(OwnExe, game, "3K-Classic.exe");
        Assert.Equal(0, Start(entry, 30000));
        Assert.Contains("entry point: first start from here", WaitLog(home, "phase 2: classic folder remembered"));
        Assert.True(File.Exists(entry));
        Assert.Contains("entry.classic=" + entry, Ini(home));
        // Stops the home copy before the second part reuses the same folders.
        Reap();

        // The home folder's parent is missing: the launcher stays in the game folder and says why.
        Directory.Delete(Path.Combine(root, "home", ".local"), true);
        string stray = Place(OwnExe, game);
        // Null means the launcher is still running after 3 s: it keeps going from the game folder
        // instead of exiting to hand over.
        Assert.Null(Start(stray, 3000));
        // \S requires a reason right after the colon.
        Assert.Matches("BLOCKED relocation not possible: \\S", WaitLog(game, "BLOCKED"));
    }

    [Fact]
    public void A_fresh_start_puts_one_desktop_shortcut_to_itself()
    {
        string exe = Place(OwnExe, run);
        Start(exe);
        // On a fresh start the shortcut points at the exe itself, since this folder is not a game
        // folder.
        Assert.Contains("shortcut: " + exe, WaitLog(run, "shortcut: "));
        Assert.Equal(exe, QuavoRia.ShellLink.ReadTarget(Path.Combine(desk, QuavoRia.Relocator.SHORTCUT)));
        Reap();
        // The second start must find the existing shortcut and add no other file to the desktop.
        Start(exe);
        WaitLog(run, "shortcut: the desktop already has one");
        Assert.Single(Directory.GetFiles(desk));
    }
}
