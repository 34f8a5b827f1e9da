/*
 * Gives a player who declines the new launcher a working copy of the old one. AskSwitch puts the
 * question. HandToOld then derives the keep channel address from the Classic profile's default
 * base and checks that channel's manifest over HTTP before writing anything. It extracts the
 * embedded old exe, accepts it only by its SHA-256 and sets aside any different file of the same
 * name. It records the channel in the game's launcher.ini through IniSet and starts the exe. Undo
 * reverses this, removing the ini key only while it still names the keep channel and the exe only
 * when its hash matches.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Cache;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

namespace QuavoRia
{
    /// <summary>
    /// Keeps the old classic launcher usable: asks whether to switch to the new launcher, and if not,
    /// puts the embedded old launcher in place (verified by sha256), points it at the keep channel
    /// through launcher.ini and starts it. Undo removes both again.
    /// </summary>
    internal static class KeepOld
    {
        /// <summary>
        /// Both HandToOld and Undo work on the game folder combined with this name.
        /// </summary>
        public const string OLD_NAME = "3K-Classic-old.exe";
        public const string KEEP_DIR = "launcher_keep/";      // relative to the default base
        /// <summary>
        /// Key written into the game's launcher.ini, with the keep channel address as its value.
        /// </summary>
        public const string TESTKEY = "k3dbg";
        public const string YES_KEY = "swap.yes";
        /// <summary>
        /// KeepCheck rejects a keep manifest whose launcher version is above this: 31 fails, while
        /// 30 or no launcher object passes.
        /// </summary>
        public const int OLD_VERSION = 30;

        // -- the old launcher is embedded in this exe as a resource ---------------------------------
        private const string RES = "K3.OldClassic.exe";
        /// <summary>
        /// Compared as a string with Relocator.Sha256's result, both before reusing an existing
        /// file and after extracting the resource.
        /// </summary>
        private const string OLD_SHA = "17295e2a4e88a04c1889c0b0cd678524f127dbaac5ed2c8cd23da9c0f7648e9d";
        private const long OLD_SIZE = 1436672L;

        /// <summary>
        /// True only when the resource opens and its length equals OLD_SIZE; a missing resource or
        /// any exception gives false. Only the size is checked here, the hash is checked on
        /// extraction.
        /// </summary>
        public static bool Available()
        {
            // stream and length: the resource must be present in this assembly with the expected size
            try
            {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(RES))
                    return s != null && s.Length == OLD_SIZE;
            }
            catch { return false; }
        }

        private static string ExpectedSha()
        {
            return OLD_SHA; // fixed: the compiled hand never advances
        }

        /// <summary>
        /// Only the first button, mapped to DialogResult.Yes, returns true; the second button,
        /// closing the dialog or an exception all count as not now, so the old launcher stays the
        /// default. The game folder is appended to the question text.
        /// </summary>
        public static bool AskSwitch(string game, Action<string> say)
        {
            try
            {
                string text = "ตัวเปิดเกม 3K-Classic มีรุ่นใหม่แล้ว: \"3 ก๊ก เซิร์ฟเวอร์ไทย\" (เล่นได้ทั้ง 3K-Classic และ เซิฟ PVP)\n\nเปลี่ยนไปใช้ตัวเปิดเกมรุ่นใหม่เลยไหม?\n\n- เกมที่ติดตั้งไว้ใช้ต่อได้เลย ไม่ต้องโหลดเกมใหม่ ทางลัดเดิมยังใช้ได้\n- ถ้ากด \"ยังก่อน\" จะเปิดตัวเปิดเกมเดิมให้เล่นตามปกติ และจะถามอีกครั้งตอนเปิดครั้งหน้า\n\nโฟลเดอร์เกม: " + game;
                string caption = "3 ก๊ก เซิร์ฟเวอร์ไทย";
                DialogResult d = K3Dialog.Ask(null, text, caption, K3Icon.Question,
                    new string[] { "ใช้ตัวใหม่เลย", "ยังก่อน (ใช้ตัวเดิม)" },
                    new DialogResult[] { DialogResult.Yes, DialogResult.No }, 0);
                say("ASKED switch to the new launcher? -> " + (d == DialogResult.No ? "not now" : d == DialogResult.Yes ? "yes" : "closed (= not now)"));
                return d == DialogResult.Yes;
            }
            catch (Exception e)
            {
                say("question failed (" + e.GetType().Name + "): = not now (keep the old launcher)");
                return false;
            }
        }

        // the keep channel sits beside the default base's launcher/ folder
        private static string KeepBase()
        {
            try
            {
                // A throwaway EngineCore for the Classic profile is built only to read its
                // DefaultBase.
                string defaultBase = new EngineCore(Profiles.Classic(), "").DefaultBase;
                // A base ending in .../x/launcher/ loses its last 9 characters, "launcher/", and
                // gains KEEP_DIR, giving .../x/launcher_keep/. The match ignores case but the kept
                // prefix keeps its own. Any other base, or an exception, gives an empty string,
                // which callers treat as no keep channel.
                if (!defaultBase.EndsWith("/launcher/", StringComparison.OrdinalIgnoreCase)) return "";
                return defaultBase.Substring(0, defaultBase.Length - "launcher/".Length) + KEEP_DIR;
            }
            catch { return ""; }
        }

        // manifest over the keep channel: no-store, 2 MB cap. Only a keep manifest lets the hand
        // through: not-a-manifest, unreadable or an offered launcher version above the old one fail.
        private static string KeepCheck(string keep)
        {
            try
            {
                EngineCore host = new EngineCore(Profiles.Classic(), "");
                // The ticks value makes each URL unique, so no cache can answer with an older
                // manifest, on top of the NoCacheNoStore policy below.
                string url = keep + host.ManifestName + "?t=" + DateTime.UtcNow.Ticks;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 2500;        // a black-holing keep host must not stall the launcher
                req.ReadWriteTimeout = 2500;
                req.UserAgent = host.UserAgent;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                string body;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    body = K3.ReadText(resp, 2 * 1024 * 1024);
                // Surrounding whitespace and a leading byte order mark are stripped before
                // parsing; anything that is not a JSON object becomes null and fails the next
                // check.
                Dictionary<string, object> m = Json.Parse(body.Trim().TrimStart('\uFEFF')) as Dictionary<string, object>;
                // A manifest is recognised only by its files array.
                if (m == null || !(Json.Get(m, "files") is object[]))
                    return "the keep channel's manifest is not a manifest";
                // A missing or non-object launcher entry passes this check.
                Dictionary<string, object> lo = Json.Get(m, "launcher") as Dictionary<string, object>;
                if (lo != null && Json.Num(lo, "version") > OLD_VERSION)
                    return "the keep channel offers launcher version " + Json.Num(lo, "version")
                        + " (the old launcher would update itself)";
                return null; // a keep manifest
            }
            catch (WebException e) { return "the keep channel does not answer (" + K3.Clean(e) + ")"; }
            catch (Exception e) { return "the keep channel can not be read (" + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// Returns true whenever it finishes; I/O errors are not caught here but propagate to
        /// HandToOld or Undo.
        /// </summary>
        private static bool IniSet(string game, string key, string value, Func<string, bool> onlyIf)
        {
            // value null = remove the key; onlyIf limits which value may be touched
            string ini = Path.Combine(game, "launcher.ini");
            List<string> outLines = new List<string>();
            // seen marks that the first eligible key line was handled; changed decides whether the
            // file is written at all.
            bool seen = false, changed = false;
            if (File.Exists(ini))
            {
                foreach (string L in File.ReadAllLines(ini))
                {
                    string t = L.Trim();
                    int eq = t.IndexOf('=');
                    // A key line needs text before '='. The key is compared trimmed and
                    // case-insensitively, so " K3DBG = x" matches k3dbg.
                    if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        string v = t.Substring(eq + 1).Trim();
                        // Only the first key line that passes onlyIf is acted on; later duplicates
                        // and lines onlyIf rejects are copied unchanged. Example: with lines
                        // k3dbg=a and K3DBG=b and value c, the file becomes k3dbg=c and K3DBG=b.
                        if (seen || (onlyIf != null && !onlyIf(v))) { outLines.Add(L); continue; }
                        seen = true;
                        // Removing drops the line. An equal value keeps the original line with its
                        // spacing, and a different one is rewritten as key=value.
                        if (value == null) { changed = true; }
                        else if (v == value) { outLines.Add(L); }
                        else { outLines.Add(key + "=" + value); changed = true; }
                    }
                    else { outLines.Add(L); }
                }
            }
            // A key never found is appended when setting; removing a missing key changes nothing.
            if (!seen && value != null) { outLines.Add(key + "=" + value); changed = true; }
            // Without a change the file, even a missing one, is not written.
            if (!changed) return true;
            string tmp = ini + ".k3tmp";
            // New content goes to a side file first, CRLF-joined and UTF-8 without BOM; the old
            // file is deleted only after that write succeeds, then the side file is renamed into
            // place.
            File.WriteAllText(tmp, string.Join("\r\n", outLines.ToArray()) + "\r\n", new UTF8Encoding(false));
            if (File.Exists(ini)) File.Delete(ini);
            File.Move(tmp, ini);
            return true;
        }

        // why != null => false, and why says which condition failed
        public static bool HandToOld(string game, Action<string> say, out string why)
        {
            why = null;
            try
            {
                // Every network check runs before any file in the game folder is touched, so a
                // failing keep channel leaves the folder as it was.
                string keep = KeepBase();
                if (keep.Length == 0) { why = "no keep channel address"; return false; } // no fold, no hand
                // KeepCheck's message becomes the reason directly; null means the channel passed.
                why = KeepCheck(keep);
                if (why != null) return false;

                string oldExe = Path.Combine(game, OLD_NAME);
                string want = ExpectedSha();
                // Guards the digest length, 64 hex characters for SHA-256, before any hash
                // comparison.
                if (want.Length != 64) { why = "the old launcher is not available"; return false; }
                // An existing file is reused only when its hash matches. Otherwise the resource is
                // copied to a .k3tmp side file, whose hash is checked before it may replace
                // anything.
                if (!File.Exists(oldExe) || Relocator.Sha256(oldExe) != want)
                {
                    string tmp = oldExe + ".k3tmp";
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    using (Stream res = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(RES))
                    using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                        res.CopyTo(fs);
                    if (Relocator.Sha256(tmp) != want)
                    {
                        try { File.Delete(tmp); } catch { }
                        why = "the old launcher file is damaged"; return false;
                    }
                    // A mismatching file with the old name has attributes such as read-only
                    // cleared and is renamed with a local timestamp, year to seconds, plus .k3bak,
                    // so it is kept, not overwritten.
                    if (File.Exists(oldExe))
                    {   // never on top of a DIFFERENT exe
                        File.SetAttributes(oldExe, FileAttributes.Normal);
                        File.Move(oldExe, oldExe + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".k3bak");
                        say("a different 3K-Classic-old.exe was set aside (.k3bak)");
                    }
                    File.Move(tmp, oldExe);
                    say("old launcher put in place: " + oldExe + " (sha256 verified)");
                }
                else { say("old launcher already in place (sha256 verified)"); }

                // Written only after the exe is in place; with onlyIf null, any existing value of
                // the key is replaced by the keep address.
                IniSet(game, TESTKEY, keep, null);
                say("launcher.ini: the old launcher reads the keep channel (no launcher{} there: it does not update itself)");
                ProcessStartInfo si = new ProcessStartInfo(oldExe);
                si.WorkingDirectory = game; si.UseShellExecute = false;
                // Started without the shell and not waited on: the Process handle is disposed at
                // once and true is returned.
                using (Process.Start(si)) { }
                return true;
            }
            catch (Exception e) { why = e.GetType().Name + ": " + K3.Scrub(e.Message); return false; }
        }

        // removes our own markers; never a foreign file
        public static void Undo(string game, Action<string> say)
        {
            try
            {
                string keep = KeepBase();
                // Removes the key only when its value, with trailing slashes trimmed and one
                // added, equals the keep address, so .../launcher_keep and .../launcher_keep//
                // both match. A key pointing elsewhere is kept, and without a keep address the ini
                // is not touched.
                if (keep.Length > 0) IniSet(game, TESTKEY, null, v => string.Equals(v.TrimEnd('/') + "/", keep, StringComparison.OrdinalIgnoreCase));
                // our own exe only, ours by hash to the bit
                string oldExe = Path.Combine(game, OLD_NAME);
                string want = ExpectedSha();
                // Deleted only when its hash matches the embedded exe; a different file of that
                // name and any .k3bak copies are left alone.
                if (File.Exists(oldExe) && want.Length == 64 && Relocator.Sha256(oldExe) == want)
                {
                    File.SetAttributes(oldExe, FileAttributes.Normal);
                    File.Delete(oldExe);
                    say("the old launcher kept for 'not now' was removed");
                }
            }
            catch (Exception e) { say("clean-up of the old launcher failed: " + e.GetType().Name); }
        }
    }
}
