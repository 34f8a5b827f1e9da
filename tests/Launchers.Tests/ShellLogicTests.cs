/*
 * Tests the window logic in ShellLogic and CardRow3 against Eng, an IServerEngine whose readings
 * are all set by the test. It covers hit testing on the three-card row, card and start labels,
 * status pills and the total, the download strip, what happens after a game starts, path
 * comparison and install folder resolution. The hit test changes static layout state, so these
 * tests share a collection that does not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

// The layout (Lay) and CardRow3.On are process-wide: these tests run alone.
[CollectionDefinition("shell-logic-serial", DisableParallelization = true)]
public class ShellLogicSerial { }

[Collection("shell-logic-serial")]
public class ShellLogicTests
{
    // An engine whose every reading the test sets.
    sealed class Eng : IServerEngine
    {
        /// <summary>
        /// Defaults to an installed, online classic engine that can play, with Players and Progress
        /// at -1. Changed does nothing, and LinkUrl returns "" for a key missing from Links.
        /// </summary>
        public ServerProfile Profile { get; set; } = Profiles.Classic();
        public string GameDir { get; set; } = "";
        public bool Installed { get; set; } = true;
        public string StatusText { get; set; } = "";
        public bool StatusIsError { get; set; }
        public double Progress { get; set; } = -1;
        public string SpeedText { get; set; } = "";
        public string PlayText { get; set; } = "เริ่มเกม";
        public bool CanPlay { get; set; } = true;
        public bool Busy { get; set; }
        public bool? ServerOnline { get; set; } = true;
        public bool ViaWeb { get; set; }
        public int Players { get; set; } = -1;
        public bool MaintOn { get; set; }
        public string MaintMessage { get; set; } = "";
        public string MaintEta { get; set; } = "";
        public bool GmUnlocked { get; set; }
        public IList<NewsItem> News { get; set; } = new List<NewsItem>();
        public string WebsiteUrl { get; set; } = "";
        public string RegisterUrl { get; set; } = "";
        public bool AutoUpdate { get; set; }
        public bool HasPendingUpdate { get; set; }
        public int PendingCount { get; set; }
        public long PendingBytes { get; set; }
        public long InstallBytes { get; set; }
        public event Action Changed { add { } remove { } }
        public Dictionary<string, string> Links = new Dictionary<string, string>();
        public void Activate() { }
        public void Deactivate() { }
        public void Poll() { }
        public void Check(bool force) { }
        public void Play() { }
        public void UpdateNow() { }
        public void SkipUpdate() { }
        public void Install(string dir) { }
        public void Uninstall() { }
        public string UninstallPreview() { return ""; }
        public void Report() { }
        public void GmUnlock() { }
        public void OpenPatchPage() { }
        public void OpenUrl(string url) { }
        public string LinkUrl(string key) { string u; return Links.TryGetValue(key, out u) ? u : ""; }
        public int DownloadControl { get; set; }
        public void PauseDownload() { }
        public void ResumeDownload() { }
        public void CancelDownload() { }
        public int OnlineAdd { get; set; }
    }

    static Point Mid(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

    // The running window's hit test: the three-card row on the wide layout, mapped back into the
    // cards; the links and the download buttons where CardRow3 moved them; a link the legacy card
    // has no address for is not there at all; the download buttons only while a download runs.
    [Fact]
    public void HitTestingOnTheThreeCardRow()
    {
        // CardRow3.On is static, so its value is saved and restored in finally.
        bool on = CardRow3.On;
        try
        {
            CardRow3.On = true;
            CardRow3.EnableWide();
            var v = new ViewState();
            var e = new Eng();
            var legacy = new Eng { Profile = Profiles.Legacy() };
            // The order matters: index 0 is classic, 1 is a closed Yaksa card, and 2 is legacy,
            // which Sel = 2 later selects.
            v.Eng = new IServerEngine[] { e, new ClosedEngine(Profiles.Yaksa(), null), legacy };
            Assert.Equal("tab_legacy", CardRow3.HitAt(Mid(CardRow3.DstX), v));
            // Fwd maps a point from the layout into the row card with the given index (0 = left, 1
            // = right).
            Point b = Point.Round(CardRow3.Fwd(Mid(Lay.R("cardL_button")), 0));
            Assert.Equal("btnL", CardRow3.HitAt(b, v));
            b = Point.Round(CardRow3.Fwd(Mid(Lay.R("cardR_button")), 1));
            Assert.Equal("btnR", CardRow3.HitAt(b, v));
            Assert.Equal("cardL", CardRow3.HitAt(new Point(CardRow3.DstL.X + 4, CardRow3.DstL.Y + 4), v));

            Point link = Mid(ShellLogic.LINK_RECTS[1]), pause = Mid(ShellLogic.DL_PAUSE_RECT);
            // The layout must be wide enough to fit the cancel button.
            Assert.True(Lay.W > ShellLogic.DL_CANCEL_RECT.Right);
            Assert.Equal("link_group", ShellLogic.HitAt(link, v));
            // The pause button only takes hits once the engine is busy and its download is
            // running.
            Assert.NotEqual("dl_pause", ShellLogic.HitAt(pause, v));
            e.Busy = true; e.DownloadControl = DownloadCtl.DL_RUNNING;
            Assert.Equal("dl_pause", ShellLogic.HitAt(pause, v));
            Assert.Equal("dl_cancel", ShellLogic.HitAt(Mid(ShellLogic.DL_CANCEL_RECT), v));

            v.Sel = 2;
            Assert.NotEqual("link_group", ShellLogic.HitAt(link, v));
            // Legacy has no group address, so row 3 is empty and cannot be hit; adding the address
            // makes it hittable.
            Assert.True(ShellLogic.Rows(v)[3].IsEmpty);
            legacy.Links["group"] = "https://group.example/";
            Assert.Equal("link_group", ShellLogic.HitAt(link, v));
        }
        finally { CardRow3.On = on; }
    }

    // A card's button and the start button for each engine state.
    [Fact]
    public void CardAndStartLabelsFollowTheEngine()
    {
        // A missing game: both labels offer the install, and the start button stays enabled for
        // it.
        var e = new Eng { Installed = false, CanPlay = false, PlayText = "ยังไม่มีเกม" };
        Assert.True(ShellLogic.NeedsInstall(e));
        Assert.Equal("ติดตั้งเกม", ShellLogic.CardLabel(e, true));
        Assert.Equal("ติดตั้งเกม", ShellLogic.StartLabel(e));
        Assert.True(ShellLogic.StartEnabled(e));

        // first download running: no install offered, the card counts it
        e.Busy = true; e.DownloadControl = DownloadCtl.DL_RUNNING; e.Progress = 0.456; e.PlayText = "ดาวน์โหลด 46%";
        Assert.False(ShellLogic.NeedsInstall(e));
        Assert.Equal("ดาวน์โหลด 46%", ShellLogic.CardLabel(e, false));
        // The selected card shows its own label, whatever the download state.
        Assert.Equal("เลือกอยู่", ShellLogic.CardLabel(e, true));
        Assert.Equal("ดาวน์โหลด 46%", ShellLogic.StartLabel(e));
        Assert.False(ShellLogic.StartEnabled(e));
        e.Installed = true;
        // Once installed, the same progress reads as an update percentage.
        Assert.Equal("อัปเดต 46%", ShellLogic.CardLabel(e, false));
        e.DownloadControl = DownloadCtl.DL_NONE; e.Progress = -1;
        // Busy without a download shows the checking label.
        Assert.Equal("ตรวจสอบ...", ShellLogic.CardLabel(e, false));

        e.Busy = false; e.DownloadControl = DownloadCtl.DL_PAUSED;
        Assert.Equal("หยุดชั่วคราว", ShellLogic.CardLabel(e, false));

        e.DownloadControl = DownloadCtl.DL_NONE; e.MaintOn = true; e.CanPlay = false; e.PlayText = "ปิดปรับปรุง";
        Assert.Equal("ปิดปรับปรุง", ShellLogic.CardLabel(e, false));
        Assert.False(ShellLogic.StartEnabled(e));

        e.MaintOn = false; e.CanPlay = true; e.PlayText = "เริ่มเกม";
        Assert.Equal("เลือกเซิร์ฟ", ShellLogic.CardLabel(e, false));
        Assert.Equal("เริ่มเกม", ShellLogic.StartLabel(e));
        Assert.True(ShellLogic.StartEnabled(e));
    }

    // The status pills: players plus OnlineAdd, maintenance and closed red, unknown grey; the total
    // adds the servers that are up.
    [Fact]
    public void PillsAndTheTotal()
    {
        string s, label; int dot;
        // 1200 + 30 = 1230, formatted with N0 in the current culture.
        var a = new Eng { Players = 1200, OnlineAdd = 30 };
        ShellLogic.CardPill(a, out s, out dot);
        // Dot 0 is green, 1 red (maintenance or closed) and 2 grey (unknown).
        Assert.Equal(0, dot);
        Assert.Contains((1230).ToString("N0"), s);
        var m = new Eng { Players = 50, MaintOn = true };
        ShellLogic.CardPill(m, out s, out dot);
        Assert.Equal(1, dot);
        var u = new Eng { ServerOnline = null };
        ShellLogic.CardPill(u, out s, out dot);
        Assert.Equal(2, dot);
        var closed = new ClosedEngine(Profiles.Yaksa(), null);
        ShellLogic.CardPill(closed, out s, out dot);
        Assert.Equal(1, dot);

        // The total adds only servers that are up: 1230 from a, nothing from the closed card, and
        // 7 from the third, giving 1237.
        ShellLogic.TotalPill(new IServerEngine[] { a, closed, new Eng { Players = 7 } }, out label, out s, out dot);
        Assert.Equal((1237).ToString("N0"), s);
        Assert.Equal(0, dot);
        ShellLogic.TotalPill(u, closed, out label, out s, out dot);
        Assert.Equal(2, dot);
        // With maintenance the total is red and its text does not start with a digit.
        ShellLogic.TotalPill(m, closed, out label, out s, out dot);
        Assert.Equal(1, dot);
        Assert.False(char.IsDigit(s[0]));
    }

    // The download strip for each DownloadCtl state: shown while there is a download, acting only
    // while running or paused, the first button resuming a paused one.
    [Fact]
    public void DownloadStripFollowsTheDownloadState()
    {
        var e = new Eng();
        // The last value is outside the named states, and it is neither shown nor enabled.
        int[] states = { DownloadCtl.DL_NONE, DownloadCtl.DL_RUNNING, DownloadCtl.DL_STOPPING, DownloadCtl.DL_PAUSED, 9 };
        bool[] shown = { false, true, true, true, false }, enabled = { false, true, false, true, false };
        for (int i = 0; i < states.Length; i++)
        {
            e.DownloadControl = states[i];
            Assert.Equal(shown[i], ShellLogic.DlShown(e));
            Assert.Equal(enabled[i], ShellLogic.DlEnabled(e));
            // Only DL_PAUSED turns the first button into resume.
            Assert.Equal(states[i] == DownloadCtl.DL_PAUSED ? DownloadCtl.T_BTN_RESUME : DownloadCtl.T_BTN_PAUSE, ShellLogic.DlPauseLabel(e));
        }
        Assert.Equal(0, ShellLogic.DlState(e));
        e.DownloadControl = DownloadCtl.DL_PAUSED; e.Progress = 0.5; e.SpeedText = "1.0 MB/s";
        // RightText with 2 gives only the percent; the default form starts with it.
        Assert.Equal("50%", ShellLogic.RightText(e, 2));
        Assert.StartsWith("50%", ShellLogic.RightText(e));
    }

    // After a game start the window closes, unless the setting says minimise or a server is still
    // busy (closing would stop its download).
    [Fact]
    public void AfterStartClosesUnlessToldOrBusy()
    {
        Assert.Equal("close", ShellLogic.AfterStart("close", false));
        Assert.Equal("minimize", ShellLogic.AfterStart("minimize", false));
        // A busy server forces minimise, even when the setting says close.
        Assert.Equal("minimize", ShellLogic.AfterStart("close", true));
    }

    [Fact]
    public void PathsCompareAndNestByWholeFolders()
    {
        // Paths compare case-insensitively and ignore a trailing separator; two empty paths never
        // count as the same.
        Assert.True(ShellLogic.SamePath("C:\\Games\\3K", "c:\\games\\3k\\"));
        Assert.False(ShellLogic.SamePath("", ""));
        Assert.True(ShellLogic.Nested("C:\\Games", "C:\\Games\\3K-Classic"));
        // Nesting compares whole folder names, so C:\Games2 is not inside C:\Games.
        Assert.False(ShellLogic.Nested("C:\\Games2", "C:\\Games"));
    }

    // Install folder resolution with the classic starter: an empty or missing folder is used as
    // is, a folder of other files gets the game's own subfolder, a folder of this game is
    // offered back, and another server's folder (or one inside it) sends the player to pick again.
    [Fact]
    public void ResolveFolderBranches()
    {
        ServerProfile p = Profiles.Classic();
        string root = Path.Combine(Path.GetTempPath(), "k3resolve-" + Guid.NewGuid().ToString("N"));
        string where, err;
        var none = new string[0];

        string fresh = Path.Combine(root, "fresh");
        // 0 means the folder is used as is; a missing folder is used directly.
        Assert.Equal(0, ShellLogic.ResolveFolder(p, fresh, "", none, out where, out err));
        Assert.Equal(fresh, where);

        string docs = Path.Combine(root, "docs");
        Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(docs, "notes.txt"), "x");
        Assert.Equal(0, ShellLogic.ResolveFolder(p, docs, "", none, out where, out err));
        Assert.Equal(Path.Combine(docs, "3K-Classic"), where);

        Directory.CreateDirectory(where);
        File.WriteAllText(Path.Combine(where, "3K-Classic.install"), "x");
        // 1 means this game's marker is already there, and the folder is offered back.
        Assert.Equal(1, ShellLogic.ResolveFolder(p, docs, "", none, out where, out err));
        Assert.Equal(Path.Combine(docs, "3K-Classic"), where);

        string yaksa = Path.Combine(root, "pvp");
        Directory.CreateDirectory(yaksa);
        File.WriteAllText(Path.Combine(yaksa, "3K-Yaksa.install"), "x");
        // -1 rejects another server's folder, names it in err by the display name passed in, and
        // leaves where empty.
        Assert.Equal(-1, ShellLogic.ResolveFolder(p, yaksa, "เซิฟ PVP", none, out where, out err));
        Assert.Contains("เซิฟ PVP", err);
        Assert.Equal("", where);

        string legacy = Path.Combine(root, "legacy");
        // A folder inside one of the foreign folders is rejected too.
        Assert.Equal(-1, ShellLogic.ResolveFolder(p, Path.Combine(legacy, "sub"), "", new[] { legacy }, out where, out err));
        Assert.NotEqual("", err);
        // Only the folders the test created remain to delete; "fresh" was never created.
        Directory.Delete(root, true);
    }
}
