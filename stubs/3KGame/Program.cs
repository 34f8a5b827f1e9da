// STAND-IN for the game client 3KGame.exe, for runs and tests on this machine only; it is not the
// real game and talks to no server. It appends one JSON line to 3KGame.record in its own folder
// telling how it was started (working folder, arguments, env K3S, K3PATH, K3SRV, the server.ini
// it sees), then stays up until a file 3KGame.quit appears beside it or K3GAME_SECONDS (default 2)
// have passed. Copies started together take turns at the record through 3KGame.record.lock.
using System;
using System.IO;
using System.Text;
using System.Threading;

static class Program {
    static string J(string s) {
        if (s == null) return "null";
        var b = new StringBuilder("\"");
        foreach (char c in s) {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32) b.AppendFormat("\\u{0:x4}", (int)c);
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
    static int Main(string[] args) {
        string own = AppDomain.CurrentDomain.BaseDirectory;
        string cwd = Environment.CurrentDirectory;
        string ini = Path.Combine(cwd, "server.ini");
        string iniText = File.Exists(ini) ? Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(ini)) : null;
        var a = new StringBuilder();
        foreach (var x in args) a.Append(a.Length > 0 ? "," : "").Append(J(x));
        string line = "{\"time\":" + J(DateTime.Now.ToString("s")) + ",\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id +
            ",\"cwd\":" + J(cwd) + ",\"args\":[" + a + "],\"K3S\":" + J(Environment.GetEnvironmentVariable("K3S")) +
            ",\"K3PATH\":" + J(Environment.GetEnvironmentVariable("K3PATH")) + ",\"K3SRV\":" + J(Environment.GetEnvironmentVariable("K3SRV")) +
            ",\"server_ini\":" + J(iniText) + "}\n";
        string rec = Path.Combine(own, "3KGame.record"), lck = rec + ".lock";
        for (;;) {                                        // the lock file is made only if it is not there
            try { new FileStream(lck, FileMode.CreateNew).Dispose(); break; } catch (IOException) { Thread.Sleep(10); }
        }
        try { File.AppendAllText(rec, line); } finally { File.Delete(lck); }
        double secs;
        if (!double.TryParse(Environment.GetEnvironmentVariable("K3GAME_SECONDS"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out secs)) secs = 2;
        string quit = Path.Combine(own, "3KGame.quit");
        var end = DateTime.UtcNow.AddSeconds(secs);
        while (DateTime.UtcNow < end && !File.Exists(quit)) Thread.Sleep(100);
        return 0;
    }
}
