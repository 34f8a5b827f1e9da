/*
 * Each test copies 3K-Classic.exe and the 3KGame.exe stub into a fresh game folder, starts
 * k3server.py on a free loopback port with its own data folder, and points the launcher at that
 * server through environment variables. Command-line jobs run as separate mono processes, and the
 * test reads back the log or output file they leave. Window tests load LauncherForm from the
 * copied exe into this process and drive it by reflection and direct key events. A 150 ms timer
 * clicks each K3Dialog as it appears: the fields fill and decline decide the answer, said records
 * what every dialog showed, and win lets Dispose close a window a test left open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 3K-Classic.exe's server and game jobs against the stand-ins: stubs/server/k3server.py (started
// here on a free loopback port) and the stand-in game stubs/3KGame. The window runs as a user's
// copy of 3K-Classic.exe loaded from its own game folder, so Program.Dir and launcher.ini are
// that folder's; its dialogs are answered by a timer. Environment settings are process-wide.
[Collection("core-serial")]
public class ClassicJobsTests : IDisposable
{
    /// <summary>
    /// Includes private and static members, so the helpers below can reach LauncherForm's fields
    /// and methods whatever their access.
    /// </summary>
    const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A Guid suffix gives each test its own root; game and srv sit under it, and the GM test
    /// folder is expected beside them.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "k3jobs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    readonly string game, srv, api, web;
    readonly Process server;
    readonly List<string> said = new List<string>();      // every dialog answered: title and text
    /// <summary>
    /// Dialogs already clicked, so one still visible on the next tick is not clicked a second time.
    /// </summary>
    readonly HashSet<Form> seen = new HashSet<Form>();
    string[] fill = new string[0];                         // typed into the next dialog's text boxes
    bool decline;                                          // answer No/Cancel instead of OK/Yes
    Form win;                                              // the window Open() made, closed by Dispose if a test left it

    public ClassicJobsTests()
    {
        // game holds the launcher and its ini; srv is the folder handed to k3server.py, where
        // tests write state.json and gm_accounts.txt and later find reports/<code>.json.
        game = Dir("game"); srv = Dir("srv");
        File.Copy(StartupTests.Find("PelraLio/bin/Debug/net48/3K-Classic.exe"), At("3K-Classic.exe"));
        File.Copy(StartupTests.Find("stubs/3KGame/bin/Debug/net48/3KGame.exe"), At("3KGame.exe"));
        File.WriteAllText(At("launcher.ini"), "classic=1\r\n");
        // One GM account as name:password; the GM tests type these to be let in and a different
        // password to be refused.
        File.WriteAllText(Path.Combine(srv, "gm_accounts.txt"), "gm_owner:secret1\n");
        // Every test starts with maintenance off and PvP open; tests needing another state rewrite
        // it before the launcher reads it.
        State(false, "", true, "");
        // Binding port 0 lets the OS choose a free loopback port; the listener is stopped at once
        // so the server can take that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        server = Process.Start(new ProcessStartInfo("python3", "\"" + StartupTests.Find("stubs/server/k3server.py") + "\" \"" + srv + "\" --port " + port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Stderr is drained asynchronously so the server never blocks on a full pipe while the
        // tests never read it.
        server.ErrorDataReceived += (s, e) => { }; server.BeginErrorReadLine();
        server.StandardOutput.ReadLine();                  // "k3server on ..." once it listens
        web = "http://127.0.0.1:" + port + "/"; api = web + "api/";
        // Set only after api is known, since every URL in Env is built from it.
        foreach (var e in Env()) Environment.SetEnvironmentVariable(e.Key, e.Value);
    }
    /// <summary>
    /// Built fresh on each call so Dispose clears exactly the keys the constructor set; K3GM_PROBE
    /// is empty here and only the probe test sets it.
    /// </summary>
    Dictionary<string, string> Env() => new Dictionary<string, string> {
        ["K3MAINT_TEST"] = api + "maint.php", ["K3MAINTGM_TEST"] = api + "maintgm.php", ["K3PVP_TEST"] = api + "pvp.json",
        ["K3REPORT_URL"] = api + "report.php", ["K3MIRROR_TEST"] = "http://127.0.0.1:9/", ["K3GAME_SECONDS"] = "1", ["K3GM_PROBE"] = "" };
    public void Dispose()
    {
        if (win != null && !win.IsDisposed) win.Close();   // its dialog timer stops with it
        // The server may already have exited and files may still be held, so both clean-up steps
        // ignore failures.
        try { server.Kill(); } catch { }
        foreach (var e in Env()) Environment.SetEnvironmentVariable(e.Key, null);
        try { Directory.Delete(root, true); } catch { }
    }

    string Dir(string n) { var d = Path.Combine(root, n); Directory.CreateDirectory(d); return d; }
    string At(string n) => Path.Combine(game, n);
    /// <summary>
    /// Example: State(true, "18:00", false, "soon") gives maint.on true with eta 18:00 and pvp.open
    /// false with msg soon; online, players and the maintenance message stay fixed. eta and msg go
    /// in as they are, so callers pass plain text without quotes.
    /// </summary>
    void State(bool maint, string eta, bool pvp, string msg) => File.WriteAllText(Path.Combine(srv, "state.json"),
        "{\"online\":true,\"players\":7,\"maint\":{\"on\":" + (maint ? "true" : "false") + ",\"message\":\"weekly break\",\"eta\":\"" + eta +
        "\"},\"pvp\":{\"open\":" + (pvp ? "true" : "false") + ",\"msg\":\"" + msg + "\"}}");
    /// <summary>
    /// Polls every 20 ms and pumps Windows Forms messages each round, so the window's timers, the
    /// dialog answerer among them, keep running on this thread; after the deadline it checks once
    /// more so a condition met at the last moment still counts.
    /// </summary>
    static bool Until(Func<bool> ok, int ms = 30000)
    {
        for (var t = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < t; Thread.Sleep(20)) { Application.DoEvents(); if (ok()) return true; }
        return ok();
    }
    /// <summary>
    /// Fails the test if the job runs past 60 s, and strips carriage returns so assertions can
    /// match lines ending in \n.
    /// </summary>
    string Run(string args, string log = "launcher.log")
    {
        using (var p = Process.Start(new ProcessStartInfo("mono", "3K-Classic.exe " + args) { WorkingDirectory = game, UseShellExecute = false }))
            Assert.True(p.WaitForExit(60000), args);
        return File.ReadAllText(At(log)).Replace("\r", "");
    }

    // ---- the window: 3K-Classic.exe from the game folder, started as Main starts it ----
    Form Open()
    {
        var asm = Assembly.LoadFile(At("3K-Classic.exe"));
        var f = (Form)Activator.CreateInstance(asm.GetType("PelraLio.LauncherForm"));
        // This timer ticks only while messages are pumped, in Until or inside a modal dialog's own
        // loop, which is when dialogs need answering.
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += (s, e) => Answer();
        f.FormClosed += (s, e) => {                       // as the end of Application.Run would: no timer outlives the window
            // Collects every Timer field the form's own type declares, plus the answer timer, and
            // stops them all.
            foreach (var x in f.GetType().GetFields(ANY).Where(x => x.FieldType == t.GetType()).Select(x => x.GetValue(f)).Append(t))
                ((System.Windows.Forms.Timer)x).Stop();
        };
        long before = new FileInfo(At("launcher.ini")).Length;
        t.Start(); f.Show(); win = f;
        // FormLoaded's icon thread rewrites launcher.ini once, just after the window opens: as a user, wait for it.
        // Opening the file in this process before that write begins would make it fail, so watch its length first.
        Assert.True(Until(() => new FileInfo(At("launcher.ini")).Length > before));
        // The read is retried on IOException while the launcher still holds the file, and passes
        // once the rewrite contains icon=30.
        Assert.True(Until(() => { try { return File.ReadAllText(At("launcher.ini")).Contains("icon=30"); } catch (IOException) { return false; } }));
        return f;
    }
    /// <summary>
    /// For each visible K3Dialog not yet answered, picks the first button whose DialogResult is OK
    /// or Yes (No or Cancel when decline is set), records the title and all label text in said,
    /// types fill into the text boxes in order, then clicks; extra boxes keep their text and extra
    /// values are ignored.
    /// </summary>
    void Answer()
    {
        foreach (var d in Application.OpenForms.Cast<Form>().ToList())
        {
            if (d.GetType().Name != "K3Dialog" || !d.Visible || seen.Contains(d)) continue;
            var b = d.Controls.OfType<Button>().FirstOrDefault(x => decline ? x.DialogResult == DialogResult.No || x.DialogResult == DialogResult.Cancel
                : x.DialogResult == DialogResult.OK || x.DialogResult == DialogResult.Yes);
            if (b == null) continue;                       // a dialog that closes itself
            seen.Add(d);
            said.Add(d.Text + ": " + string.Join(" ", d.Controls.OfType<Label>().Select(x => x.Text)));
            var boxes = d.Controls.OfType<TextBox>().ToList();
            for (int i = 0; i < boxes.Count && i < fill.Length; i++) boxes[i].Text = fill[i];
            b.PerformClick();
        }
    }
    /// <summary>
    /// Takes the first method with that name and argument count; passing a Type calls a static
    /// method with a null target, as Call(f.GetType(), "SecToken") does.
    /// </summary>
    static object Call(object o, string m, params object[] a) =>
        (o as Type ?? o.GetType()).GetMethods(ANY).First(x => x.Name == m && x.GetParameters().Length == a.Length).Invoke(o is Type ? null : o, a);
    static T Get<T>(object o, string n) => (T)o.GetType().GetField(n, ANY).GetValue(o);
    /// <summary>
    /// Calls the protected OnKeyDown directly, so the form's KeyDown handlers run without focus;
    /// modifiers are OR-ed into the Keys value.
    /// </summary>
    static void Key(Form f, Keys k) => typeof(Control).GetMethod("OnKeyDown", ANY).Invoke(f, new object[] { new KeyEventArgs(k) });

    [Fact]
    public void MaintProbe_and_PvpProbe_log_the_stand_ins_answers_and_a_wrong_GM_password()
    {
        // Maintenance on with an eta, PvP closed with a message; both probes read this one
        // state.json.
        State(true, "18:00", false, "soon");
        Environment.SetEnvironmentVariable("K3GM_PROBE", "gm_owner:secret1:x");   // split at the first colon
        string log = Run("--maint-probe");
        Assert.Contains("RESULT maint on=True message=weekly break eta=18:00\n", log);
        // The password read is secret1:x, not secret1, so the server refuses the GM account.
        Assert.Contains("RESULT gm ok=False msg=ปฏิเสธไอดี gm_owner: รหัสผ่านไม่ถูกต้องหรือไม่ใช่ GM\n", log);
        // Equal on the whole log shows each run leaves only its own RESULT line in launcher.log.
        Assert.Equal("RESULT pvp open=False msg=soon\n", Run("--pvp-probe"));
        File.Delete(Path.Combine(srv, "state.json"));                            // the stand-in answers 404
        Assert.Equal("RESULT pvp unknown (card shows waiting)\n", Run("--pvp-probe"));
    }

    [Fact]
    public void Window_maintenance_panel_is_lifted_by_GM_unlock_and_the_pvp_card_follows_pvp_json()
    {
        State(true, "18:00", false, "PVP soon");
        var f = Open();
        // Waits for both first reads: the maint object set and pvpOpen read as closed.
        Assert.True(Until(() => Get<object>(f, "maint") != null && Get<bool?>(f, "pvpOpen") == false));
        Assert.True((bool)Call(f, "MaintBlocked"));
        Call(f, "SetPvp", true);                                                 // closed card: the tip says why
        // The card stays at 0 because PvP is closed.
        Assert.Equal(0, (int)Call(f, "Sel"));
        Assert.Equal("PVP soon", Get<string>(f, "pvpMsg"));                       // the tip's text (Mono's GetToolTip does not return a shown tip)

        // Ctrl+Shift+H opens a dialog with name and password boxes; with a wrong password said
        // gets two entries, the question and the refusal at said[1].
        fill = new[] { "gm_owner", "wrong" };
        Key(f, Keys.H | Keys.Control | Keys.Shift);
        Assert.True(Until(() => said.Count == 2));
        Assert.Contains("ปฏิเสธไอดี gm_owner: รหัสผ่านไม่ถูกต้องหรือไม่ใช่ GM", said[1]);
        Assert.True((bool)Call(f, "MaintBlocked"));
        fill = new[] { "gm_owner", "secret1" };
        Key(f, Keys.H | Keys.Control | Keys.Shift);
        // The right password brings two more dialogs, four in all, and sets gmUnlocked, after
        // which maintenance no longer blocks.
        Assert.True(Until(() => Get<bool>(f, "gmUnlocked") && said.Count == 4));
        Assert.False((bool)Call(f, "MaintBlocked"));

        State(true, "18:00", true, "");
        Call(f, "MaintTick", null, EventArgs.Empty);                            // the minute's re-read
        Assert.True(Until(() => Get<bool?>(f, "pvpOpen") == true));
        Call(f, "SetPvp", true);
        // With PvP open the selection moves to 2 and the choice is saved to launcher.ini as
        // server=pvp.
        Assert.Equal(2, (int)Call(f, "Sel"));
        Assert.Contains("server=pvp", File.ReadAllText(At("launcher.ini")));
        f.Close();
    }

    [Fact]
    public void Play_main_from_the_window_starts_the_game_with_its_token_and_the_voice_helper()
    {
        File.WriteAllText(At("server.ini"), "[Server]\r\nIp=127.0.0.1\r\nPort=31010\r\n");
        File.Copy(At("3KGame.exe"), At("k3voice.exe"));                          // the stand-in records its start too
        var f = Open();
        Assert.True(Until(() => Get<object>(f, "maint") != null));
        Call(f, "StartGame");
        Assert.True(f.IsDisposed);                                               // the launcher closes after Play
        // Both processes append one line each to the same record, so two newlines mean the game
        // and the voice helper have both started.
        Assert.True(Until(() => File.Exists(At("3KGame.record")) && File.ReadAllText(At("3KGame.record")).Count(c => c == '\n') == 2));
        var rec = File.ReadAllLines(At("3KGame.record"));
        string g = rec.First(r => r.Contains("\"args\":[]")), v = rec.First(r => r.Contains("--pid"));
        // The game gets the static SecToken as K3S, while K3PATH and K3SRV are null.
        Assert.Contains("\"K3S\":\"" + Call(f.GetType(), "SecToken") + "\",\"K3PATH\":null,\"K3SRV\":null", g);
        Assert.Contains("Port=31010", g);
        // The pid is cut from the game line between "pid": and the next comma, e.g. "pid":1234,
        // gives 1234, and the voice helper must have been given that number after --pid.
        Assert.Contains("\"args\":[\"--pid\",\"" + g.Split(new[] { "\"pid\":" }, 0)[1].Split(',')[0] + "\"]", v);
    }

    [Fact]
    public void Report_from_F1_and_report_test_are_stored_by_the_stand_in_under_the_code_it_answers()
    {
        var f = Open();
        // F1 opens the report dialog; its boxes take the account and the note, and said[1] is the
        // reply that holds the code.
        fill = new[] { "acc1", "stuck at login" };
        Key(f, Keys.F1);
        Assert.True(Until(() => said.Count == 2));
        // The reply is several lines; the one starting with L- is the code the server filed the
        // report under.
        string code = said[1].Split('\n').First(s => s.StartsWith("L-"));
        Assert.Contains("\"account\":\"acc1\"", File.ReadAllText(Path.Combine(srv, "reports", code + ".json")));
        f.Close();

        // --report-test W writes its code to report_test.txt, and the code starts with the letter
        // it was given.
        code = Run("--report-test W", "report_test.txt");
        Assert.StartsWith("W-", code);
        Assert.Contains("\"note\":\"report test\"", File.ReadAllText(Path.Combine(srv, "reports", code + ".json")));
    }

    [Fact]
    public void GmTest_menu_after_CtrlShiftG_asks_for_the_test_folder_and_make_gmtest_builds_it()
    {
        // A 70000-byte pak, compared byte for byte with its copy below.
        File.WriteAllBytes(At("SOLData.pak"), new byte[70000]);
        var f = Open();
        Key(f, Keys.G | Keys.Control | Keys.Shift);
        // Read straight after the key press, so Ctrl+Shift+G writes gm=1 before OnKeyDown returns.
        Assert.Contains("gm=1", File.ReadAllText(At("launcher.ini")));
        var menu = Get<ContextMenuStrip>(f, "menu");
        // A ToolStripMenuItem reports Visible only while its menu is shown, so the menu is opened
        // for the check and closed after.
        menu.Show(f, new System.Drawing.Point(10, 10));
        Assert.True(Get<ToolStripMenuItem>(f, "miGm").Visible);
        menu.Close();
        // The menu click waits until the form's up field is cleared.
        Assert.True(Until(() => Get<object>(f, "up") == null));
        decline = true;
        Get<ToolStripMenuItem>(f, "miGm").PerformClick();                         // the question, then No
        string test = Path.Combine(root, "3K-Classic-GMTest");
        // Exactly one dialog appeared, and it names the test folder beside the game folder.
        Assert.Contains(test, said.Single());
        f.Close();
        // Answering No leaves the test folder without a launcher.
        Assert.False(File.Exists(Path.Combine(test, "3K-Classic.exe")));

        // Builds the same folder from the command line; 0 pak links means the pak was copied
        // instead of linked.
        Assert.Contains("RESULT ok " + test + " : 0 pak links, 3 files copied", Run("--make-gmtest=" + game + " --linkfail --no-shortcut"));
        Assert.Equal(File.ReadAllBytes(At("SOLData.pak")), File.ReadAllBytes(Path.Combine(test, "SOLData.pak")));
        var ini = File.ReadAllLines(Path.Combine(test, "launcher.ini"));
        Assert.StartsWith("k3dbg=", ini[0]); Assert.EndsWith("_test/", ini[0]);     // the hidden base's test channel
        // After the k3dbg line the ini holds exactly these three settings, in this order.
        Assert.Equal(new[] { "gm=1", "server=test", "auto=1" }, ini.Skip(1));
    }

    [Fact]
    public void Uninstall_from_the_menu_deletes_the_install_and_leaves_the_exe_to_the_cleanup_script()
    {
        // The install marker and a pak, both expected to be gone after uninstall.
        File.WriteAllText(At("3K-Classic.install"), "");
        File.WriteAllBytes(At("SOLData.pak"), new byte[1000]);
        var f = Open();
        Assert.True(Until(() => Get<object>(f, "up") == null));
        var e = Record.Exception(() => Get<ToolStripMenuItem>(f, "miUninstall").PerformClick());
        Assert.IsAssignableFrom<TypeLoadException>(e);                          // GetShortPathName: Windows' own, a host
        // Everything else, the ini, the pak and the marker included, is deleted and only the
        // running exe remains.
        Assert.Equal(new[] { At("3K-Classic.exe") }, Directory.GetFiles(game, "*", SearchOption.AllDirectories));
        // said[0] is the confirmation question the timer answered Yes to.
        Assert.Contains("ถอนการติดตั้ง 3K-Classic หรือไม่", said[0]);
        f.Close();
    }
}
