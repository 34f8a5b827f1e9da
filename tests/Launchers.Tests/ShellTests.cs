/*
 * Checks three shell pieces against real files in temp folders. StartupText shows a one-time
 * notice and clears its flag through the settings file. ShellSettings rewrites keys in place,
 * ignores key case and records a failed write in LastError instead of throwing. ShellLink writes a
 * shortcut and reads its target back. Each test makes its own folder through TempDir, so tests
 * share no files.
 */
using System;
using System.IO;
using Xunit;

public class ShellTests
{
    static string TempDir()
    {
        // A GUID-named folder per call keeps tests that run in parallel off each other's settings
        // file. The folder is not deleted afterwards.
        string d = Path.Combine(Path.GetTempPath(), "shelltests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // The "old launcher could not take over" notice shows once: StartupText clears the flag
    // through the settings file and keeps the other keys (a value holding '=' included).
    [Fact]
    public void StartupNoticeShowsOnceThroughTheSettingsFile()
    {
        string ini = Path.Combine(TempDir(), "launcher3k.ini");
        File.WriteAllLines(ini, new[] { "dir.classic=C:\\Games\\a=b", "swap.oldfail=1" });
        var cfg = new ShellSettings(ini);
        string first = QuavoRia.Program.StartupText(cfg);
        Assert.Contains("เปิดตัวเปิดเกมเดิมไม่ได้", first);
        // A second ShellSettings rereads the file from disk, so the notice must be gone because
        // the cleared flag was written out, not because the first object remembers it.
        string second = QuavoRia.Program.StartupText(new ShellSettings(ini));
        Assert.True(second == null || !second.Contains("เปิดตัวเปิดเกมเดิมไม่ได้"));
        // Get returns "" rather than the "?" default, so the key is still in the file with an
        // empty value.
        Assert.Equal("", cfg.Get("swap.oldfail", "?"));
        // The upper-case key finds the lower-case entry, and the line is split at its first '='
        // only, so the value keeps "a=b".
        Assert.Equal("C:\\Games\\a=b", cfg.Get("DIR.classic", ""));
        // The write must leave no ini.tmp file behind.
        Assert.False(File.Exists(ini + ".tmp"));
        Assert.Equal("", cfg.LastError);
    }

    [Fact]
    public void SettingsUpdateKeepsOneLineAndAFailedWriteIsRecorded()
    {
        string ini = Path.Combine(TempDir(), "launcher3k.ini");
        var cfg = new ShellSettings(ini);
        cfg.Set("selected", "classic");
        cfg.Set("after_start", "close");
        // Setting "Selected" replaces the existing "selected" line where it stands and takes the
        // new spelling. It does not add a third line, and the value keeps its own '='.
        cfg.Set("Selected", "legacy=x");
        Assert.Equal(new[] { "Selected=legacy=x", "after_start=close" }, File.ReadAllLines(ini));
        // This path runs through the ini file as if it were a folder, so it cannot exist. Set
        // returns normally and leaves the reason in LastError.
        var bad = new ShellSettings(Path.Combine(ini, "no", "launcher3k.ini"));
        bad.Set("relocated.from", "x");
        Assert.NotEqual("", bad.LastError);
    }

    [Fact]
    public void ShortcutTargetIsReadBack()
    {
        string d = TempDir(), lnk = Path.Combine(d, "3K.lnk");
        string target = "C:\\Users\\ผู้เล่น\\AppData\\Local\\3KThai\\QuavoRia.exe";
        // The target and description hold non-ASCII text, so the read-back checks a full Unicode
        // round trip.
        ShellLink.Write(lnk, target, Path.GetDirectoryName(target), "3 ก๊ก เซิร์ฟเวอร์ไทย");
        byte[] b = File.ReadAllBytes(lnk);
        // A shell link begins with its header size, 0x4C, stored as a little-endian 32-bit
        // integer.
        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        Assert.Equal(target, ShellLink.ReadTarget(lnk));
        // Not a shell link: no target.
        File.WriteAllText(lnk, "target=" + target);
        Assert.Null(ShellLink.ReadTarget(lnk));
    }
}
