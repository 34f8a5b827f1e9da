/*
 * When the launcher runs from inside a game folder, this code decides whether to hand off to an
 * old launcher, copy itself to a home folder under local application data, or give up and report
 * why. Phase1 runs in the process started from the game folder: it finds the game folder, copies
 * and verifies the executable, writes relocated.* keys into the home launcher3k.ini, places a
 * shortcut and starts the copy. Phase2 runs in that copy: it reads the keys back, waits for the
 * first process and removes the stray file only if it still matches, then returns a one-time
 * notice. Failures land in the static Blocked* fields, which BlockedText turns into a message.
 * EnsureShortcut is a separate path that adds a desktop shortcut to the running file.
 */
namespace QuavoRia
{

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// A launcher started inside a game folder moves itself out, once: to 3KThai under the
// player's own profile folder (LOCALAPPDATA), and restarts from there. Files in the game
// folder (ddraw.dll and the like) can not be updated while the launcher runs next to them.
internal static class Relocator {
			public const string HOME_FOLDER = "3KThai";
			public const string SHORTCUT = "3 ก๊ก เซิร์ฟเวอร์ไทย.lnk";
			public const string HOME_EXE = "QuavoRia.exe";
			////////////////////////////////////////////////////////////////////
			public const string T_BLOCKED =
@"ย้ายรันเชอร์ไปไว้นอกโฟลเดอร์เกม แล้วเปิดใหม่";
			/// <summary>
			/// ENTRY_KEY and REFRESH_KEY each hold a '|'-separated list of executable paths,
			/// maintained by EntryRemember.
			/// </summary>
			public const string ENTRY_NAME = "3K-Classic.exe";
			public const string ENTRY_KEY = "entry.classic";
			public const string REFRESH_KEY = "entry.refresh";
			public const string T_OLD_UNAVAILABLE = "ตอนนี้เปิดตัวเปิดเกมเดิมไม่ได้ จึงเปิดตัวเปิดเกมรุ่นใหม่ให้ใช้ครั้งนี้ก่อน\nครั้งหน้าจะถามอีกครั้ง";
			public const string T_ENTRY_STAYS = "ตัวเปิดเกมทำงานจากโฟลเดอร์เกมตามเดิม";
			////////////////////////////////////////////////////////////////////
			public static bool SaidYes;
			public static bool OldUnavailableNotice;
			public static bool BlockedEntry;
			/// <summary>
			/// Every Say line is appended here and nowhere else, so this list is the only record of
			/// what Phase1, Phase2 and the shortcut code decided.
			/// </summary>
			public static readonly List<string> Log = new List<string>();
			public static string BlockedGameDir = "";
			public static string BlockedWhy = "";

			/// <summary>
			/// Phase1 returns these. OldLauncher means the old launcher was started instead and
			/// nothing was copied.
			/// </summary>
			public enum Outcome : int {
				NotNeeded = 0,
				Relocated = 1,
				Blocked = 2,
				OldLauncher = 3,
			}

			private static void Say(string s) {
				Log.Add(s);
			}

			// Any game folder of any known server, not only 3KGame.exe.
			public static bool IsGameFolder(string dir, ServerProfile[] profiles) {
				try {
					if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
					foreach (string name in new[] { "3KGame.exe", "SOLData.pak" }) {
						if (File.Exists(Path.Combine(dir, name))) return true;
					}
					foreach (string mark in K3.InstallMarks) {
						if (File.Exists(Path.Combine(dir, mark))) return true;
					}
					foreach (ServerProfile profile in profiles) {
						string kind = profile.Starter.Kind(dir);
						if (kind != "empty" && kind != "not-game") return true;
					}
				} catch {
				}
				return false;
			}

			/// <summary>
			/// Walks from the resolved path up through each parent and returns the innermost
			/// qualifying folder. For example, from C:\Games\3K\tools, if only C:\Games\3K holds
			/// 3KGame.exe, the result is C:\Games\3K. It returns null when no ancestor qualifies or
			/// on any exception.
			/// </summary>
			public static string GameFolderOf(string dir, ServerProfile[] profiles) {
				try {
					for (DirectoryInfo d = new DirectoryInfo(K3.RealPath(dir)); d != null; d = d.Parent) {
						if (IsGameFolder(d.FullName, profiles)) return d.FullName;
					}
				} catch {
				}
				return null;
			}

