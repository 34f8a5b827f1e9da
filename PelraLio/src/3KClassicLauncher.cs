/*
 * Draws the launcher's menus and tooltips in gold on dark red, and builds a GM test copy of the
 * game folder. Create checks the source really is a game folder and picks a writable target: a
 * given parent, an existing test folder, the sibling folder, or a fallback under local app data.
 * It hard-links .pak files and copies everything else through a temporary file, but only after a
 * free-space check. It then writes a launcher.ini that points at the test channel and can add a
 * desktop shortcut. Cli wraps Create for command-line runs and logs progress lines to launcher.log
 * inside the game folder. Each drawing routine passes its work to Theme.Guard under a short label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PelraLio
{




public class K3MenuRenderer : ToolStripProfessionalRenderer {
    /// <summary>
    /// Turning off rounded edges keeps the base renderer's corners square, so they line up with the
    /// two plain rectangles the border override draws.
    /// </summary>
    public K3MenuRenderer(ProfessionalColorTable t) : base(t) { RoundedEdges = false; }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
        Theme.Guard("menu", delegate {
            // Width and height are reduced by one because a 1px pen on DrawRectangle also covers
            // the right and bottom edge pixels; the dark red line sits one pixel inside the gold
            // one.
            Rectangle r = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            using (Pen p = new Pen(Theme.Gold, 1f)) { e.Graphics.DrawRectangle(p, r); }
            using (Pen p = new Pen(Color.FromArgb(120, 24, 14), 1f)) { e.Graphics.DrawRectangle(p, Rectangle.Inflate(r, -1, -1)); }
        });
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        // A disabled item takes grey even when it is selected; otherwise selection picks the
        // highlight gold and everything else is cream, and the base class then draws the text in
        // that colour.
        e.TextColor = !e.Item.Enabled ? Color.FromArgb(120, 112, 104) : (e.Item.Selected ? Theme.GoldHi : Theme.Cream);
        base.OnRenderItemText(e);
    }
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
        Theme.Guard("menu-check", delegate {
            Rectangle r = e.ImageRectangle; Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // Centres a fixed 13x13 box in the check area; for a 16x16 ImageRectangle at (2,2),
            // (16-13)/2 = 1 puts the box at (3,3).
            Rectangle b = new Rectangle(r.X + (r.Width - 13) / 2, r.Y + (r.Height - 13) / 2, 13, 13);
            using (SolidBrush br = new SolidBrush(Color.FromArgb(30, 22, 18))) { g.FillRectangle(br, b); }
            using (Pen p = new Pen(Theme.Gold)) { g.DrawRectangle(p, b); }
            using (Pen p = new Pen(Color.FromArgb(255, 210, 90), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(p, new[] { new Point(b.X + 3, b.Y + 6), new Point(b.X + 6, b.Y + 9), new Point(b.X + 11, b.Y + 2) });
            // Antialiasing is turned back off because the same Graphics goes on to render the rest
            // of the menu.
            g.SmoothingMode = SmoothingMode.Default;
        });
    }
}

internal static class ThemedTip {
    public static ToolTip Make() {
        // OwnerDraw means the Popup handler must supply the size and the Draw handler must paint;
        // both share the one bold font created here.
        ToolTip t = new ToolTip { OwnerDraw = true, UseAnimation = false, UseFading = false };
        Font f = Program.F(9f, FontStyle.Bold);
        t.Popup += (o, e) => {
            // A control with no tip text is measured as an empty string; padding adds 18 wide and
            // 10 high, so text measuring 100x15 gives a 118x25 tip.
            Size s = TextRenderer.MeasureText(((ToolTip)o).GetToolTip(e.AssociatedControl) ?? "", f);
            e.ToolTipSize = new Size(s.Width + 18, s.Height + 10);
        };
        t.Draw += (o, e) => Paint(e.Graphics, e.Bounds, e.ToolTipText, f);
        return t;
    }
    public static void Paint(Graphics g, Rectangle b, string text, Font f) {
        Theme.Guard("tip", delegate {
            using (LinearGradientBrush br = new LinearGradientBrush(b, Color.FromArgb(70, 14, 8), Color.FromArgb(30, 8, 6), LinearGradientMode.Vertical))
                g.FillRectangle(br, b);
            using (Pen p = new Pen(Theme.Gold)) g.DrawRectangle(p, b.X, b.Y, b.Width - 1, b.Height - 1);
            // NoPrefix makes an ampersand in the tip show literally instead of becoming a mnemonic
            // underline.
            TextRenderer.DrawText(g, text, f, b, Theme.Cream,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        });
    }
}

internal static class GmTestFolder {
    public const string NAME = "3K-Classic-GMTest";
    public const string SHORTCUT = "3K-Classic GM TEST.lnk";
    /// <summary>
    /// Set only at the very end of a successful Create, so it keeps the previous value when a run
    /// throws.
    /// </summary>
    public static string LastFolder;
    /// <summary>
    /// Trailing slashes are trimmed before the suffix, so a base of "a/b/" becomes "a/b_test/".
    /// </summary>
    public static string TestChannel { get { return Program.DefaultBase.TrimEnd('/') + "_test/"; } }
    public static bool InTestFolder { get { return !string.Equals(Program.BaseUrl(), Program.DefaultBase, StringComparison.OrdinalIgnoreCase); } }
    /// <summary>
    /// The trailing backslash is trimmed first so GetDirectoryName returns the parent; C:\Games\3K\
    /// gives C:\Games\3K-Classic-GMTest.
    /// </summary>
    public static string PathFor(string game) { return Path.Combine(Path.GetDirectoryName(game.TrimEnd('\\')), NAME); }
    public static string FallbackPath() {
        // A non-empty K3GMTEST_FALLBACK variable replaces the local app data location.
        string o = Environment.GetEnvironmentVariable("K3GMTEST_FALLBACK");
        return !string.IsNullOrEmpty(o) ? o : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NAME);
    }
    /// <summary>
    /// The sibling folder is checked before the fallback, and a folder counts only if it already
    /// holds 3K-Classic.exe.
    /// </summary>
    public static string Existing(string game) {
        foreach (string d in new[] { PathFor(game), FallbackPath() })
            if (File.Exists(Path.Combine(d, "3K-Classic.exe"))) return d;
        return null;
    }
    /// <summary>
    /// A top-level SOLData.pak is enough on its own; otherwise the folder needs the game exe
    /// (3KGame.exe when null) plus at least one .pak. Any IO error counts as not a game folder.
    /// </summary>
    public static bool IsGameDir(string d, string gameExe) {
        try {
            if (!Directory.Exists(d)) return false;
            foreach (string f in Directory.GetFiles(d, "*.pak"))
                if (string.Equals(Path.GetFileName(f), "SOLData.pak", StringComparison.OrdinalIgnoreCase)) return true;
            return File.Exists(Path.Combine(d, gameExe ?? "3KGame.exe")) && Directory.GetFiles(d, "*.pak").Length > 0;
        } catch { return false; }
    }

    public class NotGameException : Exception { public string Dir; public NotGameException(string d) : base("ไม่พบไฟล์เกมในโฟลเดอร์\n  " + d + "\n(ต้องมี SOLData.pak หรือ 3KGame.exe + ไฟล์ .pak)") { Dir = d; } }
    public class NoWriteException : Exception { public NoWriteException(string dir, string fallback) : base("สร้างโฟลเดอร์ทดสอบไม่ได้ (ไม่มีสิทธิ์เขียน)\n  " + dir + "\n  " + fallback) { } }

    /// <summary>
    /// Creates the directory and writes then deletes a probe file; the directory may be left behind
    /// even when the probe fails.
    /// </summary>
    static bool Writable(string dir) {
        try { Directory.CreateDirectory(dir); string f = Path.Combine(dir, ".k3probe"); File.WriteAllText(f, "x"); File.Delete(f); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Exact, case-sensitive match against a whole argument.
    /// </summary>
    static bool Has(string arg) { return Array.IndexOf<string>(Program.Args, arg) >= 0; }

    static long FreeFake() {
        foreach (string a in Program.Args)
            if (a.StartsWith("--freefake=", StringComparison.OrdinalIgnoreCase)) return long.Parse(a.Substring(11));
        return -1;
    }

    public static bool LauncherRunningIn(string dir) {
        foreach (string name in new[] { "3K-Classic", "3KGame" })
            foreach (Process p in Process.GetProcessesByName(name)) {
                string exePath = null; try { exePath = p.MainModule.FileName; } catch { }
                // A backslash is appended so a folder C:\Games\3K does not match processes running
                // from C:\Games\3K2; processes whose module path cannot be read are skipped.
                if (exePath != null && exePath.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
        return false;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateHardLink", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateHardLink(string newFile, string existing, IntPtr sa);

    public static string Create(string game, string exe, string parent, Action<string, double> progress, bool shortcut) {
        // The game path must be full and trimmed, because relative paths below are cut at
        // game.Length + 1.
        game = Path.GetFullPath(game).TrimEnd('\\');
        exe = Path.GetFullPath(exe);
        if (!IsGameDir(game, "3KGame.exe")) throw new NotGameException(game);
        // A non-null parent always wins; otherwise an existing test folder is reused, and failing
        // that the first writable of the sibling and the fallback is used.
        string dir = parent != null ? Path.Combine(parent, NAME) : Existing(game);
        if (dir == null) {
            string home = PathFor(game), fb = FallbackPath();
            dir = Writable(home) ? home : (Writable(fb) ? fb : null);
            if (dir == null) throw new NoWriteException(home, fb);
        } else if (!Writable(dir)) throw new NoWriteException(dir, FallbackPath());
        if (string.Equals(dir.TrimEnd('\\'), game, StringComparison.OrdinalIgnoreCase)) throw new Exception("โฟลเดอร์ทดสอบซ้ำกับโฟลเดอร์เกม");

        List<KeyValuePair<string, string>> links = new List<KeyValuePair<string, string>>();
        List<KeyValuePair<string, string>> copies = new List<KeyValuePair<string, string>>();   // src,dst  ที่ต้องก๊อป
        // Files already present in the target are skipped, so a rerun only fills in what is
        // missing. Only the first path segment is compared against SkipDirs.
        foreach (string src in Directory.GetFiles(game, "*", SearchOption.AllDirectories)) {
            string rel = src.Substring(game.Length + 1);
            int cut = rel.IndexOf('\\');
            if (cut > 0 && Array.Exists(SkipDirs, delegate(string d) { return string.Equals(d, rel.Substring(0, cut), StringComparison.OrdinalIgnoreCase); })) continue;
            if (SkipFile.IsMatch(Path.GetFileName(rel))) continue;
            if (string.Equals(src, exe, StringComparison.OrdinalIgnoreCase)) continue;       // ใส่ของ worktree แทน
            if (string.Equals(rel, "3K-Classic.exe", StringComparison.OrdinalIgnoreCase)) continue;   // หรือค้างจากรอบเก่า
            string dst = Path.Combine(dir, rel);
            if (File.Exists(dst)) continue;
            var pair = new KeyValuePair<string, string>(src, dst);
            // Only .pak files are hard-link candidates; everything else goes straight to the copy
            // list.
            if (string.Equals(Path.GetExtension(src), ".pak", StringComparison.OrdinalIgnoreCase)) links.Add(pair);
            else copies.Add(pair);
        }

        int hard = 0;
        for (int i = 0; i < links.Count; i++) {
            progress("สร้างโฟลเดอร์ทดสอบ GM: ลิงก์ไฟล์ " + (i + 1) + "/" + links.Count + " : " + Path.GetFileName(links[i].Key), 0);
            Directory.CreateDirectory(Path.GetDirectoryName(links[i].Value));
            // A failed link, or one forced to fail with --linkfail, moves to the copy list, so the
            // copy loop and the size total below include it.
            if (!Has("--linkfail") && CreateHardLink(links[i].Value, links[i].Key, IntPtr.Zero)) hard++;
            else copies.Add(links[i]);     // ลิงก์ไม่ได้ (ข้ามไดรฟ์ หรือ ACL) → ก๊อปแทน
        }

        string exeDst = Path.Combine(dir, "3K-Classic.exe");
        // A launcher already in the test folder is replaced when its embedded version is below VERSION
        // or unreadable (0).
        if (!File.Exists(exeDst) || LauncherVersion(exeDst) < Program.VERSION) copies.Add(new KeyValuePair<string, string>(exe, exeDst));

        // The check needs a 200 MB margin on top of the copy size: copying 1.5 GB needs about 1.7
        // GB free. Linked files add nothing to the total.
        long total = 0; foreach (var c in copies) total += new FileInfo(c.Key).Length;
        long free = FreeFake(); if (free < 0) free = new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace;
        if (free < total + 200L * 1048576) throw new Exception("พื้นที่ในไดรฟ์ไม่พอสำหรับโฟลเดอร์ทดสอบ GM\nต้องการ " + Mb(total + 200L * 1048576) + "  แต่ว่างอยู่ " + Mb(free));

        long done = 0; int fi = 0; byte[] buf = new byte[1024 * 1024];
        foreach (var c in copies) {
            fi++;
            string nm = Path.GetFileName(c.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(c.Value));
            // Data goes to a .gmtmp file that is renamed only once complete, so a partly copied
            // file never appears under its final name.
            string tmp = c.Value + ".gmtmp";
            // ReadWrite sharing lets the source stay readable while another process has it open
            // for writing.
            using (FileStream fs = new FileStream(c.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (FileStream o = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
                    DateTime lastUi = DateTime.MinValue;
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                        o.Write(buf, 0, n); done += n;
                        // Progress is sent at most every 150 ms as a fraction of all copy bytes;
                        // an empty total reports 1.
                        if (DateTime.Now - lastUi > TimeSpan.FromMilliseconds(150)) {
                            progress("สร้างโฟลเดอร์ทดสอบ GM: คัดลอก " + fi + "/" + copies.Count + " : " + nm, total > 0 ? (double)done / total : 1);
                            lastUi = DateTime.Now;
                        }
                    }
                }
            }
            File.SetLastWriteTimeUtc(tmp, File.GetLastWriteTimeUtc(c.Key));
            // The old file is deleted first because File.Move fails when the destination exists,
            // which happens when an outdated launcher exe is replaced.
            if (File.Exists(c.Value)) File.Delete(c.Value);
            File.Move(tmp, c.Value);
        }

        // Folders that were skipped during the copy are recreated empty so the test copy still has
        // them.
        foreach (string d in SkipDirs) Directory.CreateDirectory(Path.Combine(dir, d));

        // Points the test copy at the test channel with GM, test server and auto flags turned on.
        File.WriteAllText(Path.Combine(dir, "launcher.ini"), "k3dbg=" + TestChannel + "\r\ngm=1\r\nserver=test\r\nauto=1\r\n");

        if (shortcut) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SHORTCUT), Path.Combine(dir, "3K-Classic.exe"));
        progress("โฟลเดอร์ทดสอบ GM พร้อมแล้ว", 1);
        LastFolder = dir;
        return dir + " : " + hard + " pak links, " + copies.Count + " files copied (" + Mb(total) + ")";
    }

    /// <summary>
    /// Scans the raw bytes for "K3L/" in UTF-16LE and reads the digits after it, each followed by a
    /// zero byte, so "K3L/57" yields 57. The largest value found is returned; 0 means no match or a
    /// read error.
    /// </summary>
    public static int LauncherVersion(string exe) {
        try {
            byte[] b = File.ReadAllBytes(exe);
            byte[] pat = Encoding.Unicode.GetBytes("K3L/");
            int best = 0;
            // The bound leaves room for the pattern plus at least one UTF-16 character.
            for (int p = 0; p + pat.Length + 2 <= b.Length; p++) {
                int m = 0;
                while (m < pat.Length && b[p + m] == pat[m]) m++;
                if (m < pat.Length) continue;
                int v = 0, i = p + pat.Length;
                while (i + 1 < b.Length && b[i] >= '0' && b[i] <= '9' && b[i + 1] == 0) { v = v * 10 + (b[i] - '0'); i += 2; }
                if (v > best) best = v;
            }
            return best;
        } catch { return 0; }
    }

    static string Mb(long b) {
        // Sizes below 1 GiB are shown in MB with one decimal place; 1610612736 bytes shows as
        // "1.50 GB".
        if (b < 1073741824L) return (b / 1048576.0).ToString("0.0") + " MB";
        return (b / 1073741824.0).ToString("0.00") + " GB";
    }

    /// <summary>
    /// A progress line is logged only when its text changes, so each copied file is logged once
    /// with the percentage it started at. Returns 1 on any error, and a failure to write the log is
    /// ignored.
    /// </summary>
    public static int Cli(string game) {
        StringBuilder log = new StringBuilder();
        int rc = 0; string lastText = "";
        try {
            string r = Create(game, Application.ExecutablePath, null,
                delegate(string t, double p) {
                    if (t != lastText) { log.AppendLine(DateTime.Now.ToString("HH:mm:ss ") + t + "  " + (p * 100).ToString("0") + "%"); lastText = t; }
                }, !Has("--no-shortcut"));
            log.AppendLine("RESULT ok " + r);
        } catch (Exception e) { log.AppendLine("RESULT error: " + e.Message.Replace("\n", " ")); rc = 1; }
        try { File.WriteAllText(Path.Combine(game, "launcher.log"), log.ToString(), Encoding.UTF8); } catch { }
        return rc;
    }
    static readonly string[] SkipDirs = { "Log", "SAVES", "Snap", "Profile" };
    /// <summary>
    /// Skips the launcher's own state and script files, partial downloads, .old-N backups, logs,
    /// dumps and leftover temp copies.
    /// </summary>
    static readonly Regex SkipFile = new Regex(
        @"^(launcher\.(ini|cache|log|new\.exe)|launcher_crash\.log|launcher_update\.cmd|launcher_pvp\.pids|3K-Classic\.install|make_gm_test_client\.(cmd|ps1))$" +
        @"|\.part$|\.part\.seg|\.old-\d+$|\.log$|\.dmp$|\.gmtmp$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Uses WScript.Shell through late-bound COM calls; icon index 0 of the target exe is used, and
    /// any failure is passed to CrashLog rather than thrown.
    /// </summary>
    static void Shortcut(string lnk, string target) {
        try {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object s = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { Path.GetDirectoryName(target) });
            st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { "3K-Classic GM test server" });
            st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, s, new object[] { target + ",0" });
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, s, null);
        } catch (Exception e) { Program.CrashLog("gmtest-shortcut", e); }
    }
}
}
