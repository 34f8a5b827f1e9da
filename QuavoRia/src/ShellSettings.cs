using System;
using System.Collections.Generic;
using System.IO;

namespace QuavoRia
{
    /// <summary>
    /// launcher3k.ini: one key=value a line, in the format of the old launcher.ini (keys trimmed
    /// and compared without case, the first match wins, the value is everything after the first
    /// '='). Every Set rewrites the whole file through launcher3k.ini.tmp, then replaces it.
    /// </summary>
    sealed class ShellSettings
    {
        public readonly string FilePath;
        // The last failed write, "" while every write worked. It is never cleared, so one check
        // after a run of writes sees any failure.
        public string LastError = "";

        public ShellSettings(string path) { FilePath = path; }

        public string Get(string key, string def)
        {
            try
            {
                if (File.Exists(FilePath)) foreach (string line in File.ReadAllLines(FilePath))
                {
                    string t = line.Trim(); int i = t.IndexOf('=');
                    if (i > 0 && string.Equals(t.Substring(0, i).Trim(), key, StringComparison.OrdinalIgnoreCase)) return t.Substring(i + 1).Trim();
                }
            }
            catch { }
            return def;
        }

        public void Set(string key, string value)
        {
            try
            {
                var lines = new List<string>(File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0]);
                bool done = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    string t = lines[i].Trim(); int eq = t.IndexOf('=');
                    if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first occurrence is replaced in place, later duplicates are removed.
                        if (!done) { lines[i] = key + "=" + value; done = true; } else { lines.RemoveAt(i); i--; }
                    }
                }
                if (!done) lines.Add(key + "=" + value);
                string tmp = FilePath + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray());
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch (Exception ex) { LastError = key + ": " + ex.Message; }
        }
    }
}
