/*
 * Holds one launcher layout's UI state plus its fixed geometry and hit testing, laid out on a
 * 1320×720 reference size. LegacyView carries the engine E and hover, press and animation values.
 * LegacyLayout builds rectangles, some of which depend on the engine: link buttons and the donate
 * row appear only when LegacyLogic.Link returns non-empty text. Download buttons are hit only
 * while LegacyLogic.DlState is nonzero. HitAt turns a point into a string id drawn from the same
 * id arrays callers use, with "drag" for anything else.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace QuavoRia
{
    /// สถานะและเรขาคณิต 3K-LEGACY — ความละเอียดอ้างอิง 1320×720
    internal class LegacyView
    {
        /// <summary>
        /// May be null; layout then shows no links, all four rows and no news hits.
        /// </summary>
        public IServerEngine E;
        public string Hot;                       // แถบเมนู/ปุ่มที่กำลังชี้ค้างอยู่
        public readonly Dictionary<string, float> HotAmt = new Dictionary<string, float>(); // ค่าลอยนุ่ม (จางเข้า/ออก)
        public string Down;
        public string Version = "";              // เวอร์ชันเกม — ว่าง = ซ่อน
        public string Toast;     // ข้อความฟองบนปุ่มเริ่มเล่น — ว่าง = ซ่อน
        public int ToastAlpha;
        public float Shimmer = -1f;              // ประกายแสงพาดปุ่มเริ่มเล่น (-1 = พัก)
        public int OnlineSeed;
        public float Pulse;
        public int[] TabDot;
        public LegacyView()
        {
        }
        /// ระดับไฮไลต์ 0..1 ของเป้า id ตาม HotAmt — ไม่มี = 1 ถ้าเป็น Hot ไม่งั้น 0
        public float HotOf(string id) { float v; return HotAmt.TryGetValue(id, out v) ? v : (Hot == id ? 1f : 0f); }
    }

    internal static class LegacyLayout
    {
        public const int W = 1320, H = 720, RADIUS = 20;

        public static readonly Rectangle Frame = new Rectangle(24, 32, 1040, 656);
        public static readonly Rectangle Min = new Rectangle(888, 48, 32, 32);
        public static readonly Rectangle Close = new Rectangle(928, 48, 32, 32);

        public static readonly Rectangle Pill = new Rectangle(48, 272, 320, 32);
        /// <summary>
        /// Parallel to LinkLabels by index; Links returns indices into both.
        /// </summary>
        public static readonly string[] LinkKeys = { "page", "group", "trade" };
        public static readonly string[] LinkLabels = { "แฟนเพจ", "กลุ่มผู้เล่น", "กลุ่มซื้อขาย" };

        public const int CX = 48, CW = 816;
        /// <summary>
        /// Parallel to TabLabels; HitAt tests only the first two entries.
        /// </summary>
        public static readonly string[] TabIds = { "tab_classic", "tab_yaksa", "tab_legacy" };
        public static readonly string[] TabLabels = { "เซิฟคลาสสิก", "เซิฟ PVP", "3K LEGACY" };

        public static readonly Rectangle News = new Rectangle(CX, 320, CW, 200);

        /// แถวข่าวที่ i — ถ้ามีไม่ถึง 5 แถว แต่ละแถวสูงขึ้น (ไม่เกิน 37)
        public static Rectangle NewsRow(int i) { return NewsRow(i, NEWS_ROWS); }
        /// <summary>
        /// Row height is NEWS_H (30) for 0 or 5+ rows, else min(37, 150/n), so any n from 1 to 4
        /// gives 37 (n=4: 150/4=37). Rows start at NEWS_TOP, not News.Y, are inset 8 px on each
        /// side and drawn h-2 tall, leaving a 2 px gap.
        /// </summary>
        public static Rectangle NewsRow(int i, int n)
        {
            int h = (n >= 5 || n <= 0) ? NEWS_H : Math.Min(37, 150 / n);
            var cr = News;
            return new Rectangle(cr.X + 8, NEWS_TOP + i * h, cr.Width - 16, h - 2);
        }

        public const int NEWS_ROWS = 5, NEWS_TOP = 368, NEWS_H = 30, TAG_W = 64;

        /// จำนวนแถวข่าวที่แสดง (แถวแจ้งซ่อม + ข่าว) ไม่เกิน 5
        public static int NewsShown(IServerEngine e)
        {
            // A throwing News getter counts as no items, but the maintenance row still counts;
            // MaintOn with 6 items gives min(5, 7) = 5.
            if (e == null) return 0;
            IList<NewsItem> ni = null;
            try { ni = e.News; } catch { }
            return Math.Min(NEWS_ROWS, (e.MaintOn ? 1 : 0) + (ni == null ? 0 : ni.Count));
        }

        public static List<KeyValuePair<int, Rectangle>> Links(IServerEngine e)
        {
            var show = new List<int>();
            for (int i = 0; i < LinkKeys.Length; i++)
                if (e != null && LegacyLogic.Link(e, LinkKeys[i]).Length > 0) show.Add(i);
            var r = new List<KeyValuePair<int, Rectangle>>();
            // Right-aligned to 864 (CX+CW). With 2 links, x = 864-240+8 = 632, giving buttons at
            // 632 and 752, each 112 wide, so the last ends at 864.
            int x = 864 - show.Count * 120 + 8;
            foreach (var i in show)
            {
                r.Add(new KeyValuePair<int, Rectangle>(i, new Rectangle(x, 272, 112, 32)));
                x += 120;
            }
            return r;
        }

        public static readonly Rectangle Start = new Rectangle(632, 536, 232, 128);
        public static readonly string[] RowIds = { "home", "reg", "manage", "donate" };
        public static readonly string[] RowLabels = { "หน้าแรก", "สมัครสมาชิก", "จัดการเกม", "เติมเงิน" };

        public static List<KeyValuePair<int, Rectangle>> Rows(IServerEngine e)
        {
            var rect = new List<KeyValuePair<int, Rectangle>>();
            int x = CX;
            for (int i = 0; i < RowIds.Length; i++)
            {
                // Donate is the last id, so skipping it leaves the other rows in place; with a
                // null engine it is kept.
                if (RowIds[i] == "donate" && e != null && LegacyLogic.Link(e, "donate").Length == 0) continue;
                rect.Add(new KeyValuePair<int, Rectangle>(i, new Rectangle(x, 624, 132, 40)));
                x += 140;
            }
            return rect;
        }

        /// <summary>
        /// Tabs stack 44 px apart from y 76: 76, 120, 164.
        /// </summary>
        public static Rectangle Tab(int i) { return new Rectangle(CX, 76 + i * 44, 168, 36); }

        public static readonly Rectangle Status = new Rectangle(48, 532, 552, 28);
        public static readonly Rectangle Bar = new Rectangle(48, 568, 552, 6);
        public static readonly Rectangle Footer = new Rectangle(48, 580, 552, 28);
        public static readonly Rectangle DlCancel = new Rectangle(520, 532, 80, 28);
        public static readonly Rectangle DlPause = new Rectangle(400, 532, 112, 28);

        /// หาเป้าที่จุด p — ไม่โดนอะไร = "drag"
        public static string HitAt(Point p, LegacyView v)
        {
            // Checks run in priority order, and the first match wins.
            if (!Frame.Contains(p)) return "drag";  // นอกกรอบหลัก
            if (!LegacyTab.Hidden) for (int i = 0; i < 2; i++) if (Tab(i).Contains(p)) return TabIds[i];
            if (Close.Contains(p)) return "close";
            if (Min.Contains(p)) return "min";
            if (Start.Contains(p)) return "start";
            var e = v == null ? null : v.E;
            foreach (var it in Rows(e)) if (it.Value.Contains(p)) return RowIds[it.Key];
            foreach (var it in Links(e)) if (it.Value.Contains(p)) return "link_" + LinkKeys[it.Key];
            // Pause and cancel overlap the right end of the status line, so they are tested only
            // during a download.
            if (e != null && LegacyLogic.DlState(e) != 0)
            {
                if (DlPause.Contains(p)) return "dl_pause";
                if (DlCancel.Contains(p)) return "dl_cancel";
            }
            if (e != null)
            {
                IList<NewsItem> ni = null;
                try { ni = e.News; } catch { }
                // off pushes news down one row when the maintenance row takes row 0, and n is the
                // shown total, so row heights match the drawing. The result is "news" plus the
                // News index, not the row. For example, with MaintOn and 6 items, rows 1 to 4 map
                // to items 0 to 3, and only items with a web url are hit.
                int off = e.MaintOn ? 1 : 0, n = NewsShown(e);
                if (ni != null) for (int i = 0; off + i < LegacyLayout.NEWS_ROWS && i < ni.Count; i++)
                        if (LegacyLayout.NewsRow(off + i, n).Contains(p) && ni[i] != null && LegacyLogic.IsWebUrl(ni[i].url)) return "news" + i;
            }
            return "drag";
        }
    }
}
