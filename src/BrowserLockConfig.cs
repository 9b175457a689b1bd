/*
 * Browser-lock settings shared by the settings page (MainForm.BrowserLockCanvas.cs) and the lock agent
 * (BrowserLockAgent), which run in different processes. They live in one key=value file that Save
 * writes whole (a temp file swapped in) and every Load reads afresh, so the agent's 3-second
 * reread sees each saved change. Outside test mode the file sits in the machine-wide data folder,
 * where the service's agent reads it; in test mode (agent run by the user) beside the user's
 * settings ini. Passwords are kept only as salted digests (AuthStore.Hash); the admin code is a
 * Totp code checked against the authenticator secret of the admin who turned it on. The failure
 * log is a separate append-only file, so a page saving its older config never drops the agent's
 * new records. BrowserDef names the protected browsers; BrowserGuardService is the Windows service
 * that keeps an agent running in the active console session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElmeZo
{
    /// <summary>Korunabilen bir tarayıcı: anahtar, görünen ad, süreç adı (uzantısız, küçük harf) ve renk.</summary>
    internal class BrowserDef
    {
        public readonly string Key, Name, Process;
        public readonly Color Accent;
        public BrowserDef(string key, string name, string process, Color accent) { Key = key; Name = name; Process = process; Accent = accent; }

        /// <summary>The browser's exe from its App Paths registration, or null when it is not installed.</summary>
        public string FindExe()
        {
            foreach (var hv in new[] { Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64), Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32), Tuple.Create(RegistryHive.CurrentUser, RegistryView.Default) })
                try
                {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(hv.Item1, hv.Item2))
                    using (RegistryKey k = b.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + Process + ".exe"))
                    {
                        string p = k == null ? null : (k.GetValue("") as string ?? "").Trim('"');
                        if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
                    }
                }
                catch { }
            return null;
        }
    }

    internal class BrowserLockConfig
    {
        /// <summary>Set before the first Load: test mode keeps the file per user and runs the agent as a plain process.</summary>
        public static bool TestMode;
        public static readonly BrowserDef[] AllDefs =
        {
            new BrowserDef("chrome", "Chrome", "chrome", Color.FromArgb(26, 115, 232)),
            new BrowserDef("edge", "Edge", "msedge", Color.FromArgb(0, 120, 212)),
            new BrowserDef("firefox", "Firefox", "firefox", Color.FromArgb(255, 113, 57)),
            new BrowserDef("brave", "Brave", "brave", Color.FromArgb(251, 84, 43)),
        };

        /// <summary>Per-browser rule; Rule returns the stored object, so changing it changes this config.</summary>
        public class BrowserRule { public bool On = true, Own; public string Digest; }

        public bool Enabled, AutoStart = true, RelockOnClose = true;
        public int IdleMinutes, MaxFails = 3;
        private string shared, totp;
        private readonly Dictionary<string, BrowserRule> rules = new Dictionary<string, BrowserRule>();

        static string Dir { get { return TestMode ? Path.GetDirectoryName(Settings.UserIniPath) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElmeZo"); } }
        static string FilePath { get { return Path.Combine(Dir, "browserlock.cfg"); } }
        static string LogPath { get { return Path.Combine(Dir, "browserlock.log"); } }

        /// <summary>Reads the file afresh; a missing or unreadable file gives the defaults. Never throws.</summary>
        public static BrowserLockConfig Load()
        {
            var c = new BrowserLockConfig();
            try
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                    switch (k)
                    {
                        case "enabled": c.Enabled = v == "1"; break;
                        case "autostart": c.AutoStart = v == "1"; break;
                        case "relockonclose": c.RelockOnClose = v == "1"; break;
                        case "idleminutes": c.IdleMinutes = int.Parse(v); break;
                        case "maxfails": c.MaxFails = int.Parse(v); break;
                        case "shared": c.shared = v.Length > 0 ? v : null; break;
                        case "totp": c.totp = v.Length > 0 ? v : null; break;
                        default:
                            if (!k.StartsWith("rule.")) break;
                            // rule.KEY=on,own,digest
                            string[] p = v.Split(',');
                            BrowserRule r = c.Rule(k.Substring(5));
                            r.On = p[0] == "1"; r.Own = p[1] == "1"; r.Digest = p.Length > 2 && p[2].Length > 0 ? p[2] : null;
                            break;
                    }
                }
            }
            catch { }
            return c;
        }

        /// <summary>Writes the whole file through a temp file, so the agent never reads half of it.</summary>
        public void Save()
        {
            Func<bool, string> b = x => x ? "1" : "0";
            var lines = new List<string> { "enabled=" + b(Enabled), "autostart=" + b(AutoStart), "relockonclose=" + b(RelockOnClose),
                "idleminutes=" + IdleMinutes, "maxfails=" + MaxFails, "shared=" + shared, "totp=" + totp };
            lines.AddRange(rules.Select(r => "rule." + r.Key + "=" + b(r.Value.On) + "," + b(r.Value.Own) + "," + r.Value.Digest));
            Directory.CreateDirectory(Dir);
            string tmp = FilePath + ".tmp";
            File.WriteAllLines(tmp, lines);
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null); else File.Move(tmp, FilePath);
        }

        public bool AdminTotp { get { return totp != null; } }
        public bool HasShared { get { return shared != null; } }
        public BrowserRule Rule(string key)
        {
            BrowserRule r;
            if (!rules.TryGetValue(key, out r)) rules[key] = r = new BrowserRule();
            return r;
        }
        /// <summary>True when the password this browser uses (its own or the shared one) is set.</summary>
        public bool HasPassword(string key) { BrowserRule r = Rule(key); return r.Own ? r.Digest != null : HasShared; }
        public void SetShared(string pw) { shared = Digest(pw); }
        public void SetOwn(string key, string pw) { BrowserRule r = Rule(key); r.Own = true; r.Digest = Digest(pw); }
        public void UseShared(string key) { BrowserRule r = Rule(key); r.Own = false; r.Digest = null; }
        /// <summary>null turns the admin code off.</summary>
        public void SetTotpSecret(string secret) { totp = string.IsNullOrEmpty(secret) ? null : secret; }
        public bool VerifyTotp(string code) { return Totp.Verify(totp, code); }
        public bool Verify(string key, string pw)
        {
            BrowserRule r = Rule(key);
            string d = r.Own ? r.Digest : shared;
            int i = d == null ? -1 : d.IndexOf('|');
            return i > 0 && AuthStore.Hash(pw, d.Substring(0, i)) == d.Substring(i + 1);
        }

        /// <summary>"salt|hash" with a fresh PBKDF2 salt in AuthStore.Hash's format.</summary>
        static string Digest(string pw)
        {
            byte[] s = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(s);
            string salt = "pbkdf2$" + Convert.ToBase64String(s);
            return salt + "|" + AuthStore.Hash(pw, salt);
        }

        /// <summary>Appends one record (date, browser, user, event) to the log; never throws.</summary>
        public static void AddFail(string browser, string user, string text)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(LogPath, string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), browser, user, text) + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>The records as {date, browser, user, event}, newest first.</summary>
        public static List<string[]> Fails()
        {
            try { return File.ReadAllLines(LogPath).Select(l => l.Split('\t')).Where(f => f.Length >= 4).Reverse().ToList(); }
            catch { return new List<string[]>(); }
        }

        public static void ClearFails() { if (File.Exists(LogPath)) File.Delete(LogPath); }
    }

    /// <summary>
    /// Tarayıcı Kilidi hizmeti (LocalSystem). Etkin konsol oturumunda "--browseragent" ajanını SYSTEM
    /// olarak çalıştırır; standart kullanıcı ne hizmeti ne ajanı kapatabilir. Kurulum sc.exe ile yapılır.
    /// </summary>
    internal class BrowserGuardService : ServiceBase
    {
        const string SvcName = "ElmeZoBrowserGuard";
        private readonly Dictionary<int, Process> agents = new Dictionary<int, Process>();
        private System.Threading.Timer timer;

        public BrowserGuardService() { ServiceName = SvcName; }

        public static bool Running()
        {
            try { using (var sc = new ServiceController(SvcName)) return sc.Status == ServiceControllerStatus.Running; }
            catch { return false; }
        }

        public static void InstallAndStart(bool autoStart)
        {
            string bin = " binPath= \"\\\"" + Application.ExecutablePath + "\\\" --browserguard\" start= " + (autoStart ? "auto" : "demand");
            int rc = Sc("create " + SvcName + bin + " DisplayName= \"WELRETOR Tarayıcı Kilidi\"");
            if (rc == 1073) rc = Sc("config " + SvcName + bin); // zaten kurulu
            Must(rc);
            Must(Sc("start " + SvcName), 1056); // zaten çalışıyor
        }

        public static void StopAndRemove()
        {
            Sc("stop " + SvcName);
            Must(Sc("delete " + SvcName), 1060); // kurulu değil
        }

        public static void SetAutoStart(bool autoStart) { Must(Sc("config " + SvcName + " start= " + (autoStart ? "auto" : "demand"))); }

        /// <summary>sc.exe returns the Win32 error code as its exit code.</summary>
        static int Sc(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true }))
            { p.WaitForExit(); return p.ExitCode; }
        }

        static void Must(int rc, params int[] ok) { if (rc != 0 && Array.IndexOf(ok, rc) < 0) throw new Win32Exception(rc); }

        protected override void OnStart(string[] args) { timer = new System.Threading.Timer(_ => EnsureAgent(), null, 0, 5000); }

        protected override void OnStop()
        {
            timer.Dispose();
            lock (agents) foreach (Process p in agents.Values) try { p.Kill(); } catch { }
        }

        /// <summary>Starts an agent in the active console session unless the one started there still runs.</summary>
        private void EnsureAgent()
        {
            lock (agents)
                try
                {
                    int s = Native.WTSGetActiveConsoleSessionId();
                    Process p;
                    if (s == -1 || (agents.TryGetValue(s, out p) && !p.HasExited)) return;
                    agents[s] = StartAgentIn(s);
                }
                catch (Exception ex) { Program.WriteErrorLog(ex); }
        }

        /// <summary>Runs "--browseragent" with this service's SYSTEM token moved into the given session's desktop.</summary>
        private static Process StartAgentIn(int session)
        {
            IntPtr tok, dup;
            if (!Native.OpenProcessToken(Process.GetCurrentProcess().Handle, 0x02000000 /*MAXIMUM_ALLOWED*/, out tok)) throw new Win32Exception();
            try
            {
                if (!Native.DuplicateTokenEx(tok, 0x02000000, IntPtr.Zero, 2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out dup)) throw new Win32Exception();
                try
                {
                    if (!Native.SetTokenInformation(dup, 12 /*TokenSessionId*/, ref session, 4)) throw new Win32Exception();
                    var si = new Native.STARTUPINFO { lpDesktop = @"winsta0\default" };
                    si.cb = Marshal.SizeOf(si);
                    Native.PROCESS_INFORMATION pi;
                    if (!Native.CreateProcessAsUser(dup, null, "\"" + Application.ExecutablePath + "\" --browseragent", IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, null, ref si, out pi))
                        throw new Win32Exception();
                    Native.CloseHandle(pi.hThread); Native.CloseHandle(pi.hProcess);
                    return Process.GetProcessById(pi.dwProcessId);
                }
                finally { Native.CloseHandle(dup); }
            }
            finally { Native.CloseHandle(tok); }
        }
    }
}
