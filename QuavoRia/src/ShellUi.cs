using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace QuavoRia
{
    /// <summary>The shell's dialogs (through K3Dialog), folder picker and UI font.</summary>
    static class ShellUi
    {
        public static void Say(IWin32Window owner, string title, string text)
        {
            K3Dialog.Say(owner, text, title, K3Icon.Info);
        }

        // Index of the chosen button; closing the dialog (Esc, the X) gives esc.
        static readonly DialogResult[] Results = { DialogResult.Yes, DialogResult.No, DialogResult.Retry, DialogResult.Abort, DialogResult.Ignore, DialogResult.OK };
        public static int Ask(IWin32Window owner, string title, string text, string[] buttons, int def, int esc)
        {
            var res = new DialogResult[buttons.Length];
            for (int i = 0, k = 0; i < buttons.Length; i++) res[i] = i == esc ? DialogResult.Cancel : Results[k++];
            int r = Array.IndexOf(res, K3Dialog.Ask(owner, text, title, K3Icon.Question, buttons, res, def));
            return r < 0 ? esc : r;
        }

        public static string PickFolder(IWin32Window owner, string what, string start)
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog())
            {
                fb.Description = what;
                fb.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(start)) fb.SelectedPath = start;
                return fb.ShowDialog(owner) == DialogResult.OK ? fb.SelectedPath : null;
            }
        }

        // Painting asks for the same fonts every frame, so each size and style is made once
        // (again after a switch to font safe mode).
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        public static Font F(float size, FontStyle style = FontStyle.Regular)
        {
            string key = size + "|" + (int)style + "|" + ShellFonts.SafeMode;
            Font f;
            lock (fonts)
            {
                if (!fonts.TryGetValue(key, out f) || f == null) fonts[key] = f = ShellFonts.UiFont(size, style);
            }
            return f;
        }
    }

    /// <summary>The old launcher's menu look (K3MenuRenderer with its dark colours).</summary>
    sealed class ShellMenuRenderer : K3MenuRenderer
    {
        public ShellMenuRenderer()
            : base(new LauncherForm.DarkColors()) { }
    }
}
