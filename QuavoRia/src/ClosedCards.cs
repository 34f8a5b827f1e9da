/*
 * Stands in for a game server that no longer runs. IsClosed recognizes its profile by id.
 * ClosedEngine answers every IServerEngine query with fixed values: offline, not playable, never
 * busy and never updating. The player actions play, install, update, uninstall, report, unlock,
 * patch page, resume and forced check go through Say instead, which counts the call and shows one
 * fixed notice. The notice goes to NoticeSink when set, otherwise to a shell dialog, with a plain
 * message box as the last fallback.
 */
using System;
using System.Collections.Generic;

namespace QuavoRia
{
    /// แผงแทนเกม PVP ที่ปิดให้บริการแล้ว
    internal static class ClosedCards
    {
        public const string T_PLAY = "ปิดให้บริการ";
        public const string T_TITLE = "เซิฟ PVP";
        public const string T_STATUS = "เซิฟ PVP ปิดให้บริการแล้ว ขอบคุณผู้เล่นทุกท่าน";
        public const string T_NOTICE =
            "เซิฟ PVP ปิดให้บริการแล้ว\n\nขอบคุณผู้เล่นทุกท่านที่ร่วมสนุกกันมา\n" +
            "เลือกเล่น 3K-Classic หรือ 3K LEGACY ได้จากการ์ดด้านซ้าย";

        /// <summary>
        /// Matches the id "yaksa" ignoring case; a null profile gives false instead of throwing.
        /// </summary>
        public static bool IsClosed(ServerProfile p)
        {
            return p != null && string.Equals(p.Id, "yaksa", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// เกม PVP ที่ปิดแล้ว: ไม่เช็ค ไม่โหลด — ทุกคำสั่งของผู้เล่นแจ้งว่า "ปิดแล้ว"
    internal sealed class ClosedEngine : IServerEngine
    {
        private readonly ServerProfile prof;
        private readonly IEngineHost host;
        /// <summary>
        /// Single fixed news entry carrying the status line, with empty date and url.
        /// </summary>
        private readonly List<NewsItem> news = new List<NewsItem>()
        {
            new NewsItem { title = ClosedCards.T_STATUS, date = "", url = "", tag = "ประกาศ" }
        };

        /// ปลายทางแสดงข้อความแจ้ง — ว่าง = ใช้กล่องข้อความ
        public static Action<string> NoticeSink;
        /// <summary>
        /// Counts every Say call, including those delivered to NoticeSink.
        /// </summary>
        public int Notices;

        public ClosedEngine(ServerProfile p, IEngineHost h) { prof = p; host = h; }
        public void Dispose() { }

        /// <summary>
        /// Backs GameDir; assigning null stores an empty string, so GameDir never returns null.
        /// </summary>
        private string dir = "";
        /// <summary>
        /// Counts first, then prefers the static NoticeSink (shared by all instances) and returns
        /// without a dialog. Exceptions from the shell dialog fall back to a message box, and
        /// failures there are swallowed, so callers never see an exception from a notice.
        /// </summary>
        private void Say()
        {
            Notices++;
            string m = ClosedCards.T_NOTICE;
            if (NoticeSink != null) { NoticeSink(m); return; }
            try { ShellUi.Say(host != null ? host.Owner : null, "เซิฟ PVP", m); }
            catch { try { System.Windows.Forms.MessageBox.Show(m, "เซิฟ PVP"); } catch { } }
        }

        public ServerProfile Profile { get { return prof; } }
        public string GameDir { get { return dir; } set { dir = value ?? ""; } }
        /// <summary>
        /// Fixed idle state: reported as installed, Progress -1, no speed text.
        /// </summary>
        public bool Installed { get { return true; } }
        public string StatusText { get { return ClosedCards.T_STATUS; } }
        public bool StatusIsError { get { return false; } }
        public double Progress { get { return -1; } }
        public string SpeedText { get { return ""; } }

        public string PlayText { get { return ClosedCards.T_PLAY; } }
        public bool CanPlay { get { return false; } }
        public bool Busy { get { return false; } }

        /// <summary>
        /// Reports offline as false, not null, with Players -1.
        /// </summary>
        public bool? ServerOnline { get { return false; } }
        public bool ViaWeb { get { return false; } }
        public int Players { get { return -1; } }
        public bool MaintOn { get { return false; } }
        public string MaintMessage { get { return ""; } }
        public string MaintEta { get { return ""; } }
        public bool GmUnlocked { get { return false; } }
        public IList<NewsItem> News { get { return news; } }
        public string WebsiteUrl { get { return ""; } }
        public string RegisterUrl { get { return ""; } }

        /// <summary>
        /// The setter discards its value, so AutoUpdate always reads false.
        /// </summary>
        public bool AutoUpdate { get { return false; } set { } }
        public bool HasPendingUpdate { get { return false; } }
        public int PendingCount { get { return 0; } }
        public long PendingBytes { get { return 0; } }
        public long InstallBytes { get { return 0; } }

        /// <summary>
        /// Handlers are accepted and dropped, so subscribers are never called.
        /// </summary>
        public event Action Changed { add { } remove { } }

        public void Activate() { }
        public void Deactivate() { }
        public void Poll() { }
        /// <summary>
        /// Only a forced check shows the notice; a non-forced check does nothing.
        /// </summary>
        public void Check(bool force) { if (force) Say(); }
        public void Play() { Say(); }
        public void UpdateNow() { Say(); }
        public void SkipUpdate() { Say(); }
        public void Install(string d) { Say(); }
        public void Uninstall() { Say(); }
        public string UninstallPreview() { return ""; }
        public void Report() { Say(); }
        public void GmUnlock() { Say(); }
        public void OpenPatchPage() { Say(); }
        public void OpenUrl(string url) { }
        public string LinkUrl(string key) { return ""; }

        /// <summary>
        /// Reports no download; pause and cancel are silent, but resume shows the notice.
        /// </summary>
        public int DownloadControl { get { return DownloadCtl.DL_NONE; } }
        public void PauseDownload() { }
        public void ResumeDownload() { Say(); }
        public void CancelDownload() { }

        public int OnlineAdd { get { return 0; } }
    }
}
