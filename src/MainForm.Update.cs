/*
 * The update and maintenance plumbing. At start the splash runs CheckSelfUpdate and then the live
 * watch starts (every three minutes); a newer version found by the watch opens the forced-update
 * dialog, whose countdown ends in DownloadLiveUpdate and StartSelfUpdate (LiveUpdateDialogHandlers).
 * Version files and packages come over HTTP from a primary address, then from its backup; archives
 * (ZIP, RAR, with or without password) are opened with SharpCompress. The self-updater is a small
 * .cmd script that waits for this process to exit and copies the new files over the old. The main
 * program (TargetDir) is updated from UpdateUrl (UpdateFiles) or reinstalled from an .msi; the
 * maintenance steps behind btnFull run in the check window, one row per MaintOutcome. Installers,
 * msiexec, shortcuts (WScript.Shell) and registry policy are Windows calls: elsewhere they fail and
 * the callers report the failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        // ---------------- Açılış: güncelleme ekranı + canlı izleme ----------------

        /// <summary>Called once the window is shown: the splash stays while CheckSelfUpdate runs; unless
        /// that hands off to an update, the live watch starts.</summary>
        private async void RunStartupUpdate()
        {
            bool exiting;
            using (var splash = new BusySplash(this, Theme.Dark, Icon))
            {
                splash.Show(this);
                exiting = await CheckSelfUpdate(splash, Stopwatch.StartNew());
            }
            if (!exiting) StartLiveUpdateWatch();
        }

        /// <summary>The non-demo ShowForcedUpdate: a ten-second countdown, then download and install;
        /// on failure the dialog shows the error and closes only with "Tamam".</summary>
        private void ShowLiveUpdateDialog(Version newV)
        {
            var d = new LiveUpdateDialogHandlers
            {
                owner = this, navy = Color.FromArgb(21, 58, 102), blue = Color.FromArgb(21, 101, 192), gold = Color.FromArgb(214, 170, 92),
                amber = Color.FromArgb(230, 140, 0), green = Color.FromArgb(22, 163, 74), red = Color.FromArgb(205, 50, 50),
                versionText = newV != null ? "v" + ShortVersion(newV) : "", phase = new int[1], remain = new[] { 10f }, spin = new float[1],
                allowClose = new bool[1], errText = new[] { "" }, started = new bool[1]
            };
            d.dlg = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(500, 430),
                BackColor = Color.White, ShowInTaskbar = true, TopMost = true, ControlBox = false, Text = "WELRETOR Security güncelleniyor" };
            try { d.dlg.Icon = Icon; } catch { }
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, d.dlg, new object[] { true });
            d.CW = d.dlg.ClientSize.Width;
            d.btnOk = new Button { Size = new Size(160, 44), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10.5f), Visible = false };
            MakeFlatRoundButton(d.btnOk, 11, Color.White, d.blue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), d.blue, 0f, Color.White, "Tamam", '\uE73E', 14);
            d.btnOk.Location = new Point((d.CW - d.btnOk.Width) / 2, 362);
            d.btnOk.Click += d.OkClick;
            d.dlg.Controls.Add(d.btnOk);
            d.dlg.FormClosing += d.DialogClosing;
            d.dlg.Paint += d.DialogPaint;
            d.anim = new System.Windows.Forms.Timer { Interval = 30 };
            d.anim.Tick += d.AnimationTick;
            d.dlg.Shown += delegate { d.anim.Start(); };
            d.dlg.FormClosed += delegate { d.anim.Stop(); d.anim.Dispose(); };
            try { if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); } catch { }
            d.dlg.ShowDialog(this);
            d.dlg.Dispose();
        }

        private sealed partial class LiveUpdateDialogHandlers
        {
            /// <summary>Animation tick: phase 0 counts ten seconds down; then the package is downloaded
            /// (phase 1) and started (phase 2), which exits the program; a failure shows phase 3.</summary>
            public async void AnimationTick(object s, EventArgs e)
            {
                spin[0] = (spin[0] + 6f) % 360f;
                if (phase[0] == 0 && (remain[0] -= 0.03f) > 0f) { dlg.Invalidate(); return; }
                dlg.Invalidate();
                if (started[0]) return;
                started[0] = true;
                remain[0] = 0f; phase[0] = 1;
                var pkg = await owner.DownloadLiveUpdate();
                if (pkg != null)
                {
                    phase[0] = 2; dlg.Invalidate(); dlg.Update();
                    owner.Log("Yeni sürüm kuruluyor: v" + ShortVersion(pkg.Item4));
                    // The updater waits for this process to end. Application.Exit closes the windows;
                    // under Mono this dialog's own loop takes its quit message, so the process ends here.
                    if (owner.StartSelfUpdate(pkg.Item1, pkg.Item2, pkg.Item3)) { allowClose[0] = true; Application.Exit(); Environment.Exit(0); return; }
                }
                errText[0] = pkg == null ? "Yeni sürüm paketi indirilemedi." : "Güncelleme başlatılamadı.";
                phase[0] = 3; anim.Stop(); btnOk.Visible = true; btnOk.Focus(); dlg.Invalidate();
            }
        }

        // ---------------- Uzak sürüm ve indirme ----------------

        /// <summary>The first line of the version file ("2.9.131", a leading v allowed), from the primary
        /// address, else from the backup; null when neither gives one.</summary>
        private async Task<Version> ReadRemoteVersion(string url, string backupUrl)
        {
            foreach (string u in new[] { url, backupUrl })
            {
                if (string.IsNullOrEmpty(u)) continue;
                try
                {
                    string line = (await Http.GetStringAsync(u)).Trim().Split('\r', '\n')[0].Trim().TrimStart('v', 'V');
                    Version v;
                    if (Version.TryParse(line, out v)) return v;
                    Log("[!] Sürüm dosyası okunamadı: " + u);
                }
                catch (Exception ex) { Log("[!] Sürüm bilgisi alınamadı (" + u + "): " + ex.GetBaseException().Message); }
            }
            return null;
        }

        /// <summary>Saves the file from the primary address, else from the backup; throws when both fail.</summary>
        private async Task DownloadWithBackup(string url, string backupUrl, string dest, string kind)
        {
            string error = "adres tanımlı değil";
            foreach (string u in new[] { url, backupUrl })
            {
                if (string.IsNullOrEmpty(u)) continue;
                try
                {
                    Log("İndiriliyor (" + kind + "): " + u);
                    using (var r = await Http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead))
                    {
                        r.EnsureSuccessStatusCode();
                        using (var fs = File.Create(dest)) await r.Content.CopyToAsync(fs);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    error = ex.GetBaseException().Message;
                    Log("[!] İndirilemedi (" + u + "): " + error + (u == url && !string.IsNullOrEmpty(backupUrl) ? " — yedek adres deneniyor." : ""));
                }
            }
            throw new Exception("Dosya (" + kind + ") indirilemedi: " + error);
        }

        // ---------------- Arşivler ----------------

        static void ExtractArchive(string archive, string dir) { ExtractArchiveWithPassword(archive, dir, null); }

        /// <summary>Unpacks a ZIP or RAR (any format SharpCompress reads) into dir; an empty password
        /// means none. A wrong password or a damaged archive throws.</summary>
        static void ExtractArchiveWithPassword(string archive, string dir, string password)
        {
            Directory.CreateDirectory(dir);
            var options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };
            using (var a = ArchiveFactory.Open(archive, new ReaderOptions { Password = string.IsNullOrEmpty(password) ? null : password }))
            {
                if (a.IsSolid) using (var r = a.ExtractAllEntries()) r.WriteAllToDirectory(dir, options);
                else foreach (var e in a.Entries.Where(x => !x.IsDirectory)) e.WriteToDirectory(dir, options);
            }
        }

        /// <summary>The one folder inside dir when dir holds nothing else, otherwise dir itself.</summary>
        static string SingleRootFolder(string dir)
        {
            string[] dirs = Directory.GetDirectories(dir);
            return dirs.Length == 1 && Directory.GetFiles(dir).Length == 0 ? dirs[0] : dir;
        }

        // ---------------- Kendi kendini güncelleme (DoUpdate) ----------------

        /// <summary>This program's own folder: the installed side of DoUpdate's comparison.</summary>
        static string Source { get { return Path.GetDirectoryName(typeof(MainForm).Assembly.Location); } }

        static string AppExeOf(string dir) { return Path.Combine(dir, "ElmeZo.exe"); }

        /// <summary>True when the program in dir is the version whose day-end backup is switched off.</summary>
        static bool Reached(string dir) { return ReadExeVersion(AppExeOf(dir)) == new Version(2, 9, 128, 0); }

        static string FileHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs));
        }

        /// <summary>Downloads the self-update package and returns the folder of its files (a bare
        /// installer is put alone in a folder); null when it cannot be had.</summary>
        private string CurrentSource()
        {
            string dir = Path.Combine(Path.GetTempPath(), "GarmemexSelf_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                string pkg = Path.Combine(dir, "guncelleme.pak"), files = Path.Combine(dir, "dosyalar");
                DownloadWithBackup(settings.SelfUpdateUrl, settings.SelfUpdateUrlBackup, pkg, "package").GetAwaiter().GetResult();
                var head = new byte[2];
                using (var fs = File.OpenRead(pkg)) fs.Read(head, 0, 2);
                if (head[0] == 'M' && head[1] == 'Z')
                {
                    Directory.CreateDirectory(files);
                    File.Copy(pkg, Path.Combine(files, "ElmeZo-Kurulum.exe"));
                    return files;
                }
                ExtractArchiveWithPassword(pkg, files, settings.SelfUpdatePassword);
                return SingleRootFolder(files);
            }
            catch (Exception ex) { Log("[X] Güncelleme kaynağı alınamadı: " + ex.Message); return null; }
        }

        /// <summary>Starts a hidden .cmd that waits for this process to end, copies newDir over
        /// installDir, starts the program again and removes workDir. True when the script started.</summary>
        private bool LaunchSelfUpdater(string newDir, string installDir, string workDir)
        {
            try
            {
                int pid = Process.GetCurrentProcess().Id;
                string script = Path.Combine(Path.GetTempPath(), "GarmemexGuncelle_" + Guid.NewGuid().ToString("N") + ".cmd");
                File.WriteAllText(script, string.Join("\r\n", new[] {
                    "@echo off", "chcp 65001 >nul", ":bekle",
                    "tasklist /FI \"PID eq " + pid + "\" | find \"" + pid + "\" >nul && (timeout /t 1 /nobreak >nul & goto bekle)",
                    "robocopy \"" + newDir + "\" \"" + installDir + "\" /E /R:5 /W:1 >nul",
                    "start \"\" \"" + AppExeOf(installDir) + "\"",
                    "rmdir /s /q \"" + workDir + "\"",
                    "del \"%~f0\"" }) + "\r\n", new UTF8Encoding(false));
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true });
                Log("Güncelleyici başlatıldı: " + newDir + " → " + installDir);
                return true;
            }
            catch (Exception ex) { Log("[X] Güncelleyici başlatılamadı: " + ex.Message); return false; }
        }

        // ---------------- Ana program: güncelleme ve temiz kurulum ----------------

        /// <summary>ApplyMainUpdate with its failure turned into -1 (the count of files otherwise).</summary>
        private async Task<int> UpdateFiles()
        {
            try { return await ApplyMainUpdate(); }
            catch (Exception ex) { Log("[X] Program güncellemesi başarısız: " + ex.Message); return -1; }
        }

        /// <summary>An .msi beside this program, else one downloaded from MsiUrl; null when neither.</summary>
        private async Task<string> AcquireMsi(string workDir)
        {
            string local = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.msi").FirstOrDefault();
            if (local != null) return local;
            try
            {
                Status("Kurulum dosyası indiriliyor...", 3);
                string msi = Path.Combine(workDir, "kurulum.msi");
                await DownloadWithBackup(settings.MsiUrl, null, msi, "msi");
                return msi;
            }
            catch (Exception ex) { Log("[!] MSI alınamadı: " + ex.Message); return null; }
        }

        /// <summary>A short pause before the .exe wizard, so Windows Installer lets go of the package.</summary>
        private Task WaitBeforeFallback()
        {
            Status("Yedek kurulum sihirbazı hazırlanıyor...", 90);
            return Task.Delay(3000);
        }

        /// <summary>Downloads the backup setup (.exe) from SetupExeUrl and opens its wizard; true when it started.</summary>
        private async Task<bool> RunExeInstaller()
        {
            try
            {
                string exe = Path.Combine(Path.GetTempPath(), "GarmemexKurulum_" + Guid.NewGuid().ToString("N") + ".exe");
                await DownloadWithBackup(settings.SetupExeUrl, null, exe, "exe");
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                Log("Yedek kurulum sihirbazı açıldı: " + exe);
                return true;
            }
            catch (Exception ex) { Log("[X] Yedek kurulum (.exe) başlatılamadı: " + ex.Message); return false; }
        }

        /// <summary>Closes (then kills) every other process whose executable lies under target.</summary>
        private void CloseRunningProgram(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            string dir = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self || !p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                    Log("Kapatılıyor: " + p.ProcessName);
                    if (!p.CloseMainWindow() || !p.WaitForExit(5000)) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
        }

        /// <summary>Copies over a read-only or briefly locked file, trying five times a second apart.</summary>
        static void CopyWithRetry(string src, string dest)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                    File.Copy(src, dest, true);
                    return;
                }
                catch (Exception ex) when (i < 5 && (ex is IOException || ex is UnauthorizedAccessException)) { Thread.Sleep(1000); }
            }
        }

        /// <summary>Deletes the folder with read-only files in it, trying five times a second apart.</summary>
        static void ForceDeleteDirectory(string dir)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
                    Directory.Delete(dir, true);
                    return;
                }
                catch (Exception ex) when (i < 5 && (ex is IOException || ex is UnauthorizedAccessException)) { Thread.Sleep(1000); }
            }
        }

        /// <summary>Gives the local Users group Modify on the folder and all below it; a failure is only logged.</summary>
        private void GrantUsersModify(string dir)
        {
            try
            {
                var acl = Directory.GetAccessControl(dir);
                acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(dir, acl);
            }
            catch (Exception ex) { Log("[!] Klasör izinleri ayarlanamadı: " + ex.Message); }
        }

        /// <summary>A desktop shortcut to TargetDir\RestartExe through WScript.Shell; 1 when made, else 0.</summary>
        private int CreateDesktopShortcut()
        {
            string exe = string.IsNullOrEmpty(settings.RestartExe) ? "" : Path.Combine(settings.TargetDir, settings.RestartExe);
            if (!File.Exists(exe)) { Log("[!] Masaüstü kısayolu oluşturulamadı: program bulunamadı (" + exe + ")."); return 0; }
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileNameWithoutExtension(exe) + ".lnk");
                Type t = Type.GetTypeFromProgID("WScript.Shell", true);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, Activator.CreateInstance(t), new object[] { lnk });
                sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { settings.TargetDir });
                sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Log("[✓] Masaüstü kısayolu oluşturuldu: " + lnk);
                return 1;
            }
            catch (Exception ex) { Log("[X] Masaüstü kısayolu oluşturulamadı: " + ex.Message); return 0; }
        }

        /// <summary>Sets the HtmlAgility key of the appSettings in every *.exe.config of TargetDir.</summary>
        private void SetHtmlAgilityValue(int value)
        {
            int n = 0;
            try
            {
                foreach (string cfg in Directory.GetFiles(settings.TargetDir, "*.exe.config"))
                {
                    var doc = new XmlDocument();
                    doc.Load(cfg);
                    var app = doc.DocumentElement.SelectSingleNode("appSettings") as XmlElement ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("appSettings"));
                    var add = app.SelectSingleNode("add[@key='HtmlAgility']") as XmlElement ?? (XmlElement)app.AppendChild(doc.CreateElement("add"));
                    add.SetAttribute("key", "HtmlAgility");
                    add.SetAttribute("value", value.ToString());
                    doc.Save(cfg);
                    n++;
                }
            }
            catch (Exception ex) { Log("[X] HtmlAgility değeri yazılamadı: " + ex.Message); }
            string msg = n > 0 ? "HtmlAgility değeri " + value + " yapıldı (" + n + " yapılandırma dosyası)."
                               : "HtmlAgility değeri değiştirilemedi: programın yapılandırma dosyası yok (" + settings.TargetDir + ").";
            Log((n > 0 ? "[✓] " : "[X] ") + msg);
            Status(msg, n > 0 ? 100 : 0);
        }

        // ---------------- .NET Desktop Runtime ve Smart App Control ----------------

        /// <summary>The highest installed Windows Desktop Runtime of the major.minor line, or null.</summary>
        static Version InstalledDesktopRuntime(int major, int minor)
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App"))
                {
                    if (k == null) return null;
                    Version v;
                    return k.GetValueNames().Select(n => Version.TryParse(n, out v) ? v : null)
                        .Where(x => x != null && x.Major == major && x.Minor == minor).OrderByDescending(x => x).FirstOrDefault();
                }
            }
            catch { return null; }
        }

        private MaintOutcome FrameworkCheckReport()
        {
            var need = new Version(settings.FrameworkMinVersion);
            var cur = InstalledDesktopRuntime(need.Major, need.Minor);
            if (cur != null && cur >= need)
                return new MaintOutcome(MaintStatus.Ok, ".NET Desktop Runtime " + cur + " kurulu.", "Gereken en az " + need + "; kurulu sürüm yeterli.");
            return new MaintOutcome(cur == null ? MaintStatus.Fail : MaintStatus.Warn,
                cur == null ? ".NET Desktop Runtime kurulu değil." : ".NET Desktop Runtime " + cur + " eski.",
                "Gereken en az " + need + ". '.NET Framework' kutucuğundan indirip kurabilirsiniz.");
        }

        /// <summary>Turns Smart App Control off without asking (policy state 0); Skipped where Windows
        /// has no such policy. The change takes effect after a restart.</summary>
        private MaintOutcome SmartAppControlSilent()
        {
            const string path = @"SYSTEM\CurrentControlSet\Control\CI\Policy", name = "VerifiedAndReputablePolicyState";
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    object state = k == null ? null : k.GetValue(name);
                    if (state == null)
                        return new MaintOutcome(MaintStatus.Skipped, "Smart App Control bu Windows'ta yok, atlandı.", "Smart App Control yalnızca Windows 11'de bulunur.");
                    if (Convert.ToInt32(state) == 0)
                        return new MaintOutcome(MaintStatus.Ok, "Smart App Control kapalı.", "Smart App Control zaten kapalı; programlar engellenmez.");
                    k.SetValue(name, 0, RegistryValueKind.DWord);
                    Log("[!] Smart App Control kapatıldı (yeniden başlatma gerekir).");
                    return new MaintOutcome(MaintStatus.Warn, "Smart App Control kapatıldı.", "Değişikliğin geçerli olması için bilgisayarı yeniden başlatın.");
                }
            }
            catch (Exception ex)
            {
                return new MaintOutcome(MaintStatus.Fail, "Smart App Control ayarlanamadı.", "Yönetici olarak çalıştırın: " + ex.Message);
            }
        }

        // ---------------- Bakım adımları (btnFull) ----------------

        static Tuple<string, Func<Task<MaintOutcome>>> MaintStep(string name, Func<Task<MaintOutcome>> run) { return Tuple.Create(name, run); }

        /// <summary>btnFull: asks whether to reinstall or only update the program, then runs the
        /// maintenance steps in the check window, one row with its outcome per step.</summary>
        private void FullMaintenanceClick(object s, EventArgs e)
        {
            var ans = MessageBox.Show(this, "Temiz kurulum yapılsın mı?\r\n\r\nEvet: program kaldırılıp yeniden kurulur.\r\nHayır: program yalnızca güncellenir.",
                "Tam Bakım", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (ans == DialogResult.Cancel) return;
            ShowMaintSteps("Tam Bakım", new[] {
                ans == DialogResult.Yes ? MaintStep("Temiz kurulum", RunCleanInstall) : MaintStep("Program güncellemesi", RunProgramUpdateStep),
                MaintStep(".NET Desktop Runtime", FrameworkCheckTask), MaintStep("WebView2", WebView2ChecksTask),
                MaintStep("Smart App Control", SmartAppControlTask), MaintStep("Ekran", DisplayChecksTask),
                MaintStep("Windows Güvenliği", SecurityChecksTask), MaintStep("Performans", PerformanceChecksTask),
                MaintStep("Masaüstü kısayolu", () => Task.Run(() => MaintCreateShortcut() > 0
                    ? new MaintOutcome(MaintStatus.Ok, "Masaüstü kısayolu oluşturuldu.", "")
                    : new MaintOutcome(MaintStatus.Warn, "Masaüstü kısayolu oluşturulamadı.", "Ayrıntı işlem kayıtlarında."))) });
        }

        private void SmartAppControlClick(object s, EventArgs e) { ShowMaintSteps("Smart App Control", new[] { MaintStep("Smart App Control", SmartAppControlTask) }); }

        /// <summary>Shows the steps in CheckForm: each runs on the thread pool and its MaintOutcome
        /// becomes a row (Skipped shows as a warning).</summary>
        private void ShowMaintSteps(string title, Tuple<string, Func<Task<MaintOutcome>>>[] steps)
        {
            ShowChecks(title, steps.Select(x => Tuple.Create(MaintStepName(x), (Func<CheckResult>)delegate
            {
                MaintOutcome o;
                try { o = Task.Run(x.Item2).Result; }
                catch (Exception ex) { o = new MaintOutcome(MaintStatus.Fail, "Adım tamamlanamadı.", ex.GetBaseException().Message); }
                return new CheckResult(o.Status == MaintStatus.Ok ? CheckStatus.Ok : o.Status == MaintStatus.Fail ? CheckStatus.Fail : CheckStatus.Warn,
                    MaintStepName(x), o.Summary + (string.IsNullOrEmpty(o.Detail) ? "" : "\n" + o.Detail));
            })).ToArray());
        }
    }
}
