/*
 * Hides the visible top-level windows of each protected browser and shows a password form over
 * them until the browser is unlocked. A 300 ms timer drives all of it: it reloads the config every
 * 3 seconds, hides windows of locked browsers, relocks unlocked ones on close or idle, and opens
 * or closes the lock form. Per-browser `State` records the hidden window handles, the open form
 * and the failure count. The form's callbacks, wired in `ShowLock`, write back into that same
 * `State`, and `Release` is the one place that shows the hidden windows again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElmeZo
{
    /// <summary>
    /// Korunan tarayıcı her açıldığında penceresi gizlenir (DONMAZ), üzerine şifre ekranı çıkar.
    /// Doğru şifre → pencere açılır. Deneme sınırı aşılırsa → tarayıcı kapanır.
    /// Tarayıcı hiç açılmamışsa hiçbir şey yapmaz (CPU harcamaz: tk 300 ms, gerçek iş 3 s'de bir config okuma).
    /// </summary>
    internal class BrowserLockAgent : ApplicationContext
    {
        /// <summary>
        /// Per-browser lock state, created on first sight of a browser window and keyed by its
        /// definition key.
        /// </summary>
        private class State
        {
            public BrowserDef Def;
            public bool Unlocked;
            public DateTime LastVisible;
            public BrowserLockForm Form;
            public int Fails;
            /// <summary>
            /// Handles this agent hid, so `Release` can show exactly those windows again.
            /// </summary>
            public HashSet<IntPtr> Hidden = new HashSet<IntPtr>();
        }

        /// <summary>
        /// A Windows Forms timer, so `Tick` and the form callbacks all run on the UI thread and
        /// share `states` without locking.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 300 };
        private readonly Dictionary<string, State> states = new Dictionary<string, State>();
        /// <summary>
        /// Cache from process id to lowercased process name, so each window does not need a process
        /// lookup; it is emptied at the start of every tick, because Windows reuses the ids of
        /// ended processes, and all at once after 2000 entries.
        /// </summary>
        private readonly Dictionary<int, string> pidName = new Dictionary<int, string>();
        private BrowserLockConfig cfg = BrowserLockConfig.Load();
        private DateTime cfgAt = DateTime.Now;
        /// <summary>
        /// Only browser processes in this session are checked, killed or used for the icon path.
        /// </summary>
        private readonly int mySession = Process.GetCurrentProcess().SessionId;

        public BrowserLockAgent()
        {
            // Exceptions are logged and swallowed, so one failing tick does not stop the timer.
            timer.Tick += delegate { try { Tick(); } catch (Exception ex) { Program.WriteErrorLog(ex); } };
            timer.Start();
        }

        /// <summary>Test modunda Windows'taki gerçek kullanıcı (root varken de eşleşsin diye Environment.UserName).</summary>
        private string SessionUser()
        {
            if (BrowserLockConfig.TestMode) return Environment.UserName;
            try
            {
                IntPtr p; int sz;
                // Info class 5 returns the session's user name for the fail log; any failure gives
                // an empty string.
                if (Native.WTSQuerySessionInformation(IntPtr.Zero, mySession, 5 /*WTSUserName*/, out p, out sz))
                {
                    string u = Marshal.PtrToStringUni(p);
                    Native.WTSFreeMemory(p);
                    return u;
                }
            }
            catch { }
            return "";
        }

        private State Get(BrowserDef d)
        {
            State st;
            if (!states.TryGetValue(d.Key, out st)) { st = new State { Def = d }; states[d.Key] = st; }
            return st;
        }

        private string ProcName(int pid)
        {
            string n;
            if (pidName.TryGetValue(pid, out n)) return n;
            // A process that has already exited caches as an empty name, which matches no
            // definition.
            try { using (Process p = Process.GetProcessById(pid)) { n = p.ProcessName.ToLowerInvariant(); } }
            catch { n = ""; }
            if (pidName.Count > 2000) pidName.Clear();
            pidName[pid] = n;
            return n;
        }

        private void Tick()
        {
            // Config is reread at most every 3 seconds; the ticks in between reuse `cfg`.
            if ((DateTime.Now - cfgAt).TotalSeconds >= 3) { cfg = BrowserLockConfig.Load(); cfgAt = DateTime.Now; }
            pidName.Clear();
            // Keyed by lowercased process name without extension, because `ProcName` returns that
            // form. Two definitions sharing one `Process` value make `ToDictionary` throw, and the
            // whole tick is then logged and skipped.
            Dictionary<string, BrowserDef> protectedDefs = BrowserLockConfig.AllDefs.Where(d => cfg.Enabled && cfg.Rule(d.Key).On && cfg.HasPassword(d.Key)).ToDictionary(d => d.Process, d => d);
            // Browsers that are no longer protected get their windows back, and their unlocked
            // flag is reset.
            foreach (State x in states.Values.ToList()) if (!protectedDefs.ContainsKey(x.Def.Process)) Release(x, false);

            HashSet<string> seen = new HashSet<string>();
            Native.EnumWindows((h, l) =>
            {
                // `GetWindow` with 4 returns the owner. Already hidden windows are not visible, so
                // each handle is hidden only once.
                if (!Native.IsWindowVisible(h) || Native.GetWindow(h, 4) != IntPtr.Zero) return true; // sahip olmayan üst pencere
                if (Native.GetWindowTextLength(h) == 0) return true;
                // Windows smaller than 120×80 are ignored as non-browser popups.
                Native.RECT r; if (!Native.GetWindowRect(h, out r) || r.Right - r.Left < 120 || r.Bottom - r.Top < 80) return true;
                int pid; Native.GetWindowThreadProcessId(h, out pid);
                BrowserDef d; if (!protectedDefs.TryGetValue(ProcName(pid), out d)) return true;
                State st = Get(d);
                seen.Add(d.Key);
                // An unlocked browser only refreshes `LastVisible`, which the relock-on-close
                // check uses.
                if (st.Unlocked) { st.LastVisible = DateTime.Now; return true; }
                // KİLİTLİ: pencereyi gizle. Donmaz, sadece ekrandan kalkar.
                Native.ShowWindow(h, 0);
                st.Hidden.Add(h);
                return true;
            }, IntPtr.Zero);

            // `idle` is read once per tick and compared against every browser.
            uint idle = IdleMillis();
            foreach (State st in states.Values.ToList())
            {
                if (!protectedDefs.ContainsKey(st.Def.Process)) continue;
                if (st.Unlocked)
                {
                    // tarayıcı kapandıysa ya da uzun boş kaldıysa tekrar kilitle
                    if (cfg.RelockOnClose && !seen.Contains(st.Def.Key) && (DateTime.Now - st.LastVisible).TotalSeconds > 4) { st.Unlocked = false; continue; }
                    // The idle relock applies only while the browser is on screen. For example,
                    // with `IdleMinutes` = 5 the limit is 300000 ms of no input.
                    if (cfg.IdleMinutes > 0 && idle > (uint)(cfg.IdleMinutes * 60000) && seen.Contains(st.Def.Key)) st.Unlocked = false;
                    continue;
                }
                // Handles of destroyed windows are dropped, so a browser closed while locked ends
                // with an empty set.
                st.Hidden.RemoveWhere(h => !Native.IsWindow(h));
                if (st.Hidden.Count > 0)
                {
                    // At most one form per browser; it is reopened only after being closed or
                    // disposed.
                    if (st.Form == null || st.Form.IsDisposed)
                    {
                        try { ShowLock(st); }
                        catch (Exception ex) { Program.WriteErrorLog(ex); Release(st, false); /* şifre ekranı açılamazsa pencereleri geri ver */ }
                    }
                }
                else if (st.Form != null && !st.Form.IsDisposed && !BrowserRunning(st.Def))
                {
                    st.Form.CloseSilently();
                    st.Form = null;
                }
            }
        }

        private static uint IdleMillis()
        {
            Native.LASTINPUTINFO lii = new Native.LASTINPUTINFO();
            lii.cbSize = (uint)Marshal.SizeOf(lii);
            // A failed query reports zero idle time, so the idle relock never fires then.
            if (!Native.GetLastInputInfo(ref lii)) return 0;
            // The unsigned subtraction stays correct when `TickCount` wraps. For example, a tick
            // of 10000 and a last input at 4000 give 6000 ms.
            return (uint)Environment.TickCount - lii.dwTime;
        }

        private bool BrowserRunning(BrowserDef d)
        {
            foreach (Process p in Process.GetProcessesByName(d.Process))
            {
                bool same = false;
                // A process whose session cannot be read is treated as another session's process.
                try { same = p.SessionId == mySession; } catch { }
                p.Dispose();
                if (same) return true;
            }
            return false;
        }

        private void KillBrowser(BrowserDef d)
        {
            foreach (Process p in Process.GetProcessesByName(d.Process))
            {
                try { if (p.SessionId == mySession) p.Kill(); }
                catch { }
                finally { p.Dispose(); }
            }
        }

        private void ShowLock(State st)
        {
            // The path is used only for the form's browser icon. A running process in this session
            // overrides the path from `FindExe`.
            string exe = st.Def.FindExe();
            try
            {
                foreach (Process p in Process.GetProcessesByName(st.Def.Process))
                    using (p)
                        if (p.SessionId == mySession) { exe = p.MainModule.FileName; break; }
            }
            catch { /* bazı süreçlerin modülüne erişim yok */ }

            BrowserLockForm f = new BrowserLockForm(st.Def, exe, cfg.AdminTotp, cfg.MaxFails);
            // Runs on a worker task started by the form; `isCode` chooses the admin TOTP check
            // over the per-browser password.
            f.TryUnlock = (pw, isCode) => isCode ? cfg.VerifyTotp(pw) : cfg.Verify(st.Def.Key, pw);
            f.Unlocked = viaCode =>
            {
                // Admin-code unlocks are written to the same log as failures.
                if (viaCode) BrowserLockConfig.AddFail(st.Def.Name, SessionUser(), "Yönetici kodu ile açıldı");
                st.Fails = 0;
                st.Unlocked = true;
                st.LastVisible = DateTime.Now;
                // Passing `true` keeps `Unlocked` set, shows the windows, closes the form silently
                // and focuses the last shown window.
                Release(st, true);
            };
            f.Failed = () =>
            {
                st.Fails++;
                BrowserLockConfig.AddFail(st.Def.Name, SessionUser(), "Hatalı şifre (" + st.Fails + "/" + cfg.MaxFails + ")");
                // For example, with `MaxFails` = 3 the third wrong entry kills the browser and
                // returns 0, and the form then closes itself silently.
                if (st.Fails >= cfg.MaxFails)
                {
                    // Deneme sınırı aşıldı: tarayıcı kapatılır
                    BrowserLockConfig.AddFail(st.Def.Name, SessionUser(), "Deneme sınırı aşıldı, tarayıcı kapatıldı");
                    st.Fails = 0;
                    // `Form` and `Hidden` are cleared before the kill, so the next launch starts a
                    // new lock cycle.
                    st.Form = null;
                    st.Hidden.Clear();
                    KillBrowser(st.Def);
                    return 0;
                }
                // The remaining attempts, shown on the form: `MaxFails` 3 with 1 failure gives 2.
                return cfg.MaxFails - st.Fails;
            };
            // Called by the close link, or by `OnFormClosing` when the form is closed without
            // unlocking.
            f.CloseBrowser = () =>
            {
                st.Form = null;
                st.Hidden.Clear();
                KillBrowser(st.Def);
            };
            st.Form = f;
            f.Show();
            f.Activate();
        }

        /// <summary>Kilidi kaldırır; pencereleri geri gösterir (focus verilirse en üste alır).</summary>
        private void Release(State st, bool focus)
        {
            IntPtr last = IntPtr.Zero;
            foreach (IntPtr h in st.Hidden)
                if (Native.IsWindow(h)) { Native.ShowWindow(h, 5 /*SW_SHOW*/); last = h; }
            st.Hidden.Clear();
            if (st.Form != null && !st.Form.IsDisposed) st.Form.CloseSilently();
            st.Form = null;
            if (focus && last != IntPtr.Zero) Native.SetForegroundWindow(last);
            // A release without focus comes from a removed protection or a failed form, so the
            // browser returns to locked for the next time it is protected.
            if (!focus) st.Unlocked = false;
        }
    }
}
