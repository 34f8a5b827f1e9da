/*
 * Tests the Play path for 3K-Classic by starting the 3KGame.exe from stubs/3KGame, which appends
 * one JSON line describing its start to 3KGame.record. Each test gets a fresh temporary folder
 * holding that exe and a server.ini on port 31010, and the tests check the recorded line and the
 * port left in server.ini. Port 31010 is where Restore and the watcher put server.ini back, 32010
 * is the test server and 33010 is PVP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// Play for 3K-Classic: Pvp.StartGame / Restore / Watch / --start-test= against the stand-in game
// stubs/3KGame (it records how it was started in 3KGame.record beside itself).
public class PvpTests : IDisposable
{
    /// <summary>
    /// A random eight-character suffix gives each test instance its own folder, so records and
    /// server.ini files never mix between tests.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "k3pvp-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public PvpTests()
    {
        Directory.CreateDirectory(dir);
        // The game writes 3KGame.record beside its own exe, so the record lands in this folder.
        File.Copy(StartupTests.Find("stubs/3KGame/bin/Debug/net48/3KGame.exe"), Path.Combine(dir, "3KGame.exe"));
        Ini(31010);
        // Setting this for the whole test process means every game started from here inherits it
        // and quits after about a second, so WaitForExit and Watch return quickly.
        Environment.SetEnvironmentVariable("K3GAME_SECONDS", "1");
    }
    /// <summary>
    /// Failures are ignored, for example a game copy that still holds a file open.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    void Ini(int port) { File.WriteAllText(Path.Combine(dir, "server.ini"), "[Server]\r\nIp=127.0.0.1\r\nPort=" + port + "\r\n"); }
    string Record() { return File.ReadAllText(Path.Combine(dir, "3KGame.record")); }
    /// <summary>
    /// Polls every 100 ms until the deadline, then checks once more, so a condition that becomes
    /// true right at the deadline still passes.
    /// </summary>
    static bool Until(Func<bool> ok, int ms) { for (var t = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < t; Thread.Sleep(100)) if (ok()) return true; return ok(); }

    [Fact]
    public void StartTest_pvp_runs_the_game_on_33010_and_the_watcher_puts_server_ini_back()
    {
        // 3K-Classic.exe as a user's folder holds it: --start-test=pvp starts the game, then its own
        // --pvp-watch= copy restores server.ini once the game has gone.
        File.Copy(StartupTests.Find("PelraLio/bin/Debug/net48/3K-Classic.exe"), Path.Combine(dir, "3K-Classic.exe"));
        var p = Process.Start(new ProcessStartInfo("mono", "3K-Classic.exe --start-test=pvp") { WorkingDirectory = dir, UseShellExecute = false });
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        Assert.StartsWith("RESULT start pvp pid=", File.ReadAllText(Path.Combine(dir, "launcher.log")));
        // Requiring the trailing newline ensures the game has finished appending its whole line
        // before the contents are read.
        Assert.True(Until(() => File.Exists(Path.Combine(dir, "3KGame.record")) && Record().EndsWith("\n"), 20000));   // the game writes its line once started
        Assert.Contains("Port=33010", Record());
        Assert.Matches("\"K3S\":\"[0-9a-f]{8}\"", Record());
        // The watcher has finished only when the port is back to 31010 and the PIDS file is gone.
        Assert.True(Until(() => ClassicStarter.ReadPort(dir) == 31010 && !File.Exists(Path.Combine(dir, Pvp.PIDS)), 20000));
    }

    [Fact]
    public void StartGame_main_puts_a_left_pvp_port_back_and_test_switches_to_32010()
    {
        string err;
        // This simulates a leftover PVP port, which the main start must first put back to 31010.
        Ini(33010);
        var g = Pvp.StartGame(dir, Path.Combine(dir, "3KGame.exe"), "main", "tok123", out err);
        Assert.NotNull(g); Assert.Null(err);
        Assert.True(g.WaitForExit(30000));
        // Null values mean the variable was not set in the game's environment.
        Assert.Contains("\"K3S\":\"tok123\",\"K3PATH\":null,\"K3SRV\":null", Record());
        Assert.Contains("Port=31010", Record());
        Assert.False(File.Exists(Path.Combine(dir, Pvp.PIDS)));     // no watcher for main

        g = Pvp.StartGame(dir, Path.Combine(dir, "3KGame.exe"), "test", "tok123", out err);
        Assert.NotNull(g);
        Assert.True(g.WaitForExit(30000));
        Assert.Contains("Port=32010", Record());

        // the GM test port is not a main-server start
        Assert.Null(Pvp.StartGame(dir, Path.Combine(dir, "3KGame.exe"), "main", "tok123", out err));
        // A main start is refused while server.ini holds 32010, and the error names that port.
        Assert.Contains("Port 32010", err);
    }

    // QuavoRia's Yaksa card: a web launch sets K3PATH=web, a direct one drops the launcher's own.
    [Fact]
    public void Yaksa_start_sets_K3PATH_only_for_a_web_launch()
    {
        Ini(34010);
        File.WriteAllText(Path.Combine(dir, YaksaStarter.MARK), "");
        var started = new List<ProcessStartInfo>();
        var old = YaksaStarter.Spawn;
        // Spawn is swapped so the start info is captured without launching anything, and the
        // current process stands in as the started one.
        YaksaStarter.Spawn = psi => { started.Add(psi); return Process.GetCurrentProcess(); };
        try
        {
            string err;
            Assert.True(new YaksaStarter(null).Start(dir, "t", true, out err));
            Environment.SetEnvironmentVariable("K3PATH", "web");
            Assert.True(new YaksaStarter(null).Start(dir, "t", false, out err));
        }
        finally { YaksaStarter.Spawn = old; Environment.SetEnvironmentVariable("K3PATH", null); }
        Assert.Equal("web", started[0].EnvironmentVariables["K3PATH"]);
        // The launcher's own K3PATH=web is dropped when the third argument is false.
        Assert.Null(started[1].EnvironmentVariables["K3PATH"]);
    }

    [Fact]
    public void Pvp_without_server_ini_does_not_start_the_game()
    {
        File.Delete(Path.Combine(dir, "server.ini"));
        string err;
        Assert.Null(Pvp.StartGame(dir, Path.Combine(dir, "3KGame.exe"), "pvp", "t", out err));
        Assert.Contains("PVP", err);
        // No record file means no game was ever launched.
        Assert.False(File.Exists(Path.Combine(dir, "3KGame.record")));
    }

    [Fact]
    public void Restore_waits_for_a_running_pvp_game_and_Watch_restores_when_it_exits()
    {
        Ini(33010);
        var g = Process.Start(new ProcessStartInfo(Path.Combine(dir, "3KGame.exe")) { WorkingDirectory = dir, UseShellExecute = false });
        // The PIDS file marks this game as the running PVP game.
        File.WriteAllText(Path.Combine(dir, Pvp.PIDS), g.Id + "\r\n");
        // launcher start while the PVP game still runs: left alone
        Assert.False(Pvp.Restore(dir, 0, "launcher start"));
        Assert.Equal(33010, ClassicStarter.ReadPort(dir));
        // Watch blocks until the game exits, restores the port, removes the PIDS file and returns
        // 0.
        Assert.Equal(0, Pvp.Watch(new[] { "--pvp-watch=" + g.Id, "--pvp-dir=" + dir }));
        Assert.True(g.HasExited);
        Assert.Equal(31010, ClassicStarter.ReadPort(dir));
        Assert.False(File.Exists(Path.Combine(dir, Pvp.PIDS)));
        // a crash left it switched with nobody running: launcher start repairs it
        Ini(33010);
        Assert.True(Pvp.Restore(dir, 0, "launcher start"));
        Assert.Equal(31010, ClassicStarter.ReadPort(dir));
    }
}
