/*
 * Three launchers, one per server, share the same steps: Kind sorts a folder into a label
 * ("empty", "not-game", "classic", "yaksa", "legacy" or "other-game"), Prepare uses that label to
 * refuse a folder or claim it by writing a marker file, and Start checks the label again before
 * launching the game. Each Kind bases its label on marker files, game files and the first Port=
 * and Ip= values in server.ini. server.ini is read through a repeating XOR with KEY and Latin-1
 * text. Start checks or rewrites the port or IP, then launches the game through the static Spawn
 * delegate with the token in the K3S environment variable. Start never writes a marker, so an
 * unmarked folder must pass Kind's file and port tests by itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QuavoRia
{
    // 3K CLASSIC (เซิฟ เทพนิยายสามก๊ก คลาสสิค) — game launcher.
    // Owns the logic: detect/prepare the install folder and start 3KGame.exe with the
    // launch token in the K3S environment variable.
    public sealed class ClassicStarter : IGameStarter
    {
        public const string NAME = "3K-Classic";
        /// <summary>
        /// Kind and Start compare these ports with the first Port= value in server.ini. LOGIN_PORT
        /// equals LegacyStarter.LOGIN_PORT, so the port alone cannot tell Classic from Legacy; Kind
        /// also compares the Ip= value with LEGACY_IP.
        /// </summary>
        public const int LOGIN_PORT = 31010;
        public const int PVP_PORT = 33010;
        public const int GMTEST_PORT = 32010;
        public const int YAKSA_PORT = 34010;
        public const string FOLDER = "3K-Classic";
        /// <summary>
        /// Prepare writes this default marker and Kind reads it as ownership. A legacy marker, a GM
        /// test folder or the GM test port still win over it.
        /// </summary>
        public const string MARK = "3K-Classic.install";
        public const string GAME = "3KGame.exe";
        public const string VOICE = "k3voice.exe";
        private const string INI = "server.ini";
        /// <summary>
        /// Kind uses the presence of these executables only as tie-breakers, when a Yaksa marker is
        /// present or the port cannot be read.
        /// </summary>
        private const string OLD_EXE = "3K-Classic.exe";
        private const string YAKSA_EXE = "3K-Yaksa.exe";
        private const string YAKSA_MARK = "3K-Yaksa.install";

        /// <summary>
        /// With these two values, Kind reports Legacy installs as "legacy" instead of claiming them
        /// for Classic.
        /// </summary>
        private const string LEGACY_MARK = "3K-Legacy.install";
        private const string LEGACY_IP = "203.0.113.79";
        /// <summary>
        /// A folder with this name is always GM test to LooksLikeGmTest, whatever files it holds.
        /// </summary>
        public const string GMTEST_FOLDER = "3K-Classic-GMTest";

        /// <summary>
        /// Profile may be null. Mark, GameName and Folder then fall back to the constants above.
        /// </summary>
        private readonly ServerProfile profile;

        /// <summary>
        /// Returns the first Ip= value, or null when server.ini is missing, is larger than
        /// ReadLimit, has no Ip line, or reading throws.
        /// </summary>
        public static string ReadIp(string dir)
        {
            try
            {
                string p = Path.Combine(dir, INI);
                // An oversized server.ini (e.g. a backup) is ignored rather than searched.
                if (!File.Exists(p) || new FileInfo(p).Length > ReadLimit) return null;
                Match m = IpRx.Match(Decode(dir));
                // Group 1 stops at the first space, tab or line end, so "Ip = host ; note" gives
                // "host".
                return m.Success ? m.Groups[1].Value.Trim() : null;
            }
            catch { return null; }
        }

        public ClassicStarter(ServerProfile profile) { this.profile = profile; }
        private string Mark
        {
            get
            {
                // An empty or missing InstallMark falls back to MARK, so a profile cannot make the
                // marker name blank.
                if (profile == null || string.IsNullOrEmpty(profile.InstallMark)) return MARK;
                return profile.InstallMark;
            }
        }
        private string GameName
        {
            get
            {
                // A profile exe is accepted only as a bare file name: no separators, no drive
                // colon, an .exe ending and no surrounding spaces. So "bin\\game.exe" or "
                // game.exe" fall back to GAME, and Path.Combine(dir, GameName) stays inside dir.
                string exe = profile == null ? null : profile.GameExe;
                if (string.IsNullOrEmpty(exe) || exe.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0 ||
                    !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || exe.Trim() != exe) return GAME;
                return exe;
            }
        }
        private string Folder
        {
            get
            {
                // Used only by DefaultTarget to name the suggested install folder.
                if (profile == null || string.IsNullOrEmpty(profile.FolderName)) return FOLDER;
                return profile.FolderName;
            }
        }

        // ---- server.ini is stored XOR'd per byte with KEY; the round trip is byte-exact. ----
        private static readonly byte[] KEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Returns a new array and leaves the input as it is. The key repeats every KEY.Length
        /// bytes, so byte 7 uses KEY[2]. Applying Xor twice gives back the input, so the same
        /// method encodes and decodes.
        /// </summary>
        private static byte[] Xor(byte[] b)
        {
            byte[] o = new byte[b.Length];
            for (int i = 0; i < b.Length; i++) o[i] = (byte)(b[i] ^ KEY[i % KEY.Length]);
            return o;
        }
        // Latin-1 is a lossless bijection byte[]<->string(0..255), so the .NET Regex below can
        // search the decoded text and it can be written back unchanged.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Reads the whole file with no size check and throws when it is missing. Every caller
        /// catches the exception.
        /// </summary>
        private static string Decode(string dir)
        {
            return Latin1.GetString(Xor(File.ReadAllBytes(Path.Combine(dir, INI))));
        }
        /// <summary>
        /// Multiline and case-insensitive. Match finds only the first line shaped like "Port =
        /// digits", so "Port=31010 ; x" gives 31010, and "Ports=5" or "Port=-1" do not match.
        /// </summary>
        private static readonly Regex PortRx = new Regex(@"(?im)^[ \t]*Port[ \t]*=[ \t]*(\d+)");
        private static readonly Regex IpRx = new Regex(@"(?im)^[ \t]*Ip[ \t]*=[ \t]*([^\r\n \t]+)");
        /// <summary>
        /// Returns -1 when the file is missing, when no Port line matches, or when the digits
        /// overflow int. For example, "Port=99999999999" makes int.Parse throw, and the catch
        /// returns -1.
        /// </summary>
        public static int ReadPort(string dir)
        {
            try { Match m = PortRx.Match(Decode(dir)); return m.Success ? int.Parse(m.Groups[1].Value) : -1; }
            catch { return -1; }
        }
        // Writes a different port only when the current one equals `from` and both have the
        // same number of digits; the file's last-write time is restored after the write.
        internal static bool SetPort(string dir, int from, int to)
        {
            try
            {
                string path = Path.Combine(dir, INI);
                if (!File.Exists(path)) return false;
                string f = Decode(dir);
                Match m = PortRx.Match(f);
                if (!m.Success) return false;
                int cur = int.Parse(m.Groups[1].Value);
                // A port that already equals the target counts as success with no write, so
                // calling again does nothing.
                if (cur == to) return true;
                // Requiring the same number of digits keeps the rewritten file the same length.
                // For example, 33010 to 31010 is allowed, but 33010 to 3101 is refused.
                if (cur != from || from.ToString().Length != to.ToString().Length) return false;

                Group digits = m.Groups[1];
                // Latin-1 maps one char to one byte, so the Index in the decoded string is also
                // the byte offset in the file. Only the first matching Port line is changed.
                string updated = f.Substring(0, digits.Index) + to.ToString() + f.Substring(digits.Index + digits.Length);
                // The write time is read before the write and restored after it. If any step
                // throws, including the restore after a write that worked, the method returns
                // false.
                DateTime kept = File.GetLastWriteTimeUtc(path);
                File.WriteAllBytes(path, Xor(Latin1.GetBytes(updated)));
                File.SetLastWriteTimeUtc(path, kept);
                // Success is confirmed by decoding the file again, not by trusting the write.
                return ReadPort(dir) == to;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any exception, such as illegal path characters, counts as "file absent".
        /// </summary>
        private static bool Has(string dir, string f) { try { return File.Exists(Path.Combine(dir, f)); } catch { return false; } }
        /// <summary>
        /// Size limit in bytes for ReadIp. A file of exactly 65536 bytes is still read.
        /// </summary>
        private const long ReadLimit = 65536L;
        /// <summary>
        /// Any one of the three files is enough to count a folder as holding a game.
        /// </summary>
        private static bool HasGame(string dir) { return Has(dir, "SOLData.pak") || Has(dir, INI) || Has(dir, GAME); }
        /// <summary>
        /// True for a null or empty path, a missing folder or a folder with no entries. If listing
        /// throws, for example when access is denied, the folder counts as not blank, so Kind
        /// reports "not-game".
        /// </summary>
        private static bool Blank(string dir) { try { return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || Directory.GetFileSystemEntries(dir).Length == 0; } catch { return false; } }
        /// <summary>
        /// Any exception, a missing launcher.ini or one over 64 KB makes the result false. A null
        /// dir gets past the name check, and then Path.Combine throws, so it also returns false.
        /// </summary>
        public static bool LooksLikeGmTest(string dir)
        {
            try
            {
                // Trailing separators are trimmed first because Path.GetFileName returns "" for a
                // path that ends in one, such as "D:\\3K-Classic-GMTest\\".
                string name = Path.GetFileName((dir ?? "").TrimEnd('\\', '/'));
                if (string.Equals(name, GMTEST_FOLDER, StringComparison.OrdinalIgnoreCase)) return true;
                string ini = Path.Combine(dir, "launcher.ini");
                if (!File.Exists(ini) || new FileInfo(ini).Length > 65536L) return false;
                foreach (string raw in File.ReadAllLines(ini))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or that start with '=' are skipped.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // Either "server = test" (any case) or any value that contains "launcher_test"
                    // marks the folder as GM test.
                    if (string.Equals(key, "server", StringComparison.OrdinalIgnoreCase) && string.Equals(value, "test", StringComparison.OrdinalIgnoreCase)) return true;
                    if (value.IndexOf("launcher_test", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// The order of tests matters: legacy markers and IP first, then the Yaksa marker, then the
        /// empty case, then GM test, then the GM test port, then Classic ownership, and only then
        /// the port and executable heuristics. Moving the ownership check earlier would let a
        /// marked GM test folder pass as Classic.
        /// </summary>
        public string Kind(string dir)
        {
            // A folder that carries both the legacy marker and this starter's marker is claimed
            // twice, so it is reported as another game and not taken by either.
            if (Has(dir, LEGACY_MARK)) return Has(dir, Mark) ? "other-game" : "legacy";
            // Without a Classic marker, an Ip= equal to LEGACY_IP alone makes the folder Legacy. A
            // null ReadIp never matches.
            if (!Has(dir, Mark) && ReadIp(dir) == LEGACY_IP) return "legacy";
            if (Has(dir, YAKSA_MARK))
            {
                // An unmarked folder that also carries 3K-Classic.exe and game files, is not a
                // GM test folder and whose port is Classic login/PVP (or unreadable) is Classic.
                if (!Has(dir, Mark) && Has(dir, OLD_EXE) && HasGame(dir) && !LooksLikeGmTest(dir))
                {
                    int p = ReadPort(dir);
                    // A port of -1 (unreadable) is accepted here together with the Classic login
                    // and PVP ports. Any other port keeps the folder as Yaksa.
                    if (p == LOGIN_PORT || p == PVP_PORT || p < 0) return "classic";
                }
                return "yaksa";
            }
            bool owned = Has(dir, Mark);
            bool game = HasGame(dir);
            // With no marker and no game files, Blank decides between "empty" and "not-game".
            if (!owned && !game) return Blank(dir) ? "empty" : "not-game";
            if (LooksLikeGmTest(dir)) return "other-game";
            int port = ReadPort(dir);
            // The GM test port wins even over this starter's own marker.
            if (port == GMTEST_PORT) return "other-game";
            // Once marked, the folder is Classic for any other port, including 34010 or an
            // unreadable one.
            if (owned) return "classic";
            if (port == LOGIN_PORT || port == PVP_PORT) return "classic";
            if (port == YAKSA_PORT) return "yaksa";
            // When the port cannot be read, only one launcher executable on its own decides the
            // label. Both or neither fall through to "other-game".
            if (port < 0)
            {
                bool haveClassicExe = Has(dir, OLD_EXE), haveYaksaExe = Has(dir, YAKSA_EXE);
                if (haveClassicExe && !haveYaksaExe) return "classic";
                if (haveYaksaExe && !haveClassicExe) return "yaksa";
            }
            return "other-game";
        }

        /// <summary>
        /// Root of the system drive plus Folder, for example "C:\\" + "3K-Classic" gives
        /// "C:\\3K-Classic" when Windows is on C.
        /// </summary>
        public string DefaultTarget()
        {
            return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), Folder);
        }

        public void Prepare(string dir)
        {
            // A folder that does not exist is treated as "empty" without calling Kind, so it is
            // created and marked below.
            string full = Path.GetFullPath(dir).TrimEnd('\\');
            string k = Directory.Exists(full) ? Kind(full) : "empty";
            if (k == "yaksa" || k == "legacy" || k == "other-game") throw new Exception("โฟลเดอร์นี้มีเกมของเซิร์ฟอื่นอยู่แล้ว\n  " + full + "\nกรุณาเลือกโฟลเดอร์อื่น");
            if (k == "not-game") throw new Exception("โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว\n  " + full + "\nกรุณาเลือกโฟลเดอร์ว่าง");
            // A folder already accepted as Classic is not written to, so an unmarked folder
            // accepted by port stays unmarked.
            if (k == "classic") return;
            Directory.CreateDirectory(full);
            // The marker's content is only a label and a local "s"-format timestamp. Kind checks
            // only that the file exists.
            File.WriteAllText(Path.Combine(full, Mark), "3K-Classic install folder " + DateTime.Now.ToString("s"));
        }

        public bool Start(string dir, string token, bool viaWeb, out string error)
        {
            error = null;
            // The GM test check comes first so that case gets its own message. Kind would
            // otherwise report "other-game" and show the generic error.
            if (LooksLikeGmTest(dir))
            {
                error = "โฟลเดอร์นี้เป็นโฟลเดอร์ GM TEST ไม่ใช่โฟลเดอร์เกม 3K-Classic ตัวจริง\nกรุณาเลือกโฟลเดอร์เกมตัวจริง";
                return false;
            }
            // "empty" and "not-game" are not refused here. They reach the executable check below
            // instead.
            string k = Kind(dir);
            if (k == "yaksa" || k == "legacy" || k == "other-game")
            {
                error = "โฟลเดอร์นี้ไม่ใช่โฟลเดอร์เกม 3K-Classic\nกด F5 เพื่อติดตั้งเกมในโฟลเดอร์ของเซิร์ฟนี้";
                return false;
            }
            string exe = Path.Combine(dir, GameName);
            if (!File.Exists(exe))
            {
                error = "ไม่พบไฟล์เกม " + GameName + "\nกด F5 เพื่อตรวจไฟล์ใหม่";
                return false;
            }
            // A server.ini still pointing at the PVP port is switched back to the Classic
            // login port before launching.
            if (ReadPort(dir) == PVP_PORT && !SetPort(dir, PVP_PORT, LOGIN_PORT))
            {
                error = "ไฟล์ server.ini ยังชี้ไปเซิฟ PVP และแก้กลับไม่ได้\nลองเปิดตัวเปิดเกมด้วยสิทธิ์ผู้ดูแลระบบ หรือกด F5 เพื่อตรวจไฟล์เกมใหม่";
                return false;
            }
            // The port is re-read after a possible rewrite. Only the GM test and Yaksa ports block
            // the launch, so an unreadable port still starts the game in a folder Kind calls Classic.
            int port = ReadPort(dir);
            // Port 33010 was already rewritten above, so the launch is blocked only when the port
            // is still GM test or Yaksa.
            if (port == GMTEST_PORT || port == YAKSA_PORT)
            {
                error = "ไฟล์ server.ini ของเกมไม่ถูกต้อง (" + (port < 0 ? "อ่านไม่ได้" : "Port " + port) + ")\nกด F5 เพื่อตรวจไฟล์เกมใหม่ แล้วลองอีกครั้ง";
                return false;
            }
            Process proc;
            try
            {
                // EnvironmentVariables starts as a copy of the launcher's own environment.
                // UseShellExecute must be false for the changes to reach the child process.
                ProcessStartInfo psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false };
                psi.EnvironmentVariables["K3S"] = token;
                // Removing K3SRV and K3PATH stops values inherited from the launcher's environment
                // from reaching the game.
                psi.EnvironmentVariables.Remove("K3SRV");
                if (viaWeb) psi.EnvironmentVariables["K3PATH"] = "web"; else psi.EnvironmentVariables.Remove("K3PATH");
                // Spawn may return null without throwing, so that is checked after the try.
                proc = Spawn(psi);
            }
            catch (Exception ex)
            {
                error = "เปิดเกมไม่ได้: " + ex.Message;
                return false;
            }
            if (proc == null) { error = "เปิดเกมไม่ได้"; return false; }
            // The voice helper starts only after the game process exists and only when the profile
            // asks for it. Its failures never change the result.
            if (profile != null && profile.Voice) StartVoice(dir, proc);
            return true;
        }

        /// <summary>
        /// Passes the game's process id as "--pid N". Returns quietly when the helper file is
        /// missing or any step throws.
        /// </summary>
        private static void StartVoice(string dir, Process game)
        {
            try
            {
                string helper = Path.Combine(dir, VOICE);
                if (game == null || !File.Exists(helper)) return;
                Spawn(new ProcessStartInfo(helper, "--pid " + game.Id) { WorkingDirectory = dir, UseShellExecute = false });
            }
            catch { }
        }
        // Injection point: production starts the genuine game; tests swap in a fake process.
        internal static Func<ProcessStartInfo, Process> Spawn = Process.Start;
    }


    // 3Kingdoms Online SV.Yaksa — second server. Owns: detect/prepare its folder and start
    // 3KGame.exe with the launch token in K3S. Same server.ini encoding; only the port (34010)
    // and markers differ.
    public sealed class YaksaStarter : IGameStarter
    {
        public const string NAME = "3Kingdoms Online SV.Yaksa";
        public const string SHOWN = "เซิฟ PVP";
        /// <summary>
        /// Same value as ClassicStarter.YAKSA_PORT. The Classic ports below are aliases, so both
        /// classes always compare the same numbers.
        /// </summary>
        public const int LOGIN_PORT = 34010;
        public const int CLASSIC_PORT = ClassicStarter.LOGIN_PORT;
        public const int CLASSIC_PVP_PORT = ClassicStarter.PVP_PORT;
        public const string FOLDER = "3K-Yaksa";
        public const string MARK = "3K-Yaksa.install";
        public const string GAME = "3KGame.exe";
        private const string INI = "server.ini";
        private const string CLASSIC_EXE = "3K-Classic.exe";
        private const string CLASSIC_MARK = "3K-Classic.install";
        private const string OWN_EXE = "3K-Yaksa.exe";
        /// <summary>
        /// Kind treats this port as belonging to neither Classic nor Yaksa.
        /// </summary>
        public const int GMTEST_PORT = ClassicStarter.GMTEST_PORT;
        private readonly ServerProfile profile;
        public YaksaStarter(ServerProfile profile) { this.profile = profile; }
        /// <summary>
        /// This class has no GameName property, so Start always launches GAME whatever the profile
        /// sets.
        /// </summary>
        private string Mark { get { return profile == null || string.IsNullOrEmpty(profile.InstallMark) ? MARK : profile.InstallMark; } }
        private string Folder { get { return profile == null || string.IsNullOrEmpty(profile.FolderName) ? FOLDER : profile.FolderName; } }

        // ---- server.ini XOR codec ----
        private static readonly byte[] KEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// The same repeating XOR and Latin-1 decoding as ClassicStarter, with its own copy of the
        /// key.
        /// </summary>
        private static byte[] Xor(byte[] b)
        {
            byte[] o = new byte[b.Length];
            for (int i = 0; i < b.Length; i++) o[i] = (byte)(b[i] ^ KEY[i % KEY.Length]);
            return o;
        }
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static string Decode(string dir)
        {
            return Latin1.GetString(Xor(File.ReadAllBytes(Path.Combine(dir, INI))));
        }
        private static readonly Regex PortRx = new Regex(@"(?im)^[ \t]*Port[ \t]*=[ \t]*(\d+)");
        /// <summary>
        /// Returns -1 for a missing file, no Port line or an overflowing number, as in
        /// ClassicStarter.
        /// </summary>
        public static int ReadPort(string dir)
        {
            try { Match m = PortRx.Match(Decode(dir)); return m.Success ? int.Parse(m.Groups[1].Value) : -1; }
            catch { return -1; }
        }
        // Sets the port ONLY when currently `from`, replacing the digits in the decoded text
        // and writing the re-encoded file back.
        private static bool SetPort(string dir, int from, int to)
        {
            try
            {
                // The new digits replace the old ones with the rest of the text around them, so a
                // port with a different number of digits would move later bytes. Start only calls
                // it with two five-digit ports, 31010 to 34010.
                string f = Decode(dir);
                Match m = PortRx.Match(f);
                if (!m.Success) return false;
                int cur = int.Parse(m.Groups[1].Value);
                if (cur == to) return true;
                if (cur != from) return false;
                Group digits = m.Groups[1];
                File.WriteAllBytes(Path.Combine(dir, INI), Xor(Latin1.GetBytes(f.Substring(0, digits.Index) + to + f.Substring(digits.Index + digits.Length))));
                // Decoded again to confirm that the write took effect.
                return ReadPort(dir) == to;
            }
            catch { return false; }
        }

        private static bool Has(string dir, string f) { try { return File.Exists(Path.Combine(dir, f)); } catch { return false; } }
        private static bool HasGame(string dir) { return Has(dir, "SOLData.pak") || Has(dir, INI) || Has(dir, GAME); }
        private static bool Blank(string dir) { try { return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || Directory.GetFileSystemEntries(dir).Length == 0; } catch { return false; } }

        /// <summary>
        /// Unlike ClassicStarter.Kind, this method never returns "legacy". A Legacy folder with
        /// port 31010 comes out as "classic", and other Legacy folders as "other-game" or
        /// "not-game".
        /// </summary>
        public string Kind(string dir)
        {
            if (Has(dir, CLASSIC_MARK)) return "classic"; // own Classic (marker wins over exe-state)
            if (Has(dir, Mark))
                return !Has(dir, CLASSIC_EXE) || ReadPort(dir) == LOGIN_PORT ? "yaksa" : "classic";
            // With no game files and no marker, Blank decides between "empty" and "not-game".
            if (!HasGame(dir)) return Blank(dir) ? "empty" : "not-game";
            int port = ReadPort(dir);
            if (port == LOGIN_PORT) return "yaksa";
            if (port == CLASSIC_PORT || port == CLASSIC_PVP_PORT) return "classic"; // Classic login/PVP
            if (port == GMTEST_PORT) return "other-game"; // exclusive GM-test port
            // Unreadable port: exactly one of the two executables decides the label, otherwise
            // "other-game".
            if (port < 0)
            {
                bool haveClassicExe = Has(dir, CLASSIC_EXE), haveOwnExe = Has(dir, OWN_EXE);
                if (haveOwnExe && !haveClassicExe) return "yaksa";   // marker lost
                if (haveClassicExe && !haveOwnExe) return "classic"; // marker lost / legacy Classic install
            }
            return "other-game";
        }

        /// <summary>
        /// Start depends on this for its first check, so the result follows every rule in Kind.
        /// </summary>
        public bool IsYaksa(string dir) { return Kind(dir) == "yaksa"; }

        public string DefaultTarget() { return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), Folder); }

        // Validates and (first time) claims `dir`. Throws with a Thai reason when the target
        // (or any existing folder) holds Classic / another server.
        public void Prepare(string dir)
        {
            string full = Path.GetFullPath(dir).TrimEnd('\\');
            string k = Directory.Exists(full) ? Kind(full) : "empty";
            // Because Kind never returns "legacy", Legacy folders are refused here as "classic" or
            // "other-game".
            if (k == "classic" || k == "other-game") throw new Exception("โฟลเดอร์นี้มีเกมของเซิร์ฟอื่นอยู่แล้ว\n  " + full + "\nกรุณาเลือกโฟลเดอร์อื่น");
            if (k == "not-game") throw new Exception("โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว\n  " + full + "\nกรุณาเลือกโฟลเดอร์ว่าง");
            if (k == "yaksa") return; // already ours
            Directory.CreateDirectory(full);
            // The marker text starts with NAME. Kind checks only that the file exists.
            File.WriteAllText(Path.Combine(full, Mark), NAME + " install folder " + DateTime.Now.ToString("s"));
        }

        public bool Start(string dir, string token, bool viaWeb, out string error)
        {
            error = null;
            // Any label other than "yaksa" is refused, including "empty", before any file is
            // checked.
            if (!IsYaksa(dir)) { error = "โฟลเดอร์นี้ไม่ใช่โฟลเดอร์เกม " + SHOWN + "\nกด F5 เพื่อติดตั้งเกมในโฟลเดอร์ของเซิร์ฟนี้"; return false; }
            string exe = Path.Combine(dir, GAME);
            if (!File.Exists(exe)) { error = "ไม่พบไฟล์เกม 3KGame.exe\nกด F5 เพื่อตรวจไฟล์ใหม่"; return false; }
            int port = ReadPort(dir);
            // Only the Classic login port is rewritten. A marked folder left on 33010 is not
            // changed and fails the check below.
            if (port == CLASSIC_PORT && !SetPort(dir, CLASSIC_PORT, LOGIN_PORT))
            {
                error = "ตั้งค่าเกมไปเซิฟ PVP ไม่ได้ (เขียนไฟล์ server.ini ไม่ได้)\nลองเปิดตัวเปิดเกมด้วยสิทธิ์ผู้ดูแลระบบ (Run as administrator)";
                return false;
            }
            // Read again after a possible rewrite. Anything except 34010, including -1, blocks the
            // launch.
            port = ReadPort(dir);
            if (port != LOGIN_PORT)
            {
                error = "ไฟล์ server.ini ของเกมไม่ถูกต้อง (" + (port < 0 ? "อ่านไม่ได้" : "Port " + port) + ")\nกด F5 เพื่อตรวจไฟล์เกมใหม่ แล้วลองอีกครั้ง";
                return false;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false };
                psi.EnvironmentVariables["K3S"] = token;
                // The game is given the Yaksa server name through K3SRV. The other starters remove
                // this variable. K3PATH is set only for a web launch, as the other starters do.
                psi.EnvironmentVariables["K3SRV"] = "yaksa";
                if (viaWeb) psi.EnvironmentVariables["K3PATH"] = "web"; else psi.EnvironmentVariables.Remove("K3PATH");
                // A null process and an exception both give an error. Unlike the other starters,
                // no voice helper is started here.
                if (Spawn(psi) == null) { error = "เปิดเกมไม่ได้"; return false; }
                return true;
            }
            catch (Exception ex) { error = "เปิดเกมไม่ได้: " + ex.Message; return false; }
        }
        // Injection point: production starts the genuine game; tests swap in a fake process.
        internal static Func<ProcessStartInfo, Process> Spawn = Process.Start;
    }


    // 3K LEGACY — detects/prepares its folder and starts the game with the launch token in
    // K3S, like Classic/Yaksa (kind "legacy").
    public sealed class LegacyStarter : IGameStarter
    {
        /// <summary>
        /// ID is both the label Kind returns for this server and the value Prepare and Start
        /// accept.
        /// </summary>
        public const string ID = "legacy";
        public const string NAME = "3K LEGACY";
        /// <summary>
        /// Same number as ClassicStarter.LOGIN_PORT. Kind also needs SERVER_IP to match before it
        /// accepts an unmarked folder.
        /// </summary>
        public const int LOGIN_PORT = 31010;
        public const string FOLDER = "3K-Legacy";
        public const string MARK = "3K-Legacy.install";
        public const string GAME = "3KGame.exe";
        public const string VOICE = "k3voice.exe";
        /// <summary>
        /// Compared with the first Ip= value in server.ini by Kind and Start.
        /// </summary>
        public const string SERVER_IP = "203.0.113.79";
        public const string TUNNEL_HOST = "legacy-t.server.example";
        private const string INI = "server.ini";
        private readonly ServerProfile profile;
        public LegacyStarter(ServerProfile profile) { this.profile = profile; }
        private string Mark { get { return profile == null || string.IsNullOrEmpty(profile.InstallMark) ? MARK : profile.InstallMark; } }
        private string Folder { get { return profile == null || string.IsNullOrEmpty(profile.FolderName) ? FOLDER : profile.FolderName; } }
        /// <summary>
        /// Same rule as ClassicStarter.GameName: only a bare "*.exe" file name from the profile is
        /// used, otherwise GAME.
        /// </summary>
        private string GameName
        {
            get
            {
                string exe = profile == null ? null : profile.GameExe;
                if (string.IsNullOrEmpty(exe) || exe.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0 ||
                    !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || exe.Trim() != exe) return GAME;
                return exe;
            }
        }

        /// <summary>
        /// The same repeating XOR codec as the other starters, with its own copy of the key.
        /// </summary>
        private static readonly byte[] KEY = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly Regex PortRx = new Regex(@"(?im)^[ \t]*Port[ \t]*=[ \t]*(\d+)");
        private static readonly Regex IpRx = new Regex(@"(?im)^[ \t]*Ip[ \t]*=[ \t]*([^\r\n \t]+)");
        private static byte[] Xor(byte[] b)
        {
            byte[] o = new byte[b.Length];
            for (int i = 0; i < b.Length; i++) o[i] = (byte)(b[i] ^ KEY[i % KEY.Length]);
            return o;
        }
        // 64 KB read limit on the whole decode path: an oversized server.ini is rejected
        // before the Regex runs over it.
        private static string Decode(string dir)
        {
            string p = Path.Combine(dir, INI);
            // FileInfo.Length throws for a missing file, and a file over 65536 bytes throws here.
            // ReadPort and ReadIp catch both cases and return -1 or null.
            if (new FileInfo(p).Length > 65536L) throw new IOException("server.ini too big");
            return Latin1.GetString(Xor(File.ReadAllBytes(p)));
        }
        public static int ReadPort(string dir)
        {
            try { Match m = PortRx.Match(Decode(dir)); return m.Success ? int.Parse(m.Groups[1].Value) : -1; }
            catch { return -1; }
        }
        /// <summary>
        /// Null covers a missing file, a file that is too large, no Ip line and any read error.
        /// </summary>
        public static string ReadIp(string dir)
        {
            try { Match m = IpRx.Match(Decode(dir)); return m.Success ? m.Groups[1].Value.Trim() : null; }
            catch { return null; }
        }
        private static bool Has(string dir, string f) { try { return File.Exists(Path.Combine(dir, f)); } catch { return false; } }
        private static bool HasGame(string dir) { return Has(dir, "SOLData.pak") || Has(dir, INI) || Has(dir, GAME); }
        private static bool Blank(string dir) { try { return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) || Directory.GetFileSystemEntries(dir).Length == 0; } catch { return false; } }

        // Sibling-server install folders must never classify as Legacy (prepare-claim would
        // force-mark them): a foreign marker always makes the folder "other-game".
        private static readonly string[] FOREIGN_MARKS = new string[] { ClassicStarter.MARK, YaksaStarter.MARK };
        public string Kind(string dir)
        {
            // A null, empty or missing folder is "empty". A path that makes Directory.Exists throw
            // is reported as "not-game" so callers still get a label.
            try { if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "empty"; }
            catch { return "not-game"; } // hostile folder string: never throw, still routes to F5 recovery
            foreach (string m in FOREIGN_MARKS) if (Has(dir, m)) return "other-game";
            // A folder with neither this marker nor game files is decided by Blank, as in the
            // other starters.
            bool owned = Has(dir, Mark), game = HasGame(dir);
            if (!owned && !game) return Blank(dir) ? "empty" : "not-game";
            string ip = ReadIp(dir);
            if (owned)
            {
                // A marked folder is accepted when Ip= matches SERVER_IP or cannot be read (null).
                // A different IP makes it "other-game".
                if (ip != null && ip != SERVER_IP) return "other-game";
                return ID;
            }
            // An unmarked folder must match both SERVER_IP and port 31010. For example, the right
            // IP with Port=34010 gives "other-game".
            if (ip == SERVER_IP && ReadPort(dir) == LOGIN_PORT) return ID;
            return "other-game";
        }

        public string DefaultTarget() { return Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), Folder); }
        public void Prepare(string dir)
        {
            string full = Path.GetFullPath(dir).TrimEnd('\\');
            // A folder that does not exist counts as "empty" and is created and marked below.
            string k = Directory.Exists(full) ? Kind(full) : "empty";
            if (k == "other-game") throw new Exception("โฟลเดอร์นี้มีเกมของเซิร์ฟอื่นอยู่แล้ว\n  " + full + "\nกรุณาเลือกโฟลเดอร์อื่น");
            if (k == "not-game") throw new Exception("โฟลเดอร์นี้มีไฟล์อื่นอยู่แล้ว\n  " + full + "\nกรุณาเลือกโฟลเดอร์ว่าง");
            // An accepted folder is not written to, so an unmarked Legacy folder stays unmarked.
            if (k == ID) return;
            Directory.CreateDirectory(full);
            File.WriteAllText(Path.Combine(full, Mark), NAME + " install folder " + DateTime.Now.ToString("s"));
        }

        public bool Start(string dir, string token, bool viaWeb, out string error)
        {
            error = null;
            // Every label but ID is refused, including "empty".
            if (Kind(dir) != ID) { error = "โฟลเดอร์นี้ไม่ใช่โฟลเดอร์เกม " + NAME + "\nกด F5 เพื่อตรวจไฟล์ใหม่ หรือเลือกโฟลเดอร์เกมใหม่ในเมนู จัดการเกม"; return false; }
            string exe = Path.Combine(dir, GameName);
            if (!File.Exists(exe)) { error = "ไม่พบไฟล์เกม " + GameName + "\nกด F5 เพื่อตรวจไฟล์ใหม่"; return false; }
            string ip = ReadIp(dir);
            // Start checks the IP again, not the port. A null IP (unreadable or absent) does not
            // block the launch.
            if (ip != null && ip != SERVER_IP) { error = "ไฟล์ server.ini ของเกมไม่ได้ชี้ไปเซิร์ฟ " + NAME + "\nกด F5 เพื่อตรวจไฟล์เกมใหม่ แล้วลองอีกครั้ง"; return false; }
            Process proc;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false };
                psi.EnvironmentVariables["K3S"] = token;
                psi.EnvironmentVariables.Remove("K3SRV"); // belt & braces: the game override is yaksa-only
                if (viaWeb) psi.EnvironmentVariables["K3PATH"] = "web"; else psi.EnvironmentVariables.Remove("K3PATH");
                // The environment is built as in ClassicStarter: K3S holds the token, K3SRV is
                // removed, and K3PATH is set only for a web launch.
                proc = Spawn(psi);
            }
            catch (Exception ex) { error = "เปิดเกมไม่ได้: " + ex.Message; return false; }
            if (proc == null) { error = "เปิดเกมไม่ได้"; return false; }
            // The voice helper runs only after a successful spawn and only when the profile
            // enables it.
            if (profile != null && profile.Voice) StartVoice(dir, proc);
            return true;
        }

        /// <summary>
        /// Same behaviour as ClassicStarter.StartVoice: the game's id is passed as "--pid N", and a
        /// missing helper or any error is ignored.
        /// </summary>
        private static void StartVoice(string dir, Process game)
        {
            try
            {
                string helper = Path.Combine(dir, VOICE);
                if (game == null || !File.Exists(helper)) return;
                Spawn(new ProcessStartInfo(helper, "--pid " + game.Id) { WorkingDirectory = dir, UseShellExecute = false });
            }
            catch { }
        }
        /// <summary>
        /// Static and used for both the game and the voice helper. Replacing it affects every
        /// LegacyStarter but not the other starters' own Spawn fields.
        /// </summary>
        internal static Func<ProcessStartInfo, Process> Spawn = Process.Start;
    }
}
