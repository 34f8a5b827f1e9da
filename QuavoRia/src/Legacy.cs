/*
 * Draws and supports a full-page view for one server engine, plus the tab that leads to it and the
 * lookups it needs. Rectangles come from LegacyLayout and drawing primitives from ThreeCardPage,
 * so Compose and HitAt agree because they read the same geometry. The shared ViewState drives
 * every frame: its Hot and Down ids pick the lit and pressed looks, and its Cur engine supplies
 * status, news, download state and links. Folder discovery tries candidate paths in a fixed order
 * and keeps the first that ShellLogic recognises as this server's game.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace QuavoRia
{
    /// ลิงก์และสถานะดาวน์โหลดของหน้า 3K-LEGACY (ใช้ร่วมกับ ShellLogic)
    internal static class LegacyLogic
    {
        /// <summary>
        /// The engine's address for key, or "". For "donate" the profile's DonateUrl stands in when
        /// the engine has none.
        /// </summary>
        public static string Link(IServerEngine e, string key)
        {
            // A null engine yields the empty string, so callers can test Length instead of null.
            if (e == null) return "";
            string u = e.LinkUrl(key) ?? "";
            // For example, if the engine has no "donate" link (null becomes ""), the profile's
            // DonateUrl is used. For any other key an empty engine link stays empty.
            if (u.Length == 0 && key == "donate" && e.Profile != null) u = e.Profile.DonateUrl ?? "";
            return u;
        }

        /// <summary>
        /// Only http:// and https:// addresses, in any letter case, are opened.
        /// </summary>
        public static bool IsWebUrl(string url)
        {
            return url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only forwards to ShellLogic so that the page code reads its download state through this
        /// class; Compose treats 0 as "no download controls".
        /// </summary>
        public static int DlState(IServerEngine e) { return ShellLogic.DlState(e); }
    }

    /// หาโฟลเดอร์ 3K-LEGACY ที่ติดตั้งไว้แล้ว เมื่อยังไม่มีในไฟล์ตั้งค่า
    internal static class LegacyFind
    {
        /// <summary>
        /// The starter's default folder, then the profile's folder name at the root of each ready
        /// fixed drive; the first holding this server's game, else "".
        /// </summary>
        public static string Known(ServerProfile p)
        {
            // Candidates are gathered first and tested afterwards, so the starter's default folder
            // always wins over any drive root.
            var tried = new List<string>();
            // A starter that throws simply adds no candidate instead of aborting the search.
            try { tried.Add(p.Starter.DefaultTarget()); } catch { }
            try
            {
                // Only fixed drives that report ready are probed. A failure while enumerating
                // drives keeps whatever candidates were already added. Example: drive D: gives D:\
                // combined with FolderName.
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed && d.IsReady) tried.Add(Path.Combine(d.RootDirectory.FullName, p.FolderName));
            }
            catch { }
            foreach (string t in tried)
                if (!string.IsNullOrEmpty(t) && ShellLogic.KindOf(p, t) == p.Id) return t;
            // Reached when no candidate matched, including when every probe failed and the list
            // stayed empty.
            return "";
        }
    }

    /// แท็บ 3K LEGACY บนหน้าสองการ์ด (เมื่อไม่ได้ใช้แถวสามการ์ด)
    internal static class LegacyTab
    {
        /// <summary>
        /// Set while another control (the tab bar) does the tab's job: it is then neither drawn nor
        /// hit, here or on the legacy page.
        /// </summary>
        public static bool Hidden;
        /// <summary>
        /// Left of the cards on the two-card page.
        /// </summary>
        public static readonly Rectangle RECT = new Rectangle(52, 240, 170, 48);

        public static void Draw(Graphics g, ViewState v)
        {
            // The tab is pressed only while it is also hot, so dragging off it shows it released.
            bool hot = v.Hot == "tab_legacy", down = hot && v.Down == "tab_legacy";
            Rectangle r = RECT;
            // Pressing moves the copy of RECT one pixel down; the static RECT itself is unchanged.
            if (down) r.Offset(0, 1);
            // The caller's smoothing mode is saved and restored at the end, so the tab's
            // anti-aliasing does not leak into later drawing.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Radius 12 on the 170x48 tab gives a corner diameter of min(24, 48) = 24.
            using (GraphicsPath p = ThreeCardPage.Round(r, 12))
            {
                using (var b = new LinearGradientBrush(r, hot ? Color.FromArgb(245, 150, 90, 230) : Color.FromArgb(235, 104, 52, 170),
                    Color.FromArgb(235, 34, 12, 60), LinearGradientMode.Vertical))
                    g.FillPath(b, p);
                using (var pen = new Pen(hot ? Color.FromArgb(255, 236, 170) : Color.FromArgb(220, 186, 104), hot ? 1.8f : 1.3f))
                    g.DrawPath(pen, p);
            }
            g.SmoothingMode = old;
            // The label is drawn on the possibly offset r, so it moves down with the pressed
            // button.
            ThreeCardPage.Text(g, "3K LEGACY", ThreeCardPage.F(16f, 800), Color.FromArgb(255, 248, 236), r, StringAlignment.Center, StringAlignment.Center);
        }
    }

    /// หน้า 3K-LEGACY แบบเต็มหน้า (เรขาคณิตอยู่ใน LegacyLayout)
    internal sealed class LegacyPage : IDisposable
    {
        /// <summary>
        /// Size is taken from LegacyLayout so the bitmap matches the page geometry.
        /// </summary>
        public const int W = LegacyLayout.W, H = LegacyLayout.H;
        public readonly Bitmap Frame;

        public LegacyPage()
        {
            // The page owns this bitmap; Dispose releases it, and Compose redraws it fully each
            // time.
            Frame = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            Frame.SetResolution(96, 96);
        }

        public void Dispose() { Frame.Dispose(); }

        /// <summary>
        /// Hit testing works on a LegacyView built from the current engine only, so the result
        /// depends on v.Cur and not on hover state.
        /// </summary>
        public static string HitAt(Point p, ViewState v) { return LegacyLayout.HitAt(p, new LegacyView { E = v.Cur }); }

        /// <summary>
        /// The manage row on this page for the engine.
        /// </summary>
        public static Rectangle ManageRect(IServerEngine e)
        {
            // Rows yields pairs whose Key indexes RowIds; the first row whose id is "manage" gives
            // its rectangle.
            foreach (var it in LegacyLayout.Rows(e)) if (LegacyLayout.RowIds[it.Key] == "manage") return it.Value;
            // An engine whose rows have no manage entry gets Rectangle.Empty, which contains no
            // point.
            return Rectangle.Empty;
        }

        public void Compose(ViewState v, string version)
        {
            var e = v.Cur;
            // Blank clears the frame first, so nothing from the previous compose remains.
            using (Graphics g = ThreeCardPage.Blank(Frame))
            {
                Rectangle fr = LegacyLayout.Frame;
                using (GraphicsPath p = ThreeCardPage.Round(fr, LegacyLayout.RADIUS))
                {
                    using (var b = new LinearGradientBrush(fr, Color.FromArgb(250, 44, 20, 70), Color.FromArgb(250, 12, 6, 22), LinearGradientMode.Vertical))
                        g.FillPath(b, p);
                    using (var pen = new Pen(Color.FromArgb(226, 186, 104), 1.5f)) g.DrawPath(pen, p);
                }
                Font big = ThreeCardPage.F(15f, 600), small = ThreeCardPage.F(12.5f, 400);
                Color cream = Color.FromArgb(250, 240, 220), grey = Color.FromArgb(150, 142, 134);
                ThreeCardPage.Text(g, "3K LEGACY", ThreeCardPage.F(24f, 800), Color.FromArgb(220, 176, 255),
                    new RectangleF(LegacyLayout.CX + 184, 48, 400, 36), StringAlignment.Near, StringAlignment.Center);
                Button(g, v, "min", LegacyLayout.Min, "–", true, big);
                Button(g, v, "close", LegacyLayout.Close, "×", true, big);
                // The two tab buttons are painted only while the tab bar is not doing their job.
                if (!LegacyTab.Hidden)
                    for (int i = 0; i < 2; i++) Button(g, v, LegacyLayout.TabIds[i], LegacyLayout.Tab(i), LegacyLayout.TabLabels[i], true, big);

                string pill; int dot;
                // CardPill returns both the status text and the dot level used just below.
                ShellLogic.CardPill(e, out pill, out dot);
                Rectangle pr = LegacyLayout.Pill;
                // The 10 px dot is centred vertically: for a 40 px pill its top is at Y + 20 - 5.
                ThreeCardPage.Dot(g, new RectangleF(pr.X + 8, pr.Y + pr.Height / 2f - 5, 10, 10), dot);
                ThreeCardPage.Text(g, pill, big, cream, new RectangleF(pr.X + 24, pr.Y, pr.Width - 24, pr.Height), StringAlignment.Near, StringAlignment.Center);
                foreach (var it in LegacyLayout.Links(e))
                    Button(g, v, "link_" + LegacyLayout.LinkKeys[it.Key], it.Value, LegacyLayout.LinkLabels[it.Key], true, small);

                // news: the maintenance notice takes the first row
                if (e != null)
                {
                    // n is how many news rows fit; row counts rows used so far.
                    int n = LegacyLayout.NewsShown(e), row = 0;
                    // The maintenance line takes row 0 only when maintenance is on, pushing news
                    // down one row.
                    if (e.MaintOn && row < n)
                        ThreeCardPage.Text(g, "ปิดปรับปรุง  " + (e.MaintMessage ?? "") + " " + (e.MaintEta ?? ""), small, Color.FromArgb(255, 110, 90),
                            LegacyLayout.NewsRow(row++, n), StringAlignment.Near, StringAlignment.Center);
                    IList<NewsItem> ni = e.News;
                    // Rows run out before items can: with n = 3 and maintenance on, items 0 and 1
                    // fill rows 1 and 2 and item 2 is not drawn.
                    for (int i = 0; ni != null && i < ni.Count && row < n; i++, row++)
                    {
                        // A null item still advances row through the for step, leaving its row
                        // blank.
                        if (ni[i] == null) continue;
                        Rectangle nr = LegacyLayout.NewsRow(row, n);
                        // Hover is matched on the item index i, not the row, and the title stops
                        // 110 px short so the right-aligned date in the same row stays readable.
                        ThreeCardPage.Text(g, ni[i].title ?? "", small, v.Hot == "news" + i ? Color.FromArgb(255, 206, 96) : cream,
                            new RectangleF(nr.X, nr.Y, nr.Width - 110, nr.Height), StringAlignment.Near, StringAlignment.Center);
                        ThreeCardPage.Text(g, ni[i].date ?? "", small, grey, nr, StringAlignment.Far, StringAlignment.Center);
                    }

                    ThreeCardPage.Text(g, e.StatusText ?? "", small, e.StatusIsError ? Color.FromArgb(255, 150, 125) : cream, LegacyLayout.Status, StringAlignment.Near, StringAlignment.Center);
                    Rectangle bar = LegacyLayout.Bar;
                    using (var b = new SolidBrush(Color.FromArgb(170, 20, 8, 4))) g.FillRectangle(b, bar);
                    double fill = ShellLogic.BarFill(e);
                    // The fill width is the bar width times BarFill; 0.5 on a 400 px bar paints
                    // 200 px. A non-positive fill paints nothing over the dark track.
                    if (fill > 0) using (var b = new SolidBrush(Color.FromArgb(255, 240, 170))) g.FillRectangle(b, bar.X, bar.Y, (float)(bar.Width * fill), bar.Height);
                    ThreeCardPage.Text(g, ShellLogic.RightText(e), small, cream, LegacyLayout.Footer, StringAlignment.Far, StringAlignment.Center);
                    // Pause and cancel appear only while the download state is non-zero, and both
                    // follow DlEnabled together.
                    if (LegacyLogic.DlState(e) != 0)
                    {
                        bool en = ShellLogic.DlEnabled(e);
                        Button(g, v, "dl_pause", LegacyLayout.DlPause, ShellLogic.DlPauseLabel(e), en, small);
                        Button(g, v, "dl_cancel", LegacyLayout.DlCancel, DownloadCtl.T_BTN_CANCEL, en, small);
                    }
                }
                // The version is left-aligned in the same Footer rectangle where RightText is
                // right-aligned.
                if (!string.IsNullOrEmpty(version))
                    ThreeCardPage.Text(g, "v" + version, small, grey, LegacyLayout.Footer, StringAlignment.Near, StringAlignment.Center);

                foreach (var it in LegacyLayout.Rows(e))
                {
                    string id = LegacyLayout.RowIds[it.Key];
                    // Every row is enabled except donate, which follows ShellLogic.DonateEnabled.
                    Button(g, v, id, it.Value, LegacyLayout.RowLabels[it.Key], id != "donate" || ShellLogic.DonateEnabled(e), big);
                }
                Button(g, v, "start", LegacyLayout.Start, ShellLogic.StartLabel(e), ShellLogic.StartEnabled(e), ThreeCardPage.F(26f, 800));
                // The toast fades by its alpha, which is capped at 255 because Color.FromArgb
                // rejects larger values.
                if (!string.IsNullOrEmpty(v.Toast) && v.ToastAlpha > 0)
                    ThreeCardPage.Text(g, v.Toast, big, Color.FromArgb(Math.Min(255, v.ToastAlpha), 255, 230, 170),
                        new RectangleF(LegacyLayout.Start.X - 420, LegacyLayout.Start.Y - 40, 652, 32), StringAlignment.Far, StringAlignment.Center);
            }
        }

        // A rounded button: lit while hot, pressed one pixel down, grey while disabled.
        private static void Button(Graphics g, ViewState v, string id, Rectangle r, string label, bool en, Font f)
        {
            // A disabled button is never hot, so it is never lit or pressed whatever the hover ids
            // say.
            bool hot = en && v.Hot == id, down = hot && v.Down == id;
            if (down) r.Offset(0, 1);
            using (GraphicsPath p = ThreeCardPage.Round(r, 8))
            {
                // Fill colour priority: disabled grey first, then the hot colour, then the normal
                // one; the border below follows the same order.
                using (var b = new SolidBrush(!en ? Color.FromArgb(200, 52, 48, 46) : hot ? Color.FromArgb(240, 110, 60, 170) : Color.FromArgb(230, 60, 28, 96)))
                    g.FillPath(b, p);
                using (var pen = new Pen(!en ? Color.FromArgb(110, 104, 98) : hot ? Color.FromArgb(255, 232, 150) : Color.FromArgb(200, 160, 90), 1.2f))
                    g.DrawPath(pen, p);
            }
            ThreeCardPage.Text(g, label, f, en ? Color.FromArgb(255, 246, 230) : Color.FromArgb(150, 142, 134), r, StringAlignment.Center, StringAlignment.Center);
        }
    }
}
