using System.Drawing;

namespace QuavoRia
{
    /// <summary>
    /// A text style of the painter: family, style and em size in px. Asc and Desc are the cell
    /// ascent and descent as fractions of the em (the painter multiplies them by Px), Dy a nudge
    /// in px added to the baseline and Stroke the width of the outline drawn over the fill.
    /// </summary>
    sealed class TStyle
    {
        public FontFamily Fam;
        public FontStyle St;
        public float Px, Asc, Desc, Dy, Stroke;

        public TStyle(FontFamily fam, FontStyle st, float px) { St = st; Px = px; Use(fam); }

        // The same style at another size.
        public TStyle At(float px) { TStyle t = (TStyle)MemberwiseClone(); t.Px = px; return t; }

        // Switches to another family and takes its metrics; a family without the style is used
        // in its regular face. False (and nothing changed) when the family cannot be read.
        public bool Use(FontFamily fam)
        {
            try
            {
                FontStyle s = fam.IsStyleAvailable(St) ? St : FontStyle.Regular;
                float em = fam.GetEmHeight(s);
                if (em <= 0) return false;
                Asc = fam.GetCellAscent(s) / em; Desc = fam.GetCellDescent(s) / em;
                Fam = fam; St = s;
                return true;
            }
            catch { return false; }
        }
    }
}
