using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;

namespace QuavoRia {
  static class ShellFonts {
    // Set after a font error: Tahoma and the named system fallbacks are no longer tried.
    public static volatile bool SafeMode;
    // Whether Startup replaced the WinForms default font.
    public static bool DefaultPatched;
    public static string DefaultPatchInfo = "";

    static readonly FontStyle[] StyleOrder = new[] {
      FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic
    };
    /// <summary>
    /// Note logs only the first font problem per process. retryNoted does the same for
    /// EnterSafeMode.
    /// </summary>
    static bool noted, retryNoted;
    // Cached result of Fallback().
    static FontFamily fallback;
    public static readonly string[] FallbackNames = new[] {
      "Tahoma", "Microsoft Sans Serif", "Arial", "Segoe UI", "Leelawadee", "Leelawadee UI",
      "Cordia New", "Angsana New", "Browallia New", "Courier New"
    };

    // Test hook; compiled away unless one of these symbols is defined.
    [System.Diagnostics.Conditional("K3_HARNESS")]
    [System.Diagnostics.Conditional("K3_FONTSIM")]
    [System.Diagnostics.Conditional("K3_FAKE")]
    public static void Hit(FontFamily fam) {
    }
    public static void Note(string what, Exception e) {
      if (noted) return;
      noted = true;
      Write(new Exception(what + " -> fallback font used (no crash)", e));
    }
    static void Write(Exception x) {
      // Each log call is guarded on its own, so a failing logger neither skips the other nor
      // throws out of font handling.
      try { Program.Log("font", x); } catch { }
      try { K3.CrashLog("font", x); } catch { }
    }

    // Whether this exception, or one of its inner exceptions, comes from font handling.
    public static bool IsFontError(Exception e) {
      // Inner exceptions are walked too. The message checks match "font" or "style" anywhere, in
      // any case.
      for (Exception x = e; x != null; x = x.InnerException) {
        string m = x.Message ?? "";
        if (m.IndexOf("Font", StringComparison.OrdinalIgnoreCase) >= 0) return true;   // bad glyph/missing family message
        if (m.IndexOf("style", StringComparison.OrdinalIgnoreCase) >= 0) return true;  // bad style message
        string t = x.StackTrace ?? "";
        if (t.IndexOf("System.Drawing.Font", StringComparison.Ordinal) >= 0
            || t.IndexOf("SystemFonts", StringComparison.Ordinal) >= 0
            || t.IndexOf("DefaultFont", StringComparison.Ordinal) >= 0
            || t.IndexOf("AddString", StringComparison.Ordinal) >= 0) return true;     // the GDI+ font resolution frames
        // Errors thrown while TStyle draws count as font errors too.
        if (t.IndexOf("QuavoRia.TStyle", StringComparison.Ordinal) >= 0) return true;
      }
      return false;
    }
    // Switches to font safe mode and drops the resolved fonts so they are picked again.
    public static void EnterSafeMode(Exception e) {
      // Only the first call logs, but every call resets the state below.
      if (!retryNoted) { retryNoted = true; Write(new Exception("font error while building the window -> built once more in font safe mode (no crash)", e)); }
      SafeMode = true;
      K3.FontSafeMode = true;
      // Clearing the cache makes the next Fallback skip the named system families. ResetFonts
      // makes the next LoadFonts resolve again.
      fallback = null;
      Art.ResetFonts();
    }

    public static string Name(FontFamily fam) { try { return fam == null ? "(none)" : fam.Name; } catch { return "?"; } }

    // A family is usable when it has a style, sane metrics and can build a text path.
    public static bool Usable(FontFamily fam) {
      if (fam == null) return false;
      try {
        FontStyle st = FontStyle.Regular;
        bool styleOk = false;
        // The first available style in StyleOrder is tested, so a family with only a bold face
        // still qualifies.
        foreach (FontStyle s in StyleOrder) if (fam.IsStyleAvailable(s)) { st = s; styleOk = true; break; }
        if (!styleOk) return false;
        if (fam.GetEmHeight(st) <= 0) return false;
        // The results are discarded. These calls only have to not throw.
        fam.GetCellAscent(st); fam.GetCellDescent(st);
        // The path has to build for both a Latin letter and a Thai letter.
        using (var p = new GraphicsPath()) p.AddString("Aก", fam, (int)st, 12f, PointF.Empty, StringFormat.GenericTypographic);
        return true;
      } catch (Exception e) { Note("font family '" + Name(fam) + "'", e); return false; }
    }

    // The wanted style when the family has it, else the family's first style in StyleOrder,
    // so a family with only a bold face still draws.
    static FontStyle Avail(FontFamily fam, FontStyle want) {
      if (!fam.IsStyleAvailable(want)) foreach (FontStyle s in StyleOrder) if (fam.IsStyleAvailable(s)) return s;
      return want;
    }

    // Opens a family by name and returns it only if it is usable.
    static FontFamily OpenUsable(string n) {
      FontFamily f = null;
      try { f = new FontFamily(n); if (Usable(f)) return f; }
      catch (Exception e) { Note("font family '" + n + "'", e); }
      // A family that was opened but not returned is disposed here.
      if (f != null) { try { f.Dispose(); } catch { } }
      return null;
    }

