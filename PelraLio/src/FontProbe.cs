using System;

namespace PelraLio {
    // Breadcrumb for the font fallback: when the window had to be built in font-safe mode
    // (a font error on the first try), launcher_crash.log says so once, never a dialog.
    internal static class FontProbe {
        public static void Report() {
            if (Program.FontSafeMode) Program.CrashLog("font", new Exception("window opened in font-safe mode (no crash)"));
        }
    }
}
