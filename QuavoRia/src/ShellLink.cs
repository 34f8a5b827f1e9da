using System;
using System.IO;
using System.Text;

namespace QuavoRia
{
    /// <summary>
    /// Desktop shortcuts (.lnk) read and written directly in the Shell Link binary format
    /// (MS-SHLLINK): the 76-byte header, a LinkInfo with the local path (ANSI and Unicode) and
    /// the name and working folder as StringData. No ID list is written; the shell resolves the
    /// target from the LinkInfo.
    /// </summary>
    static class ShellLink
    {
        static readonly Guid CLSID = new Guid("00021401-0000-0000-C000-000000000046");
        const int HasIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, IsUnicode = 0x80;

        public static void Write(string lnk, string target, string workDir, string description)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0x4C); w.Write(CLSID.ToByteArray());
            w.Write(HasLinkInfo | HasName | HasWorkingDir | IsUnicode);
            w.Write(0);                                   // file attributes
            w.Write(new byte[24]);                        // creation, access and write times
            w.Write(0); w.Write(0);                       // file size, icon index
            w.Write(1);                                   // SW_SHOWNORMAL
            w.Write(new byte[12]);                        // hot key, reserved

            // LinkInfo: header 0x24 (with the Unicode offsets), VolumeID of a fixed drive with an
            // empty label, then the base path and an empty suffix, ANSI and Unicode.
            byte[] volume = { 0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0 };
            byte[] ansi = Terminated(Encoding.Default.GetBytes(target), 1), uni = Terminated(Encoding.Unicode.GetBytes(target), 2);
            int volAt = 0x24, pathAt = volAt + volume.Length, sufAt = pathAt + ansi.Length, uniAt = sufAt + 1, uniSufAt = uniAt + uni.Length;
            w.Write(uniSufAt + 2); w.Write(0x24); w.Write(1);
            w.Write(volAt); w.Write(pathAt); w.Write(0); w.Write(sufAt); w.Write(uniAt); w.Write(uniSufAt);
            w.Write(volume); w.Write(ansi); w.Write((byte)0); w.Write(uni); w.Write((short)0);

            foreach (string s in new[] { description ?? "", workDir ?? "" })
            {
                w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s));
            }
            w.Write(0);                                   // terminal block
            File.WriteAllBytes(lnk, ms.ToArray());
        }

        // The target path, or null when the file is no shell link or holds no local path.
        public static string ReadTarget(string lnk)
        {
            try
            {
                byte[] b = File.ReadAllBytes(lnk);
                if (BitConverter.ToInt32(b, 0) != 0x4C || new Guid(Sub(b, 4, 16)) != CLSID) return null;
                int flags = BitConverter.ToInt32(b, 20);
                int at = 0x4C;
                if ((flags & HasIdList) != 0) at += 2 + BitConverter.ToUInt16(b, at);
                if ((flags & HasLinkInfo) == 0 || (BitConverter.ToInt32(b, at + 8) & 1) == 0) return null;
                int head = BitConverter.ToInt32(b, at + 4);
                if (head >= 0x24 && BitConverter.ToInt32(b, at + 28) > 0)
                    return Str(b, at + BitConverter.ToInt32(b, at + 28), true) + Str(b, at + BitConverter.ToInt32(b, at + 32), true);
                return Str(b, at + BitConverter.ToInt32(b, at + 16), false) + Str(b, at + BitConverter.ToInt32(b, at + 24), false);
            }
            catch { return null; }
        }

        static byte[] Terminated(byte[] s, int n) { byte[] r = new byte[s.Length + n]; Buffer.BlockCopy(s, 0, r, 0, s.Length); return r; }
        static byte[] Sub(byte[] b, int at, int n) { byte[] r = new byte[n]; Buffer.BlockCopy(b, at, r, 0, n); return r; }

        // A zero-terminated string, UTF-16 or in the ANSI code page.
        static string Str(byte[] b, int at, bool unicode)
        {
            int end = at;
            if (unicode) { while (b[end] != 0 || b[end + 1] != 0) end += 2; return Encoding.Unicode.GetString(b, at, end - at); }
            while (b[end] != 0) end++;
            return Encoding.Default.GetString(b, at, end - at);
        }
    }
}
