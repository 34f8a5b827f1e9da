/*
 * Parses a JSON layout with MiniJson into dictionaries, lists, strings and doubles, and offers
 * typed readers over it. Load must run before any reader. It sets the frame size, the scale K, two
 * integer settings, the rect name list and the news row rectangles. R, S and T look up named
 * rects, sprites and text blocks, and S caches its SpriteInfo until the next Load. A missing or
 * wrongly typed key throws KeyNotFoundException naming the key; Str instead returns null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace QuavoRia {
  /// <summary>
  /// PerPage is set when File contains a "{page}" slot, and Replace when the sprite's mode is
  /// "replace".
  /// </summary>
  internal class SpriteInfo { public string Name, File; public int X, Y, W, H; public bool Replace, PerPage; }

  static class Lay {
    static Dictionary<string, object> root, rects, sprites, text;
    static readonly Dictionary<string, SpriteInfo> spriteCache = new Dictionary<string, SpriteInfo>();
    public static int W, H;
    /// <summary>
    /// Value used before Load runs; Load overwrites it.
    /// </summary>
    public static float K = 0.85f;
    public static int DotCardDx;
    public static int BarCap;
    public static readonly List<string> RectNames = new List<string>();
    public static Rectangle[] NewsRows;

    public static void Load(string json) {
      root = (Dictionary<string, object>)MiniJson.Parse(json);
      spriteCache.Clear();
      rects = Obj(root, "rects");
      sprites = Obj(root, "sprites");
      text = Obj(root, "text");
      var f = Obj(root, "frame"); W = (int)Num(f, "w"); H = (int)Num(f, "h");
      // Example: scale_x 0.8 and scale_y 0.9 give K = 0.85.
      K = (float)((Num(f, "scale_x") + Num(f, "scale_y")) / 2.0);
      DotCardDx = (int)Num(root, "dot_card_dx");
      BarCap = (int)Num(root, "bar_fill_cap");
      RectNames.Clear();                             // a reload must not append
      // "newsRows" holds a list of rects rather than one, so it is left out of the names and read
      // separately below.
      foreach (var kv in rects) if (kv.Key != "newsRows") RectNames.Add(kv.Key);
      var rl = (List<object>)rects["newsRows"]; NewsRows = new Rectangle[rl.Count];
      for (int i = 0; i < rl.Count; i++) NewsRows[i] = ToRect(rl[i]);
    }
    /// <summary>
    /// JSON numbers arrive as doubles and are truncated: [10.7, 2, 30, 40] gives X = 10.
    /// </summary>
    static Rectangle ToRect(object o) { var a = (List<object>)o; return new Rectangle((int)(double)a[0], (int)(double)a[1], (int)(double)a[2], (int)(double)a[3]); }
    public static Rectangle R(string name) { object o; if (!rects.TryGetValue(name, out o)) throw new KeyNotFoundException("layout rect " + name); return ToRect(o); }
    /// <summary>
    /// Returns the shared cached object, so a change made by one caller is seen by later lookups
    /// until Load clears the cache.
    /// </summary>
    public static SpriteInfo S(string name) {
      SpriteInfo v; if (spriteCache.TryGetValue(name, out v)) return v;
      var o = Obj(sprites, name);
      v = new SpriteInfo { Name = name, File = Str(o, "file"), X = (int)Num(o, "x"), Y = (int)Num(o, "y"),
        W = (int)Num(o, "w"), H = (int)Num(o, "h"), Replace = Str(o, "mode") == "replace" };
      v.PerPage = v.File.IndexOf("{page}", StringComparison.Ordinal) >= 0;
      spriteCache[name] = v;  return v;
    }
    public static Dictionary<string, object> T(string name) { return Obj(text, name); }
    public static Dictionary<string, object> Root { get { return root; } }

    public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) { object o; if (!d.TryGetValue(k, out o) || !(o is Dictionary<string, object>)) throw new KeyNotFoundException("layout key " + k); return (Dictionary<string, object>)o; }
    public static double Num(Dictionary<string, object> d, string k) { object o; if (!d.TryGetValue(k, out o) || !(o is double)) throw new KeyNotFoundException("layout number " + k); return (double)o; }
    /// <summary>
    /// Returns null for a missing key or a non-string value; Col then reaches Hex, which throws
    /// FormatException.
    /// </summary>
    public static string Str(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) ? o as string : null; }
    public static Color Col(Dictionary<string, object> d, string k) { return Hex(Str(d, k)); }
    /// <summary>
    /// Only "#" and the next six hex digits are read, and alpha is always opaque: "#1A2B3Cff" gives
    /// RGB 26,43,60.
    /// </summary>
    public static Color Hex(string h) { if (String.IsNullOrEmpty(h) || h[0] != '#' || h.Length < 7) throw new FormatException("layout colour " + h); return Color.FromArgb(Int32.Parse(h.Substring(1, 2), NumberStyles.HexNumber), Int32.Parse(h.Substring(3, 2), NumberStyles.HexNumber), Int32.Parse(h.Substring(5, 2), NumberStyles.HexNumber)); }
    public static PointF Pt(object o) { var a = (List<object>)o; return new PointF((float)(double)a[0], (float)(double)a[1]); }
    /// <summary>
    /// "at" is either one point shared by all cards or an object with a point per card name.
    /// </summary>
    public static PointF At(Dictionary<string, object> spec, string card) { object a = spec["at"]; if (a is Dictionary<string, object>) a = ((Dictionary<string, object>)a)[card]; return Pt(a); }
    public static Color[] Cols(object list) { var l = (List<object>)list; var c = new Color[l.Count]; for (int i = 0; i < c.Length; i++) c[i] = Hex((string)l[i]); return c; }
  }
}
