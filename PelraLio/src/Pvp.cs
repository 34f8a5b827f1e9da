using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PelraLio {
    /// <summary>
    /// Starts the game for the main, PVP or GM test server. The server is picked by the port in
    /// server.ini (ClassicStarter's codec): PVP switches it to 33010 for the game's run and a
    /// --pvp-watch= copy of this launcher puts it back once the game has gone.
    /// </summary>
    internal static class Pvp {
        public const string PIDS = "launcher_pvp.pids";
        const int LOGIN = ClassicStarter.LOGIN_PORT, PVP = ClassicStarter.PVP_PORT, TEST = ClassicStarter.GMTEST_PORT;

        /// <param name="serverId">"main", "pvp" or "test" (the GM test folder's own server).</param>
        /// <returns>The game process, or null with err set.</returns>
        public static Process StartGame(string dir, string exe, string serverId, string token, out string err) {
            err = null;
            bool pvp = serverId == "pvp", test = serverId == "test";
            if (pvp && !ClassicStarter.SetPort(dir, LOGIN, PVP)) {
                err = "ตั้งค่าเกมไปเซิฟ PVP ไม่ได้ (เขียนไฟล์ server.ini ไม่ได้)\nลองเปิดตัวเปิดเกมด้วยสิทธิ์ผู้ดูแลระบบ (Run as administrator)";
                return null;
            }
            if (test && !ClassicStarter.SetPort(dir, LOGIN, TEST)) {
                err = "ตั้งค่าเกมไปเซิฟทดสอบไม่ได้ (เขียนไฟล์ server.ini ไม่ได้)\nลองเปิดตัวเปิดเกมด้วยสิทธิ์ผู้ดูแลระบบ (Run as administrator)";
                return null;
            }
            // Main: a server.ini still on the PVP port goes back to the login port first.
            if (!pvp && !test && ClassicStarter.ReadPort(dir) == PVP && !ClassicStarter.SetPort(dir, PVP, LOGIN)) {
                err = "ไฟล์ server.ini ยังชี้ไปเซิฟ PVP และแก้กลับไม่ได้\nลองเปิดตัวเปิดเกมด้วยสิทธิ์ผู้ดูแลระบบ หรือกด F5 เพื่อตรวจไฟล์เกมใหม่";
                return null;
            }
            int port = ClassicStarter.ReadPort(dir);
            if (!test && (port == TEST || port == ClassicStarter.YAKSA_PORT)) {
                err = "ไฟล์ server.ini ของเกมไม่ถูกต้อง (Port " + port + ")\nกด F5 เพื่อตรวจไฟล์เกมใหม่ แล้วลองอีกครั้ง";
                return null;
            }
            Process p = null;
            try {
                var psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false };
                // The token goes in K3S; K3SRV and K3PATH inherited from the launcher never reach the game.
                psi.EnvironmentVariables["K3S"] = token;
                psi.EnvironmentVariables.Remove("K3SRV");
                psi.EnvironmentVariables.Remove("K3PATH");
                p = ClassicStarter.Spawn(psi);
                if (p == null) err = "เปิดเกมไม่ได้";
            } catch (Exception ex) { err = "เปิดเกมไม่ได้: " + ex.Message; }
            if (p == null) { if (pvp) Restore(dir, 0, "game did not start"); return null; }
            if (pvp) {
                try { File.AppendAllText(Path.Combine(dir, PIDS), p.Id + "\r\n"); } catch { }
                // The watcher is this launcher started again; it outlives the launcher, which closes now.
                try { ClassicStarter.Spawn(new ProcessStartInfo(Application.ExecutablePath, "--pvp-watch=" + p.Id + " \"--pvp-dir=" + dir.TrimEnd('\\') + "\"") { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true }); }
                catch (Exception ex) { Program.CrashLog("pvp-watch", ex); }
            }
            return p;
        }

        /// <summary>
        /// Puts server.ini back on the login port once no PVP game listed in launcher_pvp.pids is
        /// still running. endedPid is the game that has just gone (0: none). False while another
        /// PVP game runs or when the file can't be written.
        /// </summary>
        public static bool Restore(string dir, int endedPid, string why) {
            string list = Path.Combine(dir, PIDS);
            var left = new List<string>();
            try {
                if (File.Exists(list)) foreach (var l in File.ReadAllLines(list)) {
                    int pid;
                    if (int.TryParse(l.Trim(), out pid) && pid != endedPid && Alive(pid)) left.Add(pid.ToString());
                }
                if (left.Count > 0) { File.WriteAllLines(list, left.ToArray()); return false; }
                File.Delete(list);
            } catch { }
            if (ClassicStarter.ReadPort(dir) != PVP) return true;
            bool ok = ClassicStarter.SetPort(dir, PVP, LOGIN);
            // Without an ended game this is a repair (a crash left it switched): leave a breadcrumb.
            if (!ok || endedPid == 0) Program.CrashLog("pvp", new Exception("server.ini port " + PVP + " -> " + LOGIN + (ok ? "" : " failed") + " (" + why + ")"));
            return ok;
        }

        /// <summary>--pvp-watch=&lt;game pid&gt; [--pvp-dir=&lt;game folder&gt;]: waits for the game to
        /// go, then restores server.ini. 0 when it is back on the login port.</summary>
        public static int Watch(string[] args) {
            int pid = 0; string dir = Program.Dir;
            foreach (var a in args) {
                if (a.StartsWith("--pvp-watch=", StringComparison.OrdinalIgnoreCase)) int.TryParse(a.Substring(12), out pid);
                else if (a.StartsWith("--pvp-dir=", StringComparison.OrdinalIgnoreCase)) dir = a.Substring(10);
            }
            // Polled: a process this one did not start can't always be waited on.
            while (pid > 0 && Alive(pid)) Thread.Sleep(1000);
            return Restore(dir, pid, "game exited") ? 0 : 1;
        }

        /// <summary>--start-test=main|pvp|test: starts the game from the launcher's folder the way
        /// Play does and writes the RESULT line to launcher.log. 1 when the game did not start.</summary>
        public static int StartTest(string value) {
            string err;
            var p = StartGame(Program.Dir, Path.Combine(Program.Dir, "3KGame.exe"), value, LauncherForm.SecToken(), out err);
            File.WriteAllText(Path.Combine(Program.Dir, "launcher.log"), (p == null ? "RESULT start " + value + " error: " + err.Replace("\n", " ")
                : "RESULT start " + value + " pid=" + p.Id + " port=" + ClassicStarter.ReadPort(Program.Dir)) + "\r\n", Encoding.UTF8);
            return p == null ? 1 : 0;
        }

        static bool Alive(int pid) {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; } catch { return false; }
        }
    }
}
