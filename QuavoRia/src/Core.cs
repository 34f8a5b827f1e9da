/*
 * Defines data shapes for news entries and per-server launcher profiles, a rule that bounds an
 * online-count value to 0..500, and empty hook methods. Calls to the FontSim methods are compiled
 * away unless the caller defines one of the listed symbols.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO.Compression;
using System.Media;
using System.Net.Security;
using System.Security.Cryptography;

namespace QuavoRia
{
    public class NewsItem
    {
        public string title { get; set; }
        public string date { get; set; }
        public string url { get; set; }
        public string tag { get; set; }
    }

    /// <summary>
    /// Every member is a public mutable field. Decode and Token are delegates, so each profile
    /// supplies its own behaviour, set by whoever builds it.
    /// </summary>
    public class ServerProfile
    {
        public string Id;
        public string Title;
        public string Short;
        public string FolderName;
        public string InstallMark;
        public string UserAgent;
        public string ApiPath;
        public string MaintFile;
        public string StatusFile;
        public string MaintGmFile;
        public string TunnelPath;
        public int LoginPort;
        public int[] ProbePorts;
        public string ReportTag;
        public byte[] EncBase;
        public byte[][] EncMirrors;
        public bool Voice;
        public IGameStarter Starter;
        public Func<byte[], string> Decode;
        public byte[] EncManifest;
        public byte[] EncPatch;
        public Func<string> Token;
        public string GameExe;
        public bool LauncherChannel;
        public string DonateUrl;
        public string TunnelHost;
    }

    public static class OnlineAddRule
    {
        public const int MAX = 500;
        /// <summary>
        /// Bounds to 0..MAX inclusive. For example, -3 gives 0, 742 gives 500 and 17 stays 17.
        /// </summary>
        public static int Clamp(int n)
        {
            if (n < 0) return 0;
            if (n > MAX) return MAX;
            return n;
        }
        /// <summary>
        /// Only a boxed double is accepted, so a boxed int such as 5 returns 0. For example, 12.0
        /// gives 12, 0 or -4.0 gives 0, and 900.0 gives 500.
        /// </summary>
        public static int Read(object v)
        {
            if (!(v is double)) return 0;
            double d = (double)v;
            if (double.IsNaN(d) || double.IsInfinity(d)) return 0;
            // A fractional value such as 2.5 yields 0 rather than being truncated to 2.
            if (d != Math.Floor(d)) return 0;
            if (d <= 0) return 0;
            if (d >= MAX) return MAX;
            return (int)d;
        }
    }

    public static class FontSim
    {
        /// <summary>
        /// The body is empty. Because of the Conditional attributes, the call and its argument
        /// evaluation are dropped unless the caller defines at least one of these symbols.
        /// </summary>
        [System.Diagnostics.Conditional("K3_FAKE")]
        [System.Diagnostics.Conditional("K3_HARNESS")]
        [System.Diagnostics.Conditional("K3_FONTSIM")]
        public static void Open(string name) { }
        [System.Diagnostics.Conditional("K3_FAKE")]
        [System.Diagnostics.Conditional("K3_HARNESS")]
        [System.Diagnostics.Conditional("K3_FONTSIM")]
        public static void Use(string familyName) { }
        [System.Diagnostics.Conditional("K3_FAKE")]
        [System.Diagnostics.Conditional("K3_HARNESS")]
        [System.Diagnostics.Conditional("K3_FONTSIM")]
        public static void SysFont(string what) { }
        /// <summary>
        /// The attributes are listed in a different order, which changes nothing.
        /// </summary>
        [System.Diagnostics.Conditional("K3_FONTSIM")]
        [System.Diagnostics.Conditional("K3_HARNESS")]
        [System.Diagnostics.Conditional("K3_FAKE")]
        public static void Window(bool safeMode) { }
    }
}