    // The first usable family: the named fallbacks (not in safe mode), the embedded
    // fonts, then the generic sans serif, the default and the message box font.
    public static FontFamily Fallback() {
      FontFamily fb = fallback; if (fb != null) return fb;
      if (!SafeMode) {
        foreach (string n in FallbackNames) { FontFamily f = OpenUsable(n); if (f != null) { return fallback = f; } }
      }
      try {
        foreach (FontFamily f in Art.EmbeddedFamilies())
          if (Usable(f)) return fallback = f;
      } catch (Exception e) { Note("embedded font", e); }
      // Generic sans serif, then the default font, then the message box font. Each is guarded
      // separately because these getters can throw.
      for (int i = 0; i < 3; i++) {
        try {
          FontFamily f = (i == 0 ? FontFamily.GenericSansSerif
                         : (i == 1 ? SystemFonts.DefaultFont.FontFamily
                                   : SystemFonts.MessageBoxFont.FontFamily));
          if (Usable(f)) return fallback = f;
        } catch (Exception e) { Note("system font " + i, e); }
      }
      return null;
    }

    // Adds the text to the path; if the family fails, the path is reset and the text
    // is tried once more with the fallback family.
    public static bool AddPath(GraphicsPath path, string s, FontFamily fam, FontStyle want, float px) {
      // At most two attempts are made: the given family, then Fallback.
      for (int attempt = 0; attempt < 2; attempt++) {
        try {
          if (fam == null) throw new ArgumentNullException("fam");
          FontStyle st = Avail(fam, want);
          path.AddString(s, fam, (int)st, px, PointF.Empty, StringFormat.GenericTypographic);
          return true;
        } catch (Exception e) {
          Note("text path '" + Name(fam) + "'", e);
          // Reset clears the whole path, including anything it held before this call, so callers
          // should pass a path meant only for this text.
          try { path.Reset(); } catch { }
          FontFamily fb = Fallback();
          // Stops when there is no fallback or the fallback is the family that just failed.
          if (fb == null || object.ReferenceEquals(fb, fam)) return false;
          fam = fb;
        }
      }
      return false;
    }

    // Tahoma unless in safe mode, else the fallback family, else the system fonts.
    public static Font UiFont(float pt, FontStyle st) {
      if (!SafeMode) {
        try { return new Font("Tahoma", pt, st); }
        catch (Exception e) { Note("ui font Tahoma " + pt + " " + st, e); }
      }
      FontFamily fam = Fallback();
      try {
        // The embedded bytes are registered with GDI first, so GDI text drawing can resolve an
        // embedded family as well.
        if (fam != null) { Art.ForGdi(fam); return new Font(fam, pt, Avail(fam, st)); }
      } catch (Exception e) { Note("ui font fallback", e); }
      // These are last resorts, and the method can still return null.
      try { return new Font(SystemFonts.MessageBoxFont, st); } catch { }
      try { return SystemFonts.DefaultFont; } catch { }
      return null;
    }

    // Sets a private static field by reflection when the value's type fits.
    static bool SetStatic(Type t, string field, object v) {
      try {
        FieldInfo fi = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
        // Returns false instead of throwing when this framework build has no such field or its
        // type does not accept the value.
        if (fi == null || !fi.FieldType.IsAssignableFrom(v.GetType())) return false;
        fi.SetValue(null, v);
        return true;
      } catch { return false; }
    }
    // When the system default font is broken, a working font becomes the WinForms default.
    public static void Startup() {
      // This is assigned before the broken-font check, so it is set even when the default font
      // works.
      try { K3.EmbeddedFamilies = Art.EmbeddedFamilies; } catch { }
      bool broken = false;
      // A null default and a throwing getter both count as broken.
      try { if (System.Drawing.SystemFonts.DefaultFont == null) broken = true; }
      catch (Exception e) { broken = true; Note("system default font (SystemFonts.DefaultFont)", e); }
      if (!broken) return;
      try {
        Font fb = UiFont(8.25f, FontStyle.Regular);
        if (fb == null) { DefaultPatchInfo = "no working font for the WinForms default"; return; }
        bool a = SetStatic(typeof(System.Windows.Forms.Control), "defaultFont", fb);
        bool b = SetStatic(typeof(System.Windows.Forms.ToolStripManager), "defaultFont", fb);
        // Only the Control field decides DefaultPatched. The ToolStrip result is just reported.
        DefaultPatched = a;
        DefaultPatchInfo = "WinForms default font = " + Name(fb.FontFamily) + " " + fb.Size
                           + "pt (Control " + (a ? "set" : "NOT set") + ", ToolStrip " + (b ? "set" : "not set") + ")";
        Write(new Exception("the system default font is broken -> " + DefaultPatchInfo + " (no crash)"));
      } catch (Exception e) {
        DefaultPatchInfo = "patch failed: " + e.Message;
        Note("WinForms default font", e);
      }
    }
  }
}
