/*
 * Loads resources embedded under the "art/" prefix and resolves the font families used for
 * drawing. Images are decoded once into cached 32bpp premultiplied bitmaps. LoadFonts chooses
 * Kanit 600, Kanit 800 and Tahoma. It checks each with ShellFonts.Usable, substitutes a fallback
 * when one fails, and records every substitution in Problems. LoadKanit reads the Kanit bytes once
 * under fontLock into unmanaged blocks kept in kanitMem, which ForGdi later registers with GDI.
 * Family and Style map layout font names to the resolved families.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace QuavoRia {
  // Embedded resources: sprite sheets, the Kanit files, GDI access.
  static class Art {
    /// <summary>
    /// Decoded bitmaps keyed by relative path; every later call returns the same instance, so
    /// callers share it and must not dispose it.
    /// </summary>
    static Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
    // Resource and font problems, collected for the log.
    public static readonly List<string> Problems = new List<string>();

    /// <summary>
    /// A missing resource throws FileNotFoundException instead of returning null, which lets Sprite
    /// catch the failure and fall back.
    /// </summary>
    public static Stream Open(string rel) {
      var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("art/" + rel);
      if (s == null) throw new FileNotFoundException("resource art/" + rel);
      return s;
    }
    public static string ReadText(string rel) {
      using (Stream s = Open(rel))
      using (var sr = new StreamReader(s, System.Text.Encoding.UTF8)) return sr.ReadToEnd();
    }

    /// <summary>
    /// Copies the decoded image into a new 32bpp premultiplied bitmap at 96 DPI so the
    /// stream-backed raw bitmap can be disposed. SourceCopy keeps alpha unchanged, and nearest
    /// neighbour with a half-pixel offset gives a 1:1 copy without blurred edges.
    /// </summary>
    public static Bitmap Img(string rel) {
      Bitmap bmp;
      if (cache.TryGetValue(rel, out bmp)) return bmp;
      using (Stream s = Open(rel))
      using (Bitmap raw = new Bitmap(s)) {
        bmp = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppPArgb);
        bmp.SetResolution(96, 96);
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
          g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
          g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
          g.DrawImage(raw, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, raw.Width, raw.Height, GraphicsUnit.Pixel);
        }
      }
      cache[rel] = bmp; return bmp;
    }
    // On the legacy page a start sprite without a "{page}" slot may have its own
    // "_legacy" variant; when that is missing the shared file is used.
    public static Bitmap Sprite(SpriteInfo s, string page) {
      // Example: page "legacy" and File "sprites/start_x.png" first try
      // "sprites/start_x_legacy.png". If Img throws, the shared file is loaded below unchanged.
      if (page == "legacy" && s.File.IndexOf("{page}", StringComparison.Ordinal) < 0
          && s.File.StartsWith("sprites/start_", StringComparison.Ordinal)) {
        try { return Img(s.File.Replace(".png", "_legacy.png")); } catch { }
      }
      // Example: File "sprites/{page}_x.png" with page "pvp" loads "sprites/pvp_x.png".
      return Img(s.File.Replace("{page}", page));
    }

    // ---- fonts ----
    public static FontFamily Kanit600, Kanit800, Tahoma;
    static PrivateFontCollection pfc;
    /// <summary>
    /// Unmanaged copies of each Kanit file with their byte counts, kept so ForGdi can hand the same
    /// blocks to AddFontMemResourceEx.
    /// </summary>
    static List<KeyValuePair<IntPtr, int>> kanitMem = new List<KeyValuePair<IntPtr, int>>();
    static FontFamily rawKanit600, rawKanit800;

    static readonly object fontLock = new object();
    static bool kanitTried;

    // GDI gets its own registration of the embedded font bytes, done once.
    [DllImport("gdi32.dll", CharSet = CharSet.Ansi)]
    static extern IntPtr AddFontMemResourceEx(IntPtr b, uint count, IntPtr dv, ref uint n);

    /// <summary>
    /// Only the resolved families and the tried flag are cleared. The raw Kanit families and
    /// kanitTried stay, so the next LoadFonts re-checks them without reloading the files.
    /// </summary>
    public static void ResetFonts() { Tahoma = Kanit600 = Kanit800 = null; tried = false; }

    static bool gdiDone, tried;
    /// <summary>
    /// Kanit is checked first, then Tahoma, which is skipped in safe mode. A missing Tahoma becomes
    /// ShellFonts.Fallback, else a usable Kanit. Each missing Kanit weight then takes the Tahoma
    /// choice, so all three can end up as one family, or null when nothing works.
    /// </summary>
    public static void LoadFonts() {
      if (tried) return;
      LoadKanit();
      FontFamily fk6 = rawKanit600, fk8 = rawKanit800;      // 'tried' is not latched until this call completes
      if (fk6 != null && !ShellFonts.Usable(fk6)) { Problems.Add("Kanit-600 not usable"); fk6 = null; }
      if (fk8 != null && !ShellFonts.Usable(fk8)) { Problems.Add("Kanit-800 not usable"); fk8 = null; }
      FontFamily fTahoma = null;
      if (!ShellFonts.SafeMode) try { fTahoma = new FontFamily("Tahoma"); } catch (Exception e) { Problems.Add("Tahoma: " + e.Message); fTahoma = null; }
      if (fTahoma != null && !ShellFonts.Usable(fTahoma)) { Problems.Add("Tahoma not usable"); fTahoma = null; }
      if (fTahoma == null) {
        // Example: in safe mode, with Fallback null and only Kanit-800 usable, Tahoma becomes
        // Kanit-800, and Kanit600 then becomes Kanit-800 too.
        fTahoma = ShellFonts.Fallback() ?? fk6 ?? fk8;
        Problems.Add("Tahoma replaced by " + ShellFonts.Name(fTahoma));
      }
      Kanit600 = fk6; Kanit800 = fk8;
      if (Kanit600 == null) { Problems.Add("Kanit-600 not loaded: " + ShellFonts.Name(fTahoma) + " used"); Kanit600 = fTahoma; }
      if (Kanit800 == null) { Problems.Add("Kanit-800 not loaded: " + ShellFonts.Name(fTahoma) + " used"); Kanit800 = fTahoma; }
      Tahoma = fTahoma;
      if (Tahoma == null) Problems.Add("no font works on this PC: no text is drawn");
      tried = true;
    }

    /// <summary>
    /// kanitTried is set before any work, so a failed load is not retried, even after ResetFonts.
    /// </summary>
    static void LoadKanit() {
      lock (fontLock) {
      if (kanitTried) return;
      kanitTried = true;
      try {
        pfc = new PrivateFontCollection();
        foreach (string f in new[] { "fonts/Kanit-600.ttf", "fonts/Kanit-800.ttf" }) {
          try {
            // Read may return fewer bytes than requested, so the loop continues until the buffer
            // is full or the stream ends.
            byte[] fb; using (Stream s = Open(f)) { fb = new byte[s.Length]; int o = 0; while (o < fb.Length) { int ck = s.Read(fb, o, fb.Length - o); if (ck <= 0) break; o += ck; } }
            IntPtr mem = Marshal.AllocCoTaskMem(fb.Length); Marshal.Copy(fb, 0, mem, fb.Length);
            // A file that fails is recorded in Problems and skipped, and the other file is still
            // tried.
            pfc.AddMemoryFont(mem, fb.Length);
            kanitMem.Add(new KeyValuePair<IntPtr, int>(mem, fb.Length));
          } catch (Exception e) { Problems.Add(f + ": " + e.Message); }
        }
        // Tell the families apart by name rather than by index: "Kanit-600" carries
        // "Semi" (Semi Bold), "Kanit-800" carries "Extra" (Extra Bold). The index is only
        // a fallback when neither name shows.
        FontFamily[] fams = pfc.Families;
        foreach (FontFamily fam in fams) {
          string n = ShellFonts.Name(fam);
          if (n.IndexOf("Semi", StringComparison.OrdinalIgnoreCase) >= 0) rawKanit600 = fam;
          else if (n.IndexOf("Extra", StringComparison.OrdinalIgnoreCase) >= 0) rawKanit800 = fam;
        }
        // With one family and no name match, both weights get that same family.
        if (rawKanit600 == null && fams.Length > 0) rawKanit600 = fams[0];
        if (rawKanit800 == null && fams.Length > 0) rawKanit800 = fams[fams.Length - 1];
      } catch (Exception e) { Problems.Add("Kanit: " + e.Message); }
      }
    }

    // The usable embedded families; the first one found is also registered for GDI.
    public static FontFamily[] EmbeddedFamilies() {
      // Families that are null, repeated or not usable are left out. Any exception returns the
      // list built so far.
      var list = new List<FontFamily>();
      try {
        LoadKanit();
        foreach (FontFamily f in new[] { rawKanit600, rawKanit800 })
          if (f != null && !list.Contains(f) && ShellFonts.Usable(f)) list.Add(f);
        if (list.Count > 0) ForGdi(list[0]);
      } catch { }
      return list.ToArray();
    }

    /// <summary>
    /// Only the raw Kanit families trigger registration. gdiDone is tested again inside the lock,
    /// so all kanitMem blocks are registered at most once. Errors are swallowed.
    /// </summary>
    public static void ForGdi(FontFamily fam) {
      try {
        if (fam == null || gdiDone) return;
        if (!object.ReferenceEquals(fam, rawKanit600) && !object.ReferenceEquals(fam, rawKanit800)) return;
        lock (fontLock) {
          if (gdiDone) return;
          gdiDone = true;
          foreach (KeyValuePair<IntPtr, int> m in kanitMem)
            { uint n = 0; AddFontMemResourceEx(m.Key, (uint)m.Value, IntPtr.Zero, ref n); }
        }
      } catch { }
    }

    /// <summary>
    /// Any other name, including null, maps to the resolved Tahoma family.
    /// </summary>
    public static FontFamily Family(string layoutName) {
      return layoutName == "Kanit-600" ? Kanit600 : (layoutName == "Kanit-800" ? Kanit800 : Tahoma);
    }
    /// <summary>
    /// Only the exact name "Tahoma Bold" yields bold.
    /// </summary>
    public static FontStyle Style(string layoutName) {
      return layoutName == "Tahoma Bold" ? FontStyle.Bold : FontStyle.Regular;
    }
  }
}
