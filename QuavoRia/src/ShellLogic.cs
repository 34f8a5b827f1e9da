using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace QuavoRia
{
    /// <summary>
    /// The rules behind the server-selection window: what each control says, whether it acts, and
    /// what sits under a point. Painter and CardRow3 draw from these; ShellForm acts on them.
    /// </summary>
    internal static class ShellLogic
    {
        // -------- fixed controls, in the coordinates of the two-card page --------
        // CardRow3.EnableWide shifts the links by half of its DX and the download buttons by the
        // whole of it, in place, so these are fields and not readonly.
        public static readonly string[] LINK_KEYS = { "page", "group", "trade" };
        public static readonly string[] LINK_LABELS = { "แฟนเพจ", "กลุ่มผู้เล่น", "กลุ่มซื้อขาย" };
        /// <summary>
        /// Three 108x28 buttons 8 px apart, centred on the page (x 373..713), above the total pill
        /// and the cards.
        /// </summary>
        public static Rectangle[] LINK_RECTS = { new Rectangle(373, 84, 108, 28), new Rectangle(489, 84, 108, 28), new Rectangle(605, 84, 108, 28) };
        /// <summary>
        /// Right-aligned over the last news rows; NewsRightLimit cuts the rows they cover.
        /// </summary>
        public static Rectangle DL_PAUSE_RECT = new Rectangle(631, 432, 104, 22);
        public static Rectangle DL_CANCEL_RECT = new Rectangle(741, 432, 84, 22);

        public static readonly string[] ROW_IDS = { "home", "reg", "manage", "donate" };
        public static readonly string[] ROW_LABELS = { "หน้าแรก", "สมัครสมาชิก", "จัดการเกม", "เติมเงิน" };
        /// <summary>
        /// The first three stand where the plates stand in the background art (Painter's HOME_X..
        /// HOME_R and MANAGE_X..MANAGE_R); the community plate follows manage. 32 px high, so the
        /// plate's middle (Y + 15.5) meets the art icons.
        /// </summary>
        public static readonly Rectangle[] ROW_RECTS = { new Rectangle(259, 493, 116, 32), new Rectangle(383, 493, 119, 32), new Rectangle(510, 493, 118, 32), new Rectangle(636, 493, 118, 32) };

        // The card areas CardRow3 maps its clicks back into.
        private static readonly Rectangle CARD_L = new Rectangle(243, 158, 300, 221), CARD_R = new Rectangle(550, 158, 293, 221);

        /// <summary>
        /// Each server's remembered OnlineAdd, by profile id. ShellForm seeds it from the settings
        /// before the engines start and keeps it in step with what it stores.
        /// </summary>
        public static readonly Dictionary<string, int> OnlineAddSeed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // ======== hit testing ========

        /// <summary>
        /// The id of the control under p, or "drag" where nothing is. Hidden controls are never hit;
        /// the download buttons only while they are shown.
        /// </summary>
        public static string HitAt(Point p, ViewState v)
        {
            var e = v.Cur;
            if (SpriteRect("close_hover").Contains(p)) return "close";
            if (SpriteRect("min_hover").Contains(p)) return "min";
            if (DlShown(e))
            {
                if (DL_PAUSE_RECT.Contains(p)) return "dl_pause";
                if (DL_CANCEL_RECT.Contains(p)) return "dl_cancel";
            }
            for (int i = 0; i < LINK_RECTS.Length; i++)
                if (LINK_RECTS[i].Contains(p) && !Hidden(v, "link_" + LINK_KEYS[i])) return "link_" + LINK_KEYS[i];
            var rows = Rows(v);
            for (int i = 0; i < rows.Length; i++)
                if (rows[i].Contains(p) && !Hidden(v, ROW_IDS[i])) return ROW_IDS[i];
            if (SpriteRect("start_hover").Contains(p)) return "start";
            if (Lay.R("autoUpdateBox").Contains(p)) return "auto";
            if (Lay.R("manualPatch").Contains(p)) return "patch";
            IList<NewsItem> news = e == null ? null : e.News;
            // Only rows holding an item with a web address answer.
            if (news != null)
                for (int i = 0; i < news.Count && i < Lay.NewsRows.Length; i++)
                    if (Lay.NewsRows[i].Contains(p) && news[i] != null && LegacyLogic.IsWebUrl(news[i].url)) return "news" + i;
            if (Lay.R("cardL_button").Contains(p)) return "btnL";
            if (Lay.R("cardR_button").Contains(p)) return "btnR";
            if (CARD_L.Contains(p)) return "cardL";
            if (CARD_R.Contains(p)) return "cardR";
            return "drag";
        }

        private static Rectangle SpriteRect(string name)
        {
            var s = Lay.S(name);
            return new Rectangle(s.X, s.Y, s.W, s.H);
        }

        /// <summary>
        /// Every id but "drag" (and none) is something to click.
        /// </summary>
        public static bool IsButton(string id) { return !string.IsNullOrEmpty(id) && id != "drag"; }

        /// <summary>
        /// "link_group" gives 1; anything that is not a link id gives -1.
        /// </summary>
        public static int LinkIndex(string id)
        {
            if (id == null || !id.StartsWith("link_", StringComparison.Ordinal)) return -1;
            return Array.IndexOf(LINK_KEYS, id.Substring(5));
        }

        /// <summary>
        /// Only the legacy card drops what its server has no address for, as its own page does
        /// (LegacyLayout); the other cards grey such controls out instead.
        /// </summary>
        public static bool Hidden(ViewState v, string id)
        {
            if (v == null || v.Page != "legacy") return false;
            if (id == "donate") return DonateUrl(v.Cur).Length == 0;
            int li = LinkIndex(id);
            return li >= 0 && LinkUrl(v.Cur, li).Length == 0;
        }

        /// <summary>
        /// The row plates for this view. A hidden community plate comes back empty, and manage then
        /// takes the end cap.
        /// </summary>
        public static Rectangle[] Rows(ViewState v)
        {
            var r = (Rectangle[])ROW_RECTS.Clone();
            if (Hidden(v, "donate")) r[r.Length - 1] = Rectangle.Empty;
            return r;
        }

        // ======== links ========

        public static string LinkUrl(IServerEngine e, int li) { return LegacyLogic.Link(e, LINK_KEYS[li]); }
        public static bool LinkEnabled(IServerEngine e, int li) { return LinkUrl(e, li).Length > 0; }
        public static string DonateUrl(IServerEngine e) { return LegacyLogic.Link(e, "donate"); }
        public static bool DonateEnabled(IServerEngine e) { return DonateUrl(e).Length > 0; }

        // ======== cards ========

        /// <summary>
        /// A card needs an install when its game is missing and nothing is running for it.
        /// </summary>
        public static bool NeedsInstall(IServerEngine e) { return e != null && !e.Installed && !e.Busy; }

        /// <summary>
        /// The card's status pill: the text and its dot, 0 green (online), 1 red (closed, off or in
        /// maintenance), 2 grey (not known yet). The count shown adds the server's OnlineAdd.
        /// </summary>
        public static void CardPill(IServerEngine e, out string pill, out int dot)
        {
            if (e == null) { pill = ""; dot = 2; return; }
            if (ClosedCards.IsClosed(e.Profile)) { pill = ClosedCards.T_PLAY; dot = 1; return; }
            if (e.MaintOn) { pill = "ปิดปรับปรุง"; dot = 1; return; }
            bool? on = e.ServerOnline;
            if (on == null) { pill = "กำลังตรวจสอบ..."; dot = 2; return; }
            if (on == false) { pill = "เซิฟปิด"; dot = 1; return; }
            int n = Shown(e);
            pill = n >= 0 ? "ออนไลน์ " + n.ToString("N0") + " คน" : "ออนไลน์";
            dot = 0;
        }

        // Players plus OnlineAdd, or -1 when the count is not known.
        private static int Shown(IServerEngine e)
        {
            int n = e.Players;
            if (n < 0) return -1;
            return n + Math.Max(0, e.OnlineAdd);
        }

        /// <summary>
        /// The caption on a card's button. The selected card says so; another card shows what it
        /// is busy with, then maintenance, else offers itself.
        /// </summary>
        public static string CardLabel(IServerEngine e, bool sel)
        {
            if (e == null) return "";
            if (NeedsInstall(e)) return "ติดตั้งเกม";
            if (sel) return "เลือกอยู่";
            if (DlState(e) == DownloadCtl.DL_PAUSED) return "หยุดชั่วคราว";
            int b = BusyPercent(e);
            if (b >= 0)
            {
                if (DlState(e) != DownloadCtl.DL_NONE) return (e.Installed ? "อัปเดต " : "ดาวน์โหลด ") + b + "%";
                return b > 0 ? "ตรวจไฟล์ " + b + "%" : "ตรวจสอบ...";
            }
            if (e.MaintOn) return "ปิดปรับปรุง";
            return "เลือกเซิร์ฟ";
        }

        /// <summary>
        /// 0..100 while the engine is busy (Progress is a fraction; an unknown one reads 0), -1
        /// when it is idle.
        /// </summary>
        public static int BusyPercent(IServerEngine e)
        {
            if (e == null || !e.Busy) return -1;
            return (int)Math.Round(100 * BarFill(e));
        }

        /// <summary>
        /// The progress bar's fill, 0..1. A negative or NaN Progress gives an empty bar.
        /// </summary>
        public static double BarFill(IServerEngine e)
        {
            double p = e == null ? -1 : e.Progress;
            if (double.IsNaN(p) || p <= 0) return 0;
            return p >= 1 ? 1 : p;
        }

        /// <summary>
        /// The total pill over every card: the players of the servers that are up. With none up it
        /// reads "เซิฟปิด" (red) when every server is known to be off, else "..." (grey).
        /// </summary>
        public static void TotalPill(IServerEngine[] all, out string label, out string number, out int totalDot)
        {
            label = "ออนไลน์รวม";
            int sum = 0; bool any = false, unknown = false;
            foreach (var e in all)
            {
                if (e == null) continue;
                string pill; int dot;
                CardPill(e, out pill, out dot);
                if (dot == 2) unknown = true;
                if (dot != 0) continue;
                int n = Shown(e);
                if (n >= 0) { sum += n; any = true; }
                else unknown = true;
            }
            if (any) { number = sum.ToString("N0"); totalDot = 0; }
            else if (unknown) { number = "..."; totalDot = 2; }
            else { number = "เซิฟปิด"; totalDot = 1; }
        }
        public static void TotalPill(IServerEngine a, IServerEngine b, out string label, out string number, out int totalDot)
        {
            TotalPill(new[] { a, b }, out label, out number, out totalDot);
        }

        // ======== start button, status bar ========

        public static string StartLabel(IServerEngine e)
        {
            if (e == null) return "";
            if (NeedsInstall(e)) return "ติดตั้งเกม";
            return e.PlayText ?? "";
        }
        public static bool StartEnabled(IServerEngine e) { return e != null && (NeedsInstall(e) || e.CanPlay); }

        /// <summary>
        /// The right-hand text of the status bar: percent and speed while a job runs or a download
        /// is paused. Side 1 and side 2 are the shorter forms.
        /// </summary>
        public static string RightText(IServerEngine e) { return RightText(e, 0); }
        public static string RightText(IServerEngine e, int side)
        {
            if (e == null || (!e.Busy && DlState(e) == DownloadCtl.DL_NONE) || e.Progress < 0) return "";
            string pct = (int)Math.Round(100 * BarFill(e)) + "%";
            string sp = e.SpeedText ?? "";
            if (side >= 2 || sp.Length == 0) return pct;
            return pct + (side == 1 ? " " : "   ") + sp;
        }

        /// <summary>
        /// The last pixel a news row may use: the download buttons cover the right end of the rows
        /// they share, while shown. int.MaxValue means the whole row.
        /// </summary>
        public static int NewsRightLimit(IServerEngine e, int row)
        {
            if (!DlShown(e) || row < 0 || row >= Lay.NewsRows.Length) return int.MaxValue;
            Rectangle r = Lay.NewsRows[row];
            if (r.Bottom <= DL_PAUSE_RECT.Top || r.Top >= DL_PAUSE_RECT.Bottom) return int.MaxValue;
            return DL_PAUSE_RECT.X - 8;
        }

        // ======== download strip ========

        /// <summary>
        /// The engine's DownloadControl (DownloadCtl.DL_*); any other value reads as DL_NONE.
        /// </summary>
        public static int DlState(IServerEngine e)
        {
            int s = e == null ? DownloadCtl.DL_NONE : e.DownloadControl;
            return s >= DownloadCtl.DL_NONE && s <= DownloadCtl.DL_PAUSED ? s : DownloadCtl.DL_NONE;
        }
        /// <summary>
        /// Shown for any download state; greyed (not enabled) while one is stopping.
        /// </summary>
        public static bool DlShown(IServerEngine e) { return DlState(e) != DownloadCtl.DL_NONE; }
        public static bool DlEnabled(IServerEngine e) { int s = DlState(e); return s == DownloadCtl.DL_RUNNING || s == DownloadCtl.DL_PAUSED; }
        public static string DlPauseLabel(IServerEngine e) { return DlState(e) == DownloadCtl.DL_PAUSED ? DownloadCtl.T_BTN_RESUME : DownloadCtl.T_BTN_PAUSE; }

        // ======== after a game start ========

        /// <summary>
        /// "minimize" when the setting asks for it, or while any server is still busy (closing would
        /// stop its download); otherwise "close".
        /// </summary>
        public static string AfterStart(string setting, bool anyBusy)
        {
            return setting == "minimize" || anyBusy ? "minimize" : "close";
        }

        /// <summary>
        /// 51,650,000 bytes gives "49.3 MB"; from 1 GiB on the value is shown in GB, "1.00 GB".
        /// </summary>
        public static string Fmt(long b)
        {
            return b < 1073741824 ? (b / 1048576.0).ToString("0.0") + " MB" : (b / 1073741824.0).ToString("0.00") + " GB";
        }

        // ======== folders ========

        /// <summary>
        /// The profile starter's verdict on dir ("classic", "yaksa", "legacy", "empty", "not-game",
        /// "other-game"). A folder that cannot be read is "not-game".
        /// </summary>
        public static string KindOf(ServerProfile p, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "empty";
            try { return p.Starter.Kind(dir); }
            catch { return "not-game"; }
        }

        /// <summary>
        /// The folder a server starts with: the saved one, trimmed. Empty leaves the engine's own.
        /// </summary>
        public static string StartFolder(ServerProfile p, string saved)
        {
            return Norm(saved);
        }

        // Trimmed, with quotes and a trailing separator removed.
        private static string Norm(string d)
        {
            d = (d ?? "").Trim().Trim('"').Trim();
            if (d.Length == 0) return "";
            string t = d.TrimEnd('\\', '/');
            // A drive or file system root keeps its separator.
            return t.Length == 0 || t.EndsWith(":", StringComparison.Ordinal) ? d : t;
        }

        /// <summary>
        /// Same folder, ignoring case, separators and a trailing separator. An empty path is never
        /// the same as anything.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            a = Norm(a); b = Norm(b);
            if (a.Length == 0 || b.Length == 0) return false;
            return string.Equals(a.Replace('/', '\\').TrimEnd('\\'), b.Replace('/', '\\').TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the two folders are the same or one lies inside the other.
        /// </summary>
        public static bool Nested(string a, string b)
        {
            if (SamePath(a, b)) return true;
            a = Norm(a).Replace('/', '\\').TrimEnd('\\'); b = Norm(b).Replace('/', '\\').TrimEnd('\\');
            if (a.Length == 0 || b.Length == 0) return false;
            return a.StartsWith(b + "\\", StringComparison.OrdinalIgnoreCase) || b.StartsWith(a + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where an install for p picked at start goes. 1: the folder already holds this server's
        /// game (where is that folder). 0: a fresh install into where, which is start when it is
        /// empty or missing, else its subfolder p.FolderName. -1: start is, holds or lies in
        /// another server's folder (err says so, naming otherTitle when known); no subfolder of it
        /// is used, so the caller asks for another folder.
        /// </summary>
        public static int ResolveFolder(ServerProfile p, string start, string otherTitle, IList<string> foreign, out string where, out string err)
        {
            where = ""; err = "";
            string dir = Norm(start);
            if (dir.Length == 0) { err = "กรุณาเลือกโฟลเดอร์ที่จะติดตั้ง " + p.Title; return -1; }
            string other = "โฟลเดอร์นี้มีเกมของ" + (string.IsNullOrEmpty(otherTitle) ? "เซิร์ฟอื่น" : " " + otherTitle + " ") + "อยู่แล้ว\n  " + dir + "\nกรุณาเลือกโฟลเดอร์อื่น";
            if (Foreign(dir, foreign)) { err = other; return -1; }
            string kind = KindOf(p, dir);
            if (kind == p.Id) { where = dir; return 1; }
            if (kind == "empty") { where = dir; return 0; }
            if (kind != "not-game") { err = other; return -1; }
            // Other files: the game goes into its own subfolder.
            string sub = Norm(Path.Combine(dir, p.FolderName));
            kind = KindOf(p, sub);
            if (kind == p.Id) { where = sub; return 1; }
            if (kind == "empty" && !Foreign(sub, foreign)) { where = sub; return 0; }
            err = kind == "not-game" ? "โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว\n  " + sub + "\nกรุณาเลือกโฟลเดอร์ว่าง" : other;
            return -1;
        }

        private static bool Foreign(string dir, IList<string> foreign)
        {
            if (foreign != null) foreach (string f in foreign) if (Nested(dir, f)) return true;
            return false;
        }
    }
}