			/// <summary>
			/// Returns 64 lowercase hex characters. FileShare.Delete lets hashing proceed while
			/// another process holds the file open for deletion. Exceptions are not caught here, so
			/// callers must handle them.
			/// </summary>
			public static string Sha256(string file) {
				using (SHA256 sha = SHA256.Create())
				using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
					StringBuilder sb = new StringBuilder();
					foreach (byte x in sha.ComputeHash(fs)) sb.Append(x.ToString("x2"));
					return sb.ToString();
				}
			}

			/// <summary>
			/// A file is unified when it is byte-identical to the running executable; the length
			/// check runs first so files of a different size are never hashed. Otherwise it needs
			/// an assembly name equal to ours or starting with QuavoRia, plus the same non-empty
			/// ProductName. A non-.NET file makes GetAssemblyName throw, which gives false.
			/// </summary>
			public static bool IsUnified(string file) {
				try {
					if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;
					string self = K3.SelfExe;
					if (new FileInfo(file).Length == new FileInfo(self).Length && Sha256(file) == Sha256(self)) return true;
					string ownName = Assembly.GetExecutingAssembly().GetName().Name;
					string otherName = AssemblyName.GetAssemblyName(file).Name;
					if (!string.Equals(ownName, otherName, StringComparison.Ordinal) && !otherName.StartsWith("QuavoRia", StringComparison.Ordinal)) return false;
					string ownProduct = FileVersionInfo.GetVersionInfo(self).ProductName ?? "";
					string otherProduct = FileVersionInfo.GetVersionInfo(file).ProductName ?? "";
					return ownProduct.Length > 0 && ownProduct == otherProduct;
				} catch {
					return false;
				}
			}

