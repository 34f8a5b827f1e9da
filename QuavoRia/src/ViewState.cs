using System.Drawing.Imaging;
using System.Drawing.Text;

namespace QuavoRia {
  // State of the server-selection window: the engines, the selected card and the
  // page and background that follow from it.
  class ViewState {
    /// <summary>
    /// Three slots, and slot 2 may be null, so Cur can be null when Sel is 2.
    /// </summary>
    public IServerEngine[] Eng = new IServerEngine[3];
    public int Sel;
    public IServerEngine Cur { get { return Eng[Sel]; } }
    /// <summary>
    /// Sel 2 without CardRow3.On gives "classic".
    /// </summary>
    public string Page { get { return Sel == 2 && CardRow3.On ? "legacy" : (Sel == 1 ? "pvp" : "classic"); } }
    // Without the third card the narrow sheets are used; with it, the wide ones.
    public string BgFile {
      get {
        if (!CardRow3.On) return Sel == 1 ? "bg_pvp.png" : "bg_classic.png";
        if (Sel == 2) return "wide/wide_bg_legacy3.png";
        return Sel == 1 ? "wide/wide_bg_pvp.png" : "wide/wide_bg_classic.png";
      }
    }
    public bool HasLegacy { get { return Eng.Length > 2 && Eng[2] != null; } }
    /// <summary>
    /// This depends on the engine being present, while Page depends on CardRow3.On, so the two can
    /// disagree.
    /// </summary>
    public bool OnLegacy { get { return Sel == 2 && HasLegacy; } }
    public string Hot;
    public string Down;
    public string Toast;
    public int ToastAlpha;
  }
}
