/*
 * Prepares process state and K3's log folder, guards the settings, temp and log files in DataDir,
 * and fills Program's profile and engine factories and ShellForm's static options. Main runs Setup
 * before the window is built; ProfileFactory calls Profiles.WithLegacy again on each window
 * creation, including the font safe-mode retry.
 */
using System.IO;
namespace QuavoRia
{
    // Wires the shell seams to the launcher's real bodies.
    internal static class RealEngines
    {
        public static void Setup()
        {
            K3.InitProcess();
            K3.LogDir = Program.DataDir;
            K3.ProtectFile(Path.Combine(Program.DataDir, "launcher3k.ini"));
            K3.ProtectFile(Path.Combine(Program.DataDir, "launcher3k.ini.tmp"));
            K3.ProtectFile(Path.Combine(Program.DataDir, "launcher3k.log"));
            K3.ProtectFile(Path.Combine(Program.DataDir, "launcher_crash.log"));
            Program.ProfileFactory = () => Profiles.WithLegacy();
            Program.EngineFactory = (ServerProfile p, IEngineHost host) =>
            {
                // เซิร์ฟเวอร์ที่ปิดแล้ว = แสดงใบปิด ไม่เปิดเครื่องเกมจริง
                if (ClosedCards.IsClosed(p)) return new ClosedEngine(p, host);
                return new EngineSession(p, host, "");
            };
            ShellForm.ConfirmUninstall = true;
            ShellForm.AskUpdateChoice = true;
            ShellForm.UrlOpener = null;
        }
    }
}