			/// <summary>
			/// An entry point is any .exe whose name does not start with QuavoRia and for which
			/// K3.RelationReal between its directory and the game folder returns 1.
			/// </summary>
			public static bool IsEntryPoint(string exe, string game) {
				try {
					if (string.IsNullOrEmpty(exe) || string.IsNullOrEmpty(game)) return false;
					string name = Path.GetFileName(exe) ?? "";
					if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.StartsWith("QuavoRia", StringComparison.OrdinalIgnoreCase)) return false;
					return K3.RelationReal(Path.GetDirectoryName(exe) ?? "", game) == 1;
				} catch {
					return false;
				}
			}

			/// <summary>
			/// Empty pieces from the split are skipped, so an unset key gives false.
			/// </summary>
			private static bool EntryKnown(ShellSettings cfg, string exe) {
				foreach (string known in cfg.Get(ENTRY_KEY, "").Split('|')) {
					if (known.Length > 0 && K3.Relation(known, exe) == 1) return true;
				}
				return false;
			}

			private static void EntryRemember(ShellSettings cfg, string exe) {
				EntryRemember(cfg, exe, ENTRY_KEY);
			}

			/// <summary>
			/// Rebuilds the list without any entry matching exe, appends exe as the newest, then
			/// drops from the front so at most 8 remain. With 8 stored and a new path, the list
			/// reaches 9 and the oldest is removed. The key is written only when the joined text
			/// changes.
			/// </summary>
			private static void EntryRemember(ShellSettings cfg, string exe, string key) {
				List<string> list = new List<string>();
				foreach (string known in cfg.Get(key, "").Split('|')) {
					if (known.Length > 0 && known.IndexOf('|') < 0 && K3.Relation(known, exe) != 1) list.Add(known);
				}
				list.Add(exe);
				while (list.Count > 8) list.RemoveAt(0);
				string joined = string.Join("|", list.ToArray());
				if (cfg.Get(key, "") != joined) cfg.Set(key, joined);
			}

			private static Version FileVer(string file) {
				try {
					FileVersionInfo v = FileVersionInfo.GetVersionInfo(file);
					return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
				} catch {
					return new Version(0, 0, 0, 0);
				}
			}

			private static string HomeBase() {
				try {
					return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? "";
				} catch {
					return "";
				}
			}

			private static string Desktop() {
				try {
					return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) ?? "";
				} catch {
					return "";
				}
			}

			/// <summary>
			/// Returns an empty string when local application data is unavailable; Phase1 treats
			/// that as a block reason.
			/// </summary>
			public static string HomeDir() {
				string home = HomeBase();
				return home.Length != 0 ? Path.Combine(home, HOME_FOLDER) : "";
			}

			/// <summary>
			/// Everything after the game-folder lookup runs inside one try, so any exception
			/// becomes a Block outcome carrying the exception type and scrubbed message.
			/// </summary>
			public static Outcome Phase1(ServerProfile[] profiles) {
				string self = K3.SelfExe;
				string selfDir = Path.GetDirectoryName(self) ?? "";
				string game = GameFolderOf(selfDir, profiles);
				if (game == null) return Outcome.NotNeeded;
				Say("the launcher was started inside a game folder: " + game);
				bool oldFailed = false;
				try {
					// The switch question is asked only when all four hold: this file is an entry
					// point, KeepOld is available, the folder is the classic main kind, and no
					// earlier acceptance is recorded.
					if (IsEntryPoint(self, game) && KeepOld.Available() && IsClassicMain(game, profiles) && !SaidYesBefore(self, selfDir)) {
						if (KeepOld.AskSwitch(game, Say)) {
							SaidYes = true;
						} else {
							string why;
							// After a decline, the old launcher is tried first. If it cannot
							// start, this run relocates anyway, and oldFailed keeps the entry out
							// of ENTRY_KEY so the question is asked again next time.
							if (KeepOld.HandToOld(game, Say, out why)) {
								Say("OLD LAUNCHER started (the player said 'not now'; asked again next time)");
								return Outcome.OldLauncher;
							}
							Say("the old launcher can not run safely now (" + why + "): the new launcher runs THIS time, the question comes again next time");
							oldFailed = true;
							OldUnavailableNotice = true;
						}
					}
					string home = HomeDir();
					if (home.Length == 0) return Block(game, "ไม่พบโฟลเดอร์ข้อมูลของผู้ใช้ (LOCALAPPDATA)");
					// Only the parent must already exist; the home folder itself is created below.
					string homeParent = Path.GetDirectoryName(home.TrimEnd('\\'));
					if (string.IsNullOrEmpty(homeParent) || !Directory.Exists(homeParent)) return Block(game, "ใช้โฟลเดอร์ข้อมูลของผู้ใช้ไม่ได้");
					string homeReal = K3.RealPath(home);
					// The target is rejected if it lies in a game folder or relates to the game or
					// launcher folder. The check runs before CreateDirectory so nothing is created
					// inside a game tree. It repeats afterwards on the real path of the folder
					// that now exists.
					if (GameFolderOf(homeReal, profiles) != null || K3.RelationReal(home, game) != 0 || K3.RelationReal(home, selfDir) != 0)
						return Block(game, "โฟลเดอร์ที่จะย้ายไปอยู่ในโฟลเดอร์เกม");
					Directory.CreateDirectory(home);
					if (GameFolderOf(K3.RealPath(home), profiles) != null) return Block(game, "โฟลเดอร์ที่จะย้ายไปอยู่ในโฟลเดอร์เกม");

					string homeExe = Path.Combine(home, HOME_EXE);
					string sha = Sha256(self);
					// Handoff is consulted only when a home copy exists. A positive build number
					// that differs from OwnBuild forces replacement below.
					int handoffBuild = File.Exists(homeExe) ? SelfUpdate.Handoff(homeExe, Path.Combine(home, "launcher3k.ini"), Say) : 0;
					bool copy = true;
					if (File.Exists(homeExe)) {
						if (Sha256(homeExe) == sha) {
							copy = false;
							Say("the home copy is already this launcher");
						} else if (handoffBuild > 0 && handoffBuild != SelfUpdate.OwnBuild) {
							Say("the home copy (build " + handoffBuild + ") never reached its window and kept no previous build: replaced by this launcher (build " + SelfUpdate.OwnBuild + ")");
						} else if (IsUnified(homeExe) && FileVer(homeExe) > FileVer(self)) {
							copy = false;
							Say("the home copy is newer (" + FileVer(homeExe) + " > " + FileVer(self) + "): kept");
						} else {
							Say("the home copy is replaced (" + FileVer(homeExe) + " -> " + FileVer(self) + ")");
						}
					}
					if (copy) {
						// The copy goes to a ".new" file and its hash is checked before the old
						// file is deleted. A partial copy therefore never replaces an existing
						// home executable. Clearing attributes removes read-only, which would
						// otherwise make Delete fail.
						string tmp = homeExe + ".new";
						File.Copy(self, tmp, true);
						if (Sha256(tmp) != sha) {
							try { File.Delete(tmp); } catch { }
							return Block(game, "คัดลอกไฟล์ไม่สมบูรณ์");
						}
						try {
							if (File.Exists(homeExe)) {
								File.SetAttributes(homeExe, FileAttributes.Normal);
								File.Delete(homeExe);
							}
						} catch {
							try { File.Delete(tmp); } catch { }
							return Block(game, "ไฟล์ตัวเปิดเกมในโฟลเดอร์ปลายทางกำลังถูกใช้งาน");
						}
						File.Move(tmp, homeExe);
						if (Sha256(homeExe) != sha) return Block(game, "คัดลอกไฟล์ไม่สมบูรณ์");
						Say("copied to " + homeExe + " (sha256 verified)");
					}

					string oldIni = Path.Combine(selfDir, "launcher3k.ini");
					string newIni = Path.Combine(home, "launcher3k.ini");
					// Settings are copied only when the home folder has none, and the copy never
					// overwrites, so existing home settings always win.
					if (File.Exists(oldIni) && !File.Exists(newIni)) {
						File.Copy(oldIni, newIni, false);
						Say("settings carried over");
					}
					ShellSettings cfg = new ShellSettings(newIni);
					bool writeShortcut = true;
					bool entry = IsEntryPoint(self, game);
					// An entry-point file stays in the game folder. Any relocated.from that points
					// at itself is cleared so Phase2 will not treat it as a stray copy. An
					// already-known entry writes nothing and places no shortcut.
					if (entry) {
						Say("entry point: this file stands where the old standalone launcher was (3K-Classic.exe): it stays, old shortcuts keep working");
						if (cfg.Get("relocated.from", "").Length > 0 && K3.Relation(cfg.Get("relocated.from", ""), self) == 1) {
							cfg.Set("relocated.from", "");
							cfg.Set("relocated.sha", "");
							cfg.Set("relocated.pid", "");
						}
						if (!EntryKnown(cfg, self)) {
							cfg.Set("relocated.game", game);
							cfg.Set("relocated.notice", "2");
							cfg.Set("relocated.entry", self);
							if (!oldFailed) EntryRemember(cfg, self);
							else EntryRemember(cfg, self, REFRESH_KEY);
							Say("entry point: first start from here, the player will be told once" + (oldFailed ? " (NOT remembered: the question comes again)" : ""));
						} else {
							writeShortcut = false;
							Say("entry point: already known, nothing written (settings and shortcuts left as they are)");
						}
					} else {
						// Path, hash and process id let Phase2 wait for this process and delete
						// the file only if its bytes are unchanged.
						cfg.Set("relocated.from", self);
						cfg.Set("relocated.sha", sha);
						cfg.Set("relocated.game", game);
						cfg.Set("relocated.pid", Process.GetCurrentProcess().Id.ToString());
						cfg.Set("relocated.notice", "1");
					}
					if (oldFailed) cfg.Set("swap.oldfail", "1");
					// LastError is checked after all Set calls, so a failed write blocks before
					// any shortcut is made or process started.
					if (cfg.LastError.Length > 0) return Block(game, "เขียนไฟล์ตั้งค่าในโฟลเดอร์ปลายทางไม่ได้");
					if (writeShortcut) Shortcut(homeExe, self);
					// An entry point passes its game folder as a quoted --from argument; a moved
					// copy passes no arguments.
					if (!StartHome(homeExe, entry ? game : null)) return Block(game, "เปิดตัวเปิดเกมจากโฟลเดอร์ปลายทางไม่ได้");
					Say("RELOCATED home=" + homeExe);
					if (SaidYes) KeepOld.Undo(game, Say);
					return Outcome.Relocated;
				} catch (Exception ex) {
					return Block(game, ex.GetType().Name + ": " + K3.Scrub(ex.Message));
				}
			}

			/// <summary>
			/// Only the first profile whose Id is "classic" is consulted. No such profile, or an
			/// exception from Kind, gives false.
			/// </summary>
			private static bool IsClassicMain(string game, ServerProfile[] profiles) {
				foreach (ServerProfile profile in profiles) {
					if (profile.Id != "classic") continue;
					try {
						return profile.Starter.Kind(game) == "classic";
					} catch {
						return false;
					}
				}
				return false;
			}

			/// <summary>
			/// Acceptance counts as given if the home settings already list this file as a known
			/// entry, or if the game-folder settings hold swap.yes=1, which Block writes. Any error
			/// gives false, so the question is asked.
			/// </summary>
			private static bool SaidYesBefore(string self, string selfDir) {
				try {
					string home = HomeDir();
					if (home.Length > 0 && File.Exists(Path.Combine(home, "launcher3k.ini")) && EntryKnown(new ShellSettings(Path.Combine(home, "launcher3k.ini")), self)) return true;
					string ini = Path.Combine(selfDir, "launcher3k.ini");
					if (File.Exists(ini) && new ShellSettings(ini).Get("swap.yes", "") == "1") return true;
				} catch {
				}
				return false;
			}

			/// <summary>
			/// When the player had accepted, swap.yes=1 is written into the game folder's settings
			/// so the next start skips the question, and the switch is undone. The folder and
			/// reason are kept for BlockedText.
			/// </summary>
			private static Outcome Block(string game, string why) {
				if (SaidYes) {
					try {
						new ShellSettings(Path.Combine(game, "launcher3k.ini")).Set("swap.yes", "1");
					} catch {
					}
					KeepOld.Undo(game, Say);
				}
				BlockedGameDir = game;
				BlockedWhy = why;
				Say("BLOCKED relocation not possible: " + why);
				return Outcome.Blocked;
			}

			/// <summary>
			/// Starts the copy without the shell, with the home folder as working directory, and
			/// disposes the handle at once without waiting. Only a failure to start counts as
			/// false.
			/// </summary>
			private static bool StartHome(string homeExe, string from) {
				string args = string.IsNullOrEmpty(from) ? "" : "--from " + SelfUpdate.Quote(from);
				try {
					using (Process.Start(new ProcessStartInfo(homeExe, args) { WorkingDirectory = Path.GetDirectoryName(homeExe), UseShellExecute = false })) {
					}
					return true;
				} catch {
					return false;
				}
			}

			/// <summary>
			/// An existing link with this name is rewritten only when it targets the stray file or
			/// a unified launcher. A link already targeting the home copy is left as it is, and
			/// links to anything else are never touched. The link is read back after writing so the
			/// log shows the stored target.
			/// </summary>
			private static void Shortcut(string homeExe, string stray) {
				try {
					string desktop = Desktop();
					if (desktop.Length == 0 || !Directory.Exists(desktop)) {
						Say("shortcut: no desktop folder, skipped");
						return;
					}
					string lnk = Path.Combine(desktop, SHORTCUT);
					if (File.Exists(lnk)) {
						string target = ShellLink.ReadTarget(lnk);
						bool ours = !string.IsNullOrEmpty(target) && (K3.Relation(target, homeExe) == 1 || K3.Relation(target, stray) == 1 || IsUnified(target));
						if (!ours) {
							Say("shortcut: a file of that name points elsewhere, left alone");
							return;
						}
						if (K3.Relation(target, homeExe) == 1) {
							Say("shortcut: already points at the home copy");
							return;
						}
					}
					ShellLink.Write(lnk, homeExe, Path.GetDirectoryName(homeExe), "3 ก๊ก เซิร์ฟเวอร์ไทย");
					Say("shortcut: " + (ShellLink.ReadTarget(lnk) ?? "(unreadable)"));
				} catch (Exception ex) {
					Say("shortcut: failed (" + ex.GetType().Name + "), skipped");
				}
			}

			/// <summary>
			/// Skips a launcher running from the temp folder. It scans .lnk files on the user and
			/// public desktops and stops at the first one whose expanded, local, existing .exe
			/// target is this file or a unified launcher.
			/// </summary>
			public static void EnsureShortcut() {
				try {
					string self = K3.SelfExe;
					if (string.IsNullOrEmpty(self) || !File.Exists(self)) return;
					if (InTemp(self)) {
						Say("shortcut: the launcher runs from a temporary folder, no shortcut made");
						return;
					}
					string desktop = Desktop();
					if (desktop.Length == 0 || !Directory.Exists(desktop)) {
						Say("shortcut: no desktop folder, skipped");
						return;
					}
					foreach (string folder in new[] { desktop, PublicDesktop() }) {
						if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
						string[] links;
						try {
							links = Directory.GetFiles(folder, "*.lnk");
						} catch {
							continue;
						}
						foreach (string link in links) {
							string target = LinkTarget(link);
							if (target != null && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(target)) {
								if (K3.Relation(target, self) == 1 || IsUnified(target)) {
									Say("shortcut: the desktop already has one (" + Path.GetFileName(link) + ")");
									return;
								}
							}
						}
					}
					string lnk = Path.Combine(desktop, SHORTCUT);
					// The named link is repaired only when its target is missing or is another
					// launcher copy. An unreadable link, or one pointing at an existing unrelated
					// program, is left alone.
					if (File.Exists(lnk)) {
						string raw = ShellLink.ReadTarget(lnk);
						string target = LinkTarget(lnk);
						if (string.IsNullOrEmpty(raw) || target == null) {
							Say("shortcut: a file of that name can not be read, left alone");
							return;
						}
						if (File.Exists(target) && !IsUnified(target)) {
							Say("shortcut: a file of that name points at another program, left alone");
							return;
						}
						Say("shortcut: the one of that name points at a missing file or another launcher copy: repaired");
					}
					ShellLink.Write(lnk, self, Path.GetDirectoryName(self), "3 ก๊ก เซิร์ฟเวอร์ไทย");
					Say("shortcut: " + (ShellLink.ReadTarget(lnk) ?? "(unreadable)"));
				} catch (Exception ex) {
					Say("shortcut: failed (" + ex.GetType().Name + "), skipped");
				}
			}

			/// <summary>
			/// Environment variables are expanded; UNC targets (leading \\) and relative paths
			/// return null, so network paths are never probed by File.Exists or IsUnified.
			/// </summary>
			private static string LinkTarget(string lnk) {
				try {
					string target = ShellLink.ReadTarget(lnk);
					if (string.IsNullOrEmpty(target)) return null;
					target = Environment.ExpandEnvironmentVariables(target);
					if (target.StartsWith("\\\\", StringComparison.Ordinal) || !Path.IsPathRooted(target)) return null;
					return target;
				} catch {
					return null;
				}
			}

			private static bool InTemp(string file) {
				try {
					string temp = Path.GetTempPath();
					return !string.IsNullOrEmpty(temp) && K3.Under(file, temp);
				} catch {
					return false;
				}
			}

			private static string PublicDesktop() {
				try {
					return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) ?? "";
				} catch {
					return "";
				}
			}

			/// <summary>
			/// Runs in the relocated copy and returns the one-time notice text, or null. It exits
			/// early when nothing was recorded, or when this copy still sits in a game folder, so
			/// such a copy leaves the keys for a later start.
			/// </summary>
			public static string Phase2(ShellSettings cfg, ServerProfile[] profiles) {
				try {
					string from = cfg.Get("relocated.from", "");
					string sha = cfg.Get("relocated.sha", "");
					string game = cfg.Get("relocated.game", "");
					string notice = cfg.Get("relocated.notice", "");
					bool tell = notice == "1" || notice == "2";
					if (from.Length == 0 && !tell) return null;
					string self = K3.SelfExe;
					if (GameFolderOf(Path.GetDirectoryName(self), profiles) != null) return null;

					bool mainServer = false;
					// A profile whose Kind for the recorded folder equals its own Id marks the
					// folder as a main server. The folder is stored as dir.<Id> only if that
					// setting is still empty.
					if (game.Length > 0 && Directory.Exists(game)) {
						foreach (ServerProfile profile in profiles) {
							string kind;
							try {
								kind = profile.Starter.Kind(game);
							} catch {
								continue;
							}
							if (kind == profile.Id) mainServer = true;
							if (kind == profile.Id && cfg.Get("dir." + profile.Id, "").Length == 0) {
								cfg.Set("dir." + profile.Id, game);
								Say("phase 2: " + profile.Id + " folder remembered: " + game);
							}
						}
					}

					string leftInUse = "";
					if (from.Length > 0) {
						int pid;
						// Waits up to 4000 ms for the first process to exit so its executable can
						// be deleted. A bad id or a process that is already gone skips the wait.
						if (int.TryParse(cfg.Get("relocated.pid", ""), out pid) && pid > 0) {
							try {
								using (Process old = Process.GetProcessById(pid)) {
									old.WaitForExit(4000);
								}
							} catch {
							}
						}
						bool missing = !File.Exists(from);
						bool done = missing;
						// The file is deleted only if it is not this launcher, not an entry point,
						// has relation 2 to the game folder, matches a 64-character recorded hash,
						// and is unified. Otherwise it is marked done and left untouched.
						if (!missing) {
							int relation = game.Length > 0 ? K3.RelationReal(from, game) : 0;
							bool inside = relation == 2;
							bool sameBytes = false;
							bool unified = false;
							try {
								sameBytes = sha.Length == 64 && Sha256(from) == sha;
								unified = sameBytes && IsUnified(from);
							} catch {
							}
							if (K3.Relation(from, self) == 1) {
								done = true;
								Say("phase 2: the recorded file is this launcher itself, nothing removed");
							} else if (IsEntryPoint(from, game)) {
								done = true;
								Say("phase 2: the recorded file is the entry point 3K-Classic.exe of the game folder: kept (old shortcuts point at it)");
							} else if (!inside || !sameBytes || !unified) {
								done = true;
								Say("phase 2: the file in the game folder is not the launcher that moved (changed or another program): left untouched");
							} else {
								// Up to 4 attempts with a 400 ms pause after each failure, so at
								// most 1.6 s is spent sleeping.
								for (int attempt = 0; attempt < 4 && !done; attempt++) {
									try {
										File.SetAttributes(from, FileAttributes.Normal);
										File.Delete(from);
										done = !File.Exists(from);
									} catch {
									}
									if (!done) Thread.Sleep(400);
								}
								Say(done ? "phase 2: the stray copy was removed from the game folder: " + from : "phase 2: the stray copy is in use, left for a later start: " + from);
								// Keys for a file still in use are kept so the next start retries,
								// and its path is added to the notice.
								if (!done) leftInUse = from;
							}
						}
						if (done) {
							cfg.Set("relocated.from", "");
							cfg.Set("relocated.sha", "");
							cfg.Set("relocated.pid", "");
						}
					}
					if (!tell) return null;
					// The notice is reset to "0" before any text is built, so it is shown at most
					// once.
					cfg.Set("relocated.notice", "0");

					string entryName = "3K-Classic";
					try {
						string named = Path.GetFileNameWithoutExtension(cfg.Get("relocated.entry", ""));
						// The entry's file name without extension is used only if non-empty and at
						// most 60 characters; otherwise the default name stays.
						if (!string.IsNullOrEmpty(named) && named.Length <= 60) entryName = named;
					} catch {
					}
					// Notice "2" means the player came from an entry point, and notice "1" means
					// the launcher moved. An entry point in a folder no profile claims gets a
					// separate message saying the folder was not adopted.
					if (notice == "2" && !mainServer) {
						Say("phase 2: the folder the old launcher lived in is not a main-server game folder (GM TEST / unknown): not adopted");
						return "ตัวเปิดเกม " + entryName + " อัปเดตเป็นตัวเปิดเกมรุ่นใหม่ \"3 ก๊ก เซิร์ฟเวอร์ไทย\" แล้ว\n\nโฟลเดอร์ที่เปิดมา ไม่ใช่โฟลเดอร์เกมของเซิร์ฟหลัก (เช่น โฟลเดอร์ GM TEST) ตัวเปิดเกมรุ่นใหม่จึงไม่ได้ใช้โฟลเดอร์นี้" + (game.Length > 0 ? ":\n  " + game : "") + "\nไฟล์ในโฟลเดอร์นั้นไม่ถูกแก้หรือลบ\n\nถ้ามีเกมติดตั้งไว้ที่อื่นแล้ว กด \"จัดการเกม\" เพื่อเลือกโฟลเดอร์เกมนั้นได้ ไม่ต้องโหลดใหม่";
					}
					if (notice == "2") {
						return "ตัวเปิดเกม " + entryName + " อัปเดตเป็นตัวเปิดเกมรุ่นใหม่ \"3 ก๊ก เซิร์ฟเวอร์ไทย\" แล้ว\nเกมที่ติดตั้งไว้ใช้ต่อได้เลย ไม่ต้องโหลดเกมใหม่" + (game.Length > 0 ? ":\n  " + game : "") + "\n\nทางลัดเดิมบนเดสก์ท็อปยังเปิดได้เหมือนเดิม และมีทางลัดใหม่ \"3 ก๊ก เซิร์ฟเวอร์ไทย\" เพิ่มให้อีกอัน\nตัวเปิดเกมรุ่นใหม่เก็บอยู่ที่\n  " + Path.GetDirectoryName(self) + "\n\nไฟล์เกม เซฟ และการตั้งค่าในโฟลเดอร์เกมไม่ถูกแก้หรือลบ";
					}
					return "ตัวเปิดเกมถูกเปิดจากในโฟลเดอร์เกม จึงย้ายตัวเองออกมาไว้ที่\n  " + Path.GetDirectoryName(self) + "\nและวางทางลัด \"3 ก๊ก เซิร์ฟเวอร์ไทย\" ไว้บนเดสก์ท็อปให้แล้ว ครั้งต่อไปเปิดจากทางลัดนั้นได้เลย\n\nเหตุผล: ถ้าตัวเปิดเกมอยู่ในโฟลเดอร์เกม ไฟล์เกมบางไฟล์ (เช่น ddraw.dll) จะอัปเดตไม่ได้" + (game.Length > 0 ? "\n\nโฟลเดอร์เกมเดิมยังอยู่ครบ ไม่มีไฟล์เกมหรือตัวเปิดเกมรุ่นเก่าถูกแก้หรือลบ:\n  " + game : "") + (leftInUse.Length > 0 ? "\n\nไฟล์ตัวเปิดเกมที่วางไว้ในโฟลเดอร์เกมยังลบไม่ได้ (กำลังถูกใช้งาน) ลบเองได้ภายหลัง:\n  " + leftInUse : "");
				} catch (Exception ex) {
					Say("phase 2 failed: " + ex.GetType().Name);
					return null;
				}
			}

			/// <summary>
			/// Three variants: the first needs BlockedEntry, a non-empty K3.EntryGameDir and
			/// K3.DllSearchMode equal to "system32". The second covers other entry points, and the
			/// last covers a plain copy placed in the game folder.
			/// </summary>
			public static string BlockedText() {
				if (BlockedEntry && K3.EntryGameDir.Length > 0 && K3.DllSearchMode == "system32") {
					return "ตัวเปิดเกมทำงานจากโฟลเดอร์เกมตามเดิม (เหมือนตัวเปิดเกมรุ่นเก่า)\n  " + BlockedGameDir + "\n\nตัวเปิดเกมรุ่นใหม่ย้ายตัวเองไปไว้ในโฟลเดอร์ของผู้ใช้ไม่ได้ (" + BlockedWhy + ")\nใช้งานได้ตามปกติ อัปเดตไฟล์เกมได้ครบ ไม่ต้องทำอะไรเพิ่ม ทางลัดเดิมใช้ได้เหมือนเดิม\n\nถ้าโปรแกรมกันไวรัสเป็นตัวที่บล็อก: อนุญาตตัวเปิดเกมนี้ในโปรแกรมกันไวรัส\nหรือโหลดตัวเปิดเกมจากหน้าเว็บมาวางไว้ที่ Desktop แล้วเปิดจากตรงนั้นก็ได้ (ไม่ต้องย้ายหรือลบไฟล์ในโฟลเดอร์เกม)";
				}
				if (BlockedEntry) {
					return T_BLOCKED + "\n\nตัวเปิดเกมนี้อยู่ในโฟลเดอร์เกม\n  " + BlockedGameDir + "\nและย้ายตัวเองออกไปไม่ได้ (" + BlockedWhy + ")\n\nถ้าเปิดจากตรงนี้ ไฟล์เกมบางไฟล์ในโฟลเดอร์นี้ (เช่น ddraw.dll) จะอัปเดตไม่ได้\nวิธีแก้: โหลดตัวเปิดเกมจากหน้าเว็บ วางไว้นอกโฟลเดอร์เกม (เช่น Desktop) แล้วเปิดจากตรงนั้น\n(ไม่ต้องย้ายหรือลบไฟล์ในโฟลเดอร์เกม ทางลัดเดิมยังใช้เปิดได้)";
				}
				return T_BLOCKED + "\n\nตัวเปิดเกมนี้วางอยู่ในโฟลเดอร์เกม\n  " + BlockedGameDir + "\nและย้ายตัวเองออกไปไม่ได้ (" + BlockedWhy + ")\n\nถ้าเปิดจากตรงนี้ ไฟล์เกมบางไฟล์ในโฟลเดอร์นี้ (เช่น ddraw.dll) จะอัปเดตไม่ได้\nวิธีแก้: ปิดตัวเปิดเกม ย้ายไฟล์ตัวเปิดเกมไปไว้นอกโฟลเดอร์เกม (เช่น Desktop) แล้วเปิดใหม่";
			}
}

}
