/*
 * Runs 3K-Classic.exe from a private temp folder holding only the exe and a launcher.ini, mostly
 * as a child mono process whose exit code, log, ini or PNG output is checked. Preview pictures are
 * compared as whole BMP bytes or pixel by pixel against a baseline picture. The key-handler test
 * builds LauncherForm in this process and calls its protected OnKeyDown by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// 3K-Classic.exe's window: the picture modes, the headless run, the start reaching FormLoaded, and
// the key handler the constructor subscribes.
public class ClassicWindowTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "k3win-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public ClassicWindowTests()
    {
        Directory.CreateDirectory(dir);
        File.Copy(StartupTests.Find("PelraLio/bin/Debug/net48/3K-Classic.exe"), Path.Combine(dir, "3K-Classic.exe"));
        File.WriteAllText(Path.Combine(dir, "launcher.ini"), "classic=1\r\n");
    }
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Kills the process and fails the test on timeout; callers that need a clean run assert the
    /// exit code is 0.
    /// </summary>
    int Run(string args, int ms = 60000)
    {
        using (var p = Process.Start(new ProcessStartInfo("mono", "3K-Classic.exe " + args) { WorkingDirectory = dir, UseShellExecute = false }))
        {
            if (!p.WaitForExit(ms)) { try { p.Kill(); } catch { } Assert.Fail("timed out: " + args); }
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Re-encodes the PNG as a BMP so two pictures can be compared byte for byte; the size comes
    /// back through size.
    /// </summary>
    static byte[] Pixels(string png, out Size size)
    {
        using (var b = new Bitmap(png))
        {
            size = b.Size;
            using (var ms = new MemoryStream()) { b.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp); return ms.ToArray(); }
        }
    }

    [Fact]
    public void Preview_draws_the_window_and_every_named_dialog_into_a_977x651_picture()
    {
        Assert.Equal(0, Run("--preview=plain.png"));
        Size size;
        byte[] plain = Pixels(Path.Combine(dir, "plain.png"), out size);
        Assert.Equal(new Size(977, 651), size);
        // Every named dialog must keep the 977x651 size and change some pixel against the plain
        // window.
        foreach (string d in new[] { "choice", "install", "uninstall", "oldfiles", "gmunlock", "maintsay", "gmtest", "error", "tip", "menu", "gmbuild", "selfupdate" })
        {
            Assert.Equal(0, Run("--preview=" + d + ".png --preview-dialog=" + d));
            byte[] px = Pixels(Path.Combine(dir, d + ".png"), out size);
            Assert.Equal(new Size(977, 651), size);
            Assert.False(px.SequenceEqual(plain), d + " drew nothing");
        }
    }

    // The news date column is sized from the date it draws: the whole "[ date ]" shows left of
    // the row's right edge (x 818), not only its last character.
    [Fact]
    public void Preview_news_shows_the_whole_date()
    {
        // The same title, with and without a date, so the two pictures differ only where the date
        // is drawn.
        File.WriteAllText(Path.Combine(dir, "dated.json"), "[{\"title\":\"ข่าว\",\"date\":\"15/12/2026\"}]");
        File.WriteAllText(Path.Combine(dir, "undated.json"), "[{\"title\":\"ข่าว\",\"date\":\"\"}]");
        Assert.Equal(0, Run("--preview=dated.png --preview-news=dated.json"));
        Assert.Equal(0, Run("--preview=undated.png --preview-news=undated.json"));
        using (var a = new Bitmap(Path.Combine(dir, "dated.png"))) using (var b = new Bitmap(Path.Combine(dir, "undated.png")))
        {
            int differ = 0;
            // The box x 750 to 804, y 477 to 489 lies left of the row's right edge; more than 30
            // changed pixels there means the date reaches well to the left of its last character.
            for (int x = 750; x < 805; x++) for (int y = 477; y < 490; y++) if (a.GetPixel(x, y) != b.GetPixel(x, y)) differ++;
            Assert.True(differ > 30, "date drawn over " + differ + " px");
        }
    }

    [Fact]
    public void Nogui_writes_launcher_log_with_a_RESULT_line()
    {
        // The exit code is not checked, only that the log holds a RESULT line.
        Run("--nogui");
        Assert.Contains("RESULT ", File.ReadAllText(Path.Combine(dir, "launcher.log")));
    }

    [Fact]
    public void Window_start_reaches_FormLoaded()
    {
        // FormLoaded (joined to Load) refreshes the shortcut icons once and records icon=30 in
        // launcher.ini; it is also the only caller of Begin(false).
        using (var p = Process.Start(new ProcessStartInfo("mono", "3K-Classic.exe") { WorkingDirectory = dir, UseShellExecute = false }))
        {
            try
            {
                string ini = Path.Combine(dir, "launcher.ini");
                bool seen = false;
                // Polls every 200 ms for up to 40 s and stops early if the process exits; an
                // IOException while the launcher is writing the ini is skipped.
                for (var t = DateTime.UtcNow.AddSeconds(40); !seen && DateTime.UtcNow < t && !p.HasExited; Thread.Sleep(200))
                    try { seen = File.ReadAllText(ini).Contains("icon=30"); } catch (IOException) { }
                Assert.True(seen, "FormLoaded did not run");
                // A still-running process shows the start went on after FormLoaded instead of
                // ending.
                Assert.False(p.HasExited);
            }
            finally { try { p.Kill(); } catch { } }
        }
    }

    [Fact]
    public void KeyDown_F5_waits_for_a_running_update_and_Esc_closes()
    {
        const BindingFlags NP = BindingFlags.NonPublic | BindingFlags.Instance;
        var f = new LauncherForm(false);
        MethodInfo onKey = typeof(Control).GetMethod("OnKeyDown", NP);
        FieldInfo bar = typeof(LauncherForm).GetField("barMode", NP);
        object before = bar.GetValue(f);
        // An Updater in up makes the form treat an update as running, so F5 must leave barMode as
        // it was.
        typeof(LauncherForm).GetField("up", NP).SetValue(f, new Updater(PelraLio.Program.Dir, new List<string> { "" }));
        onKey.Invoke(f, new object[] { new KeyEventArgs(Keys.F5) });
        Assert.Equal(before, bar.GetValue(f));
        onKey.Invoke(f, new object[] { new KeyEventArgs(Keys.Escape) });
        // Escape closes the form, which disposes it.
        Assert.True(f.IsDisposed);
    }
}
