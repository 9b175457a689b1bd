/*
 * Exercises the check pipeline end to end. CheckForm and MainForm.RunCheckGroup turn step
 * delegates into rows, log lines and summaries, and the other facts drive single checks against
 * real machine state or a local HTTP stub. StartStub launches the stub script on a free loopback
 * port and polls until it accepts connections. WithSettings writes settings keys, runs a body and
 * restores the user ini file, and ShowAndWait pumps the WinForms message loop until a log
 * condition holds. Tests that touch the registry, temp files or the stub undo their changes in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElmeZo.Tests {
    public class ChecksTests {
        /// <summary>
        /// Resolves the repository root from this source file's compile-time path by going two
        /// folders up from the test project folder, which is where the stubs folder is found.
        /// </summary>
        static string Repo([CallerFilePath] string f = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f), "..", "..")); }

        static Process StartStub(out int port, string files) {
            // Binding to port 0 lets the OS choose a free port, and stopping the listener at once
            // leaves that number free for the stub process to bind.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // The stub receives the port and the folder it serves files from as arguments, and
            // with UseShellExecute off python3 is started directly.
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo(), "stubs", "test_server.py") + "\" " + port + " \"" + files + "\"") { UseShellExecute = false });
            // Polls up to 100 times at 100 ms intervals, about ten seconds in all, until a TCP
            // connect succeeds, then returns the still-running process; each probe client is
            // disposed at once.
            for (int i = 0; i < 100; i++) { try { using (new TcpClient("127.0.0.1", port)) return p; } catch { Thread.Sleep(100); } }
            throw new Exception("stub did not start");
        }

        /// <summary>Sets settings keys for the duration of body, then puts the ini file back as it was.</summary>
        static void WithSettings(Action body, params string[] kv) {
            // The ini bytes are read before any Set call so the finally block can restore them;
            // when no ini existed, the finally deletes the one the Set calls created.
            string ini = Settings.UserIniPath; byte[] old = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
            var s = new Settings();
            // kv is read as key/value pairs at indexes 0/1, 2/3 and so on, so callers pass an even
            // count.
            for (int i = 0; i < kv.Length; i += 2) s.Set(kv[i], kv[i + 1]);
            try { body(); } finally { if (old != null) File.WriteAllBytes(ini, old); else File.Delete(ini); }
        }

        static List<string> ShowAndWait(Form f, List<string> log, Func<bool> done) {
            // With a WindowsFormsSynchronizationContext on this thread, work the form posts to the
            // context comes back here, where the loop below runs it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            f.Show();
            var sw = Stopwatch.StartNew();
            // Pumps messages every 10 ms until done() holds or 30 seconds pass; a timeout returns
            // quietly and leaves the failure to the assertions that follow.
            while (!done() && sw.ElapsedMilliseconds < 30000) { Application.DoEvents(); Thread.Sleep(10); }
            return log;
        }

        static IEnumerable<T> All<T>(Control c) where T : Control {
            // Depth-first walk that yields each match before its descendants, so rows come back in
            // the order they sit in their parents' Controls collections.
            foreach (Control k in c.Controls) { if (k is T) yield return (T)k; foreach (var x in All<T>(k)) yield return x; }
        }

        /// <summary>
        /// Builds the (label, step) pair that CheckForm and RunCheckGroup take as their steps.
        /// </summary>
        static Tuple<string, Func<CheckResult>> Step(string label, Func<CheckResult> f) { return Tuple.Create(label, f); }

        [Fact]
        public void CheckForm_runs_each_step_off_the_ui_thread_shows_a_card_and_logs_a_coloured_line() {
            // stepThread starts equal to the UI thread id, so the NotEqual check below holds only
            // if the first step really ran, and ran on another thread.
            int ui = Thread.CurrentThread.ManagedThreadId, stepThread = ui, actionRuns = 0;
            var log = new List<string>();
            // The four steps cover Ok, Warn, a thrown exception and a Fail whose AutoRun action
            // runs with SkipRefresh set.
            var steps = new[] {
                Step("Bir", () => { stepThread = Thread.CurrentThread.ManagedThreadId; return new CheckResult(CheckStatus.Ok, "", "Değer: 1\nSonuç: Her şey yolunda."); }),
                Step("İki", () => new CheckResult(CheckStatus.Warn, "", "Dikkat edilmeli")),
                Step("Üç", () => { throw new InvalidOperationException("okunamadı"); }),
                Step("Dört", () => new CheckResult(CheckStatus.Fail, "", "Kapalı") { AutoRun = true, SkipRefresh = true, ActionText = "Aç",
                    Action = () => { actionRuns++; return "Açıldı."; } }) };
            // log.Add is the logging sink, so every line the form writes lands in this list in
            // order.
            using (var f = new CheckForm("Deneme", log.Add, null, steps)) {
                // The summary line holds the form title followed by a colon, so waiting for it
                // waits until every step has finished.
                ShowAndWait(f, log, () => log.Any(l => l.Contains("Deneme:")));
                var rows = All<ResultRow>(f).ToList();
                Assert.Equal(new[] { "Bir", "İki", "Üç", "Dört" }, rows.Select(r => r.Current.Title));
                // The throwing step shows as Fail, and Dört shows Ok with the action's return text
                // as its Detail, without the step being called again.
                Assert.Equal("Ok Warn Fail Ok", string.Join(" ", rows.Select(r => r.Current.Status)));
                Assert.Equal("Açıldı.", rows[3].Current.Detail);
            }
            Assert.NotEqual(ui, stepThread);
            Assert.Equal(1, actionRuns);
            // The expected log encodes the rules: only the text after "Sonuç: " is logged when
            // present, an exception becomes a Fail line carrying its message, and an AutoRun
            // action logs its own text and then the row again. The summary counts final states (2
            // Ok, 1 Warn, 1 Fail) under [X] because one row failed.
            Assert.Equal(new[] { "[✓] Bir: Her şey yolunda.", "[!] İki: Dikkat edilmeli", "[X] Üç: Kontrol yapılamadı: okunamadı",
                "[X] Dört: Kapalı", "Açıldı.", "[✓] Dört: Açıldı.", "[X] Deneme: 2 başarılı, 1 uyarı, 1 sorun." }, log);

            // While a step runs, each Tick repaints the progress strip beside the icon as well.
            using (var row = new ResultRow(600)) {
                // Reading Handle forces the window to exist; without a handle, the Invalidate
                // calls made by Tick would raise no Invalidated events.
                IntPtr h = row.Handle; row.Set(new CheckResult(CheckStatus.Running, "Beş", ""));
                var dirty = new List<System.Drawing.Rectangle>(); row.Invalidated += (s, e) => dirty.Add(e.InvalidRect);
                row.Tick(90);
                // In a 600 px row the strip sits at x 74, y 46 and is 400 px wide and 5 px high;
                // any invalidated rectangle that covers it passes.
                Assert.Contains(dirty, r => r.Contains(new System.Drawing.Rectangle(74, 46, 400, 5)));
            }
        }

        [Fact]
        public void CheckForm_counts_the_summary_again_after_a_row_action_and_words_a_clean_one_without_a_warning() {
            // The action flips installed, so the step returns Fail the first time and Ok when it
            // runs again after the click.
            bool installed = false;
            var log = new List<string>();
            var steps = new[] { Step("Tek", () => installed ? new CheckResult(CheckStatus.Ok, "", "Sonuç: kurulu")
                : new CheckResult(CheckStatus.Fail, "", "Yok") { ActionText = "Kur", Action = () => { installed = true; return "Kuruldu."; } }) };
            using (var f = new CheckForm("Deneme", log.Add, null, steps)) {
                ShowAndWait(f, log, () => log.Any(l => l.Contains("Deneme:")));
                // Clicking the row button runs the action and then the step again, which produces
                // a second summary line.
                All<Button>(f).First(b => b.Text == "Kur").PerformClick();
                // Waiting for exactly two summary lines shows that the summary is recounted after
                // an action instead of keeping the first count.
                ShowAndWait(f, log, () => log.Count(l => l.Contains("Deneme:")) == 2);
                // When every row is Ok, the summary uses the all-passed wording with the count in
                // parentheses and no warning.
                Assert.Contains(All<Label>(f), l => l.Text == "✓ Tümü başarılı (1).");
            }
            Assert.Equal("[✓] Deneme: Tümü başarılı (1).", log.Last());
        }

        [Fact]
        public void RunCheckGroup_maps_the_worst_status_and_runs_AutoRun_actions_then_checks_again() {
            var ok = MainForm.RunCheckGroup(new[] { Step("A", () => new CheckResult(CheckStatus.Ok, "", "x")) }).Result;
            Assert.Equal(MaintStatus.Ok, ok.Status);
            int calls = 0;
            // calls counts invocations: the first returns Fail with an AutoRun action and the
            // second returns Ok, so the group has to run the action and then call the step again.
            var fixedStep = Step("Onar", () => ++calls == 1
                ? new CheckResult(CheckStatus.Fail, "", "bozuk") { AutoRun = true, Action = () => "onarıldı" }
                : new CheckResult(CheckStatus.Ok, "", "Sonuç: düzeldi"));
            // The worst status wins: after the repair Onar is Ok and B is Warn, so the group
            // reports Warn.
            var warn = MainForm.RunCheckGroup(new[] { fixedStep, Step("B", () => new CheckResult(CheckStatus.Warn, "", "az")) }).Result;
            Assert.Equal(MaintStatus.Warn, warn.Status);
            // Two calls means the step ran once before its action and once after.
            Assert.Equal(2, calls);
            Assert.Equal("1 başarılı, 1 uyarı, 0 sorun.", warn.Summary);
            // The detail puts the action output, prefixed with "> ", ahead of the rechecked rows,
            // one per line, using the same marks as the form log.
            Assert.Equal("> onarıldı\n[✓] Onar: düzeldi\n[!] B: az", warn.Detail);
        }

        [Fact]
        public void SpeedTest_measures_download_upload_and_latency_against_the_stub() {
            // The stub serves the temp folder, but this test only uses its /speed endpoint.
            int port; var stub = StartStub(out port, Path.GetTempPath());
            try {
                WithSettings(() => {
                    // RunStep is called directly on a step, so no form is shown.
                    var r = CheckForm.RunStep(SpeedTest.Steps()[0]);
                    Assert.Equal("İnternet Hızı", r.Title);
                    Assert.Equal(CheckStatus.Ok, r.Status);
                    Assert.Equal(new[] { "İndirme", "Yükleme", "Gecikme" }, r.Metrics.Select(m => m.Item1));
                    Assert.All(r.Metrics, m => Assert.NotEqual("-", m.Item2));
                    // The gauge value has to lie between 0.1 and 1 inclusive.
                    Assert.InRange(r.Gauge, 0.1, 1);
                    // The query asks the stub for 8388608 bytes (8 × 1024 × 1024), shown as 8,0
                    // MB; replacing '.' with ',' lets the check pass under a culture that writes a
                    // decimal point as well as one that writes a comma.
                    Assert.Contains("Test verisi: 8,0 MB", r.Detail.Replace('.', ','));
                }, "speedtesturl", "http://127.0.0.1:" + port + "/speed?bytes=8388608");
                // An empty speed test URL has to produce a Fail result instead of throwing.
                WithSettings(() => Assert.Equal(CheckStatus.Fail, CheckForm.RunStep(SpeedTest.Steps()[0]).Status), "speedtesturl", "");
            } finally { stub.Kill(); stub.WaitForExit(); }
        }

        [Fact]
        public void ResourceUsage_Measure_groups_this_process_with_its_cpu_and_memory() {
            bool stop = false;
            // A busy background thread keeps this process's CPU use well above zero during
            // Measure; the Volatile read and write make the stop flag visible across threads.
            var spin = new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true };
            spin.Start();
            List<ProcUsage> rows;
            // CPU time and a stopwatch are captured just before Measure, so the test can compute
            // its own CPU share over the same span.
            var self = Process.GetCurrentProcess(); var cpu0 = self.TotalProcessorTime; var sw = Stopwatch.StartNew();
            try { rows = ResourceUsage.Measure(600); } finally { Volatile.Write(ref stop, true); }
            self.Refresh();
            // own is CPU time divided by wall time across all cores, as a percentage: for example,
            // 600 ms of CPU over 600 ms on 4 cores gives 25.
            double own = (self.TotalProcessorTime - cpu0).TotalMilliseconds / (sw.Elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
            // Measure groups processes, so the row whose Pids contain this process id is checked;
            // Single also fails if the id appears in two groups.
            var me = rows.Single(r => r.Pids.Contains(self.Id));
            // The measured share may be as low as half of own to allow for sampling differences,
            // and the upper bound of 100.5 allows for rounding.
            Assert.InRange(me.CpuPercent, own * 0.5, 100.5);
            Assert.True(me.RamPercent > 0);
            Assert.NotNull(me.Note);
            // Paths under the temp folder or a user's Downloads folder are flagged, and a Program
            // Files path is not.
            Assert.True(ResourceUsage.FromTempOrDownloads(Path.Combine(Path.GetTempPath(), "x.exe")));
            Assert.True(ResourceUsage.FromTempOrDownloads(@"C:\Users\a\Downloads\miner.exe"));
            Assert.False(ResourceUsage.FromTempOrDownloads(@"C:\Program Files\App\app.exe"));
        }

        [Fact]
        public void PortSecurity_lists_listening_ports_with_their_scope() {
            // One listener is bound to loopback and one to all interfaces, both on OS-chosen
            // ports, so each row can be picked out by its port.
            var local = new TcpListener(IPAddress.Loopback, 0); var any = new TcpListener(IPAddress.Any, 0);
            local.Start(); any.Start();
            try {
                var rows = PortSecurityForm.ScanPorts();
                var l = rows.Single(p => p.Port == ((IPEndPoint)local.LocalEndpoint).Port);
                var a = rows.Single(p => p.Port == ((IPEndPoint)any.LocalEndpoint).Port);
                Assert.False(l.AllInterfaces); Assert.Equal(CheckStatus.Ok, l.Status); Assert.Equal("Yalnızca bu bilgisayar", l.Note);
                Assert.True(a.AllInterfaces); Assert.Equal("Ağdan erişilebilir", a.Note);
                // Rows must come ordered by status, highest first, then by port ascending.
                Assert.Equal(rows.OrderByDescending(p => p.Status).ThenBy(p => p.Port).Select(p => p.Port), rows.Select(p => p.Port));
            } finally { local.Stop(); any.Stop(); }
        }

        [Fact]
        public void StartupCheck_flags_temp_programs_and_missing_files_in_the_Run_key() {
            // A unique temp name keeps runs apart; the file is really written, so it is flagged
            // for its location and not for being missing.
            string tempExe = Path.Combine(Path.GetTempPath(), "elz_start_" + Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(tempExe, "x");
            // Adds two current-user Run entries: a quoted path that doesn't exist followed by an
            // argument, and an unquoted existing temp path followed by a switch.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                k.SetValue("ElzMissing", "\"/opt/yok/olmayan.exe\" -min");
                k.SetValue("ElzTemp", tempExe + " /background");
            }
            try {
                var rows = StartupCheckForm.ScanStartup();
                var miss = rows.Single(r => r.Name == "ElzMissing"); var tmp = rows.Single(r => r.Name == "ElzTemp");
                // Parsing strips the quotes and any trailing arguments; a missing file is reported
                // as Warn, while a program in temp is reported as Fail.
                Assert.Equal("/opt/yok/olmayan.exe", miss.Path); Assert.Equal(CheckStatus.Warn, miss.Status);
                Assert.Equal(tempExe, tmp.Path); Assert.Equal(CheckStatus.Fail, tmp.Status);
                // Fail rows are listed before Warn rows.
                Assert.True(rows.IndexOf(tmp) < rows.IndexOf(miss));
            } finally {
                // Removes both test values and the temp file, so the Run key is left as it was
                // before the test.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) { k.DeleteValue("ElzMissing"); k.DeleteValue("ElzTemp"); }
                File.Delete(tempExe);
            }
        }

        [Fact]
        public void ProxyTestForm_tests_the_configured_proxy_through_the_stub() {
            int port; var stub = StartStub(out port, Path.GetTempPath());
            try {
                var log = new List<string>();
                WithSettings(() => {
                    using (var f = new ProxyTestForm(log.Add, null)) ShowAndWait(f, log, () => log.Any(l => l.Contains("Proxy Testi:")));
                }, "proxytestaddress", "127.0.0.1:" + port, "proxytesturl", "http://127.0.0.1:" + port + "/speed?bytes=1234");
                Assert.Equal("[✓] Proxy Sunucusuna Bağlantı: Proxy sunucusu bağlantı kabul ediyor.", log[0]);
                Assert.Equal("[✓] Proxy Üzerinden İnternet Erişimi: Proxy üzerinden internete erişiliyor.", log[1]);
                // A path the stub does not serve has to make the fetch Fail.
                Assert.Equal(CheckStatus.Fail, ProxyTestForm.TestFetch("127.0.0.1", port, "http://127.0.0.1:" + port + "/yok").Status);
            } finally { stub.Kill(); stub.WaitForExit(); }
            // Once the stub has been killed nothing listens on that port, so a plain connect has
            // to Fail.
            Assert.Equal(CheckStatus.Fail, ProxyTestForm.TestConnect("127.0.0.1", port).Status);
        }

        [Fact]
        public void HelperApps_downloads_the_installer_from_the_configured_folder_and_refuses_a_web_page() {
            string dir = Path.Combine(Path.GetTempPath(), "elz_files_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Takes the first non-interactive helper app and writes an HTML page under its
            // installer file name, in a fresh folder the stub serves.
            var app = HelperApp.All().First(a => !a.Interactive);
            File.WriteAllText(Path.Combine(dir, app.FileName), "<html>indirme sayfası</html>");
            int port; var stub = StartStub(out port, dir);
            try {
                var log = new List<string>();
                WithSettings(() => {
                    using (var f = new HelperAppsForm(log.Add, null)) {
                        // Install is private, so it is reached by reflection and invoked on a pool
                        // thread; its exception comes back wrapped by Invoke and Wait, so
                        // ex.ToString() is searched to reach the inner message.
                        var install = typeof(HelperAppsForm).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Instance);
                        var ex = Assert.ThrowsAny<Exception>(() => Task.Run(() => install.Invoke(f, new object[] { app, (Action<string>)(s => { }) })).Wait());
                        Assert.Contains("kurulum dosyası değil", ex.ToString());
                    }
                }, "helperappsurl", "http://127.0.0.1:" + port + "/files/");
                // The download-start line is logged before the content check rejects the file.
                Assert.Equal(app.Name + " indiriliyor...", log[0]);
            } finally { stub.Kill(); stub.WaitForExit(); Directory.Delete(dir, true); }
        }

        [Fact]
        public void WebView2Check_reads_the_runtime_version_and_offers_an_install_when_missing() {
            const string key = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            // Runs only when no WebView2 runtime is detected: it checks the install offer, then
            // writes a version under the current-user EdgeUpdate client key, expects Ok with that
            // version and no action, and deletes the key afterwards.
            if (WebView2Check.InstalledVersion() == null) {
                var miss = CheckForm.RunStep(WebView2Check.Steps()[0]);
                Assert.Equal(CheckStatus.Fail, miss.Status);
                Assert.Equal("İndir ve Kur", miss.ActionText); Assert.NotNull(miss.Action); Assert.NotNull(miss.ConfirmText);
                using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("pv", "131.0.2903.70");
                try {
                    var r = CheckForm.RunStep(WebView2Check.Steps()[0]);
                    Assert.Equal(CheckStatus.Ok, r.Status); Assert.StartsWith("Sürüm: 131.0.2903.70", r.Detail); Assert.Null(r.Action);
                } finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
            }
        }

        [Fact]
        public void DisplayChecks_give_a_verdict_for_each_step() {
            // Each step runs directly, and every Detail has to contain a verdict line.
            var rs = DisplayChecks.Steps().Select(CheckForm.RunStep).ToList();
            Assert.Equal(new[] { "Ekran Çözünürlüğü", "Ölçeklendirme (DPI)", "Renk Derinliği" }, rs.Select(r => r.Title));
            Assert.All(rs, r => Assert.Contains("\nSonuç: ", r.Detail));
            var b = Screen.PrimaryScreen.Bounds;
            // Status is asserted only for a primary screen smaller than 1024×600, which has to
            // Fail.
            if (b.Width < 1024 || b.Height < 600) Assert.Equal(CheckStatus.Fail, rs[0].Status);
        }

        // ---------- SecurityChecks.Evaluate* ----------

        [Fact]
        public void EvaluateSignIn_fails_on_auto_logon_or_blank_password_without_pin_and_warns_when_unknown() {
            // The cases show the second argument as whether the password is blank (null when
            // unknown), the third as whether a PIN exists and the fourth as auto logon; auto logon
            // fails even with a PIN.
            Assert.Equal(CheckStatus.Fail, SecurityChecks.EvaluateSignIn("ali", false, true, true).Status);
            var blank = SecurityChecks.EvaluateSignIn("ali", true, false, false);
            Assert.Equal(CheckStatus.Fail, blank.Status); Assert.Contains("Oturum parolası: YOK (boş)", blank.Detail);
            // A blank password together with a PIN counts as protected.
            Assert.Equal(CheckStatus.Ok, SecurityChecks.EvaluateSignIn("ali", true, true, false).Status);
            var unknown = SecurityChecks.EvaluateSignIn("ali", null, true, false);
            Assert.Equal(CheckStatus.Warn, unknown.Status); Assert.Contains("belirlenemedi", unknown.Detail);
            var ok = SecurityChecks.EvaluateSignIn("ali", false, false, false);
            Assert.Equal(CheckStatus.Ok, ok.Status); Assert.StartsWith("Kullanıcı hesabı: ali", ok.Detail); Assert.EndsWith("Sonuç: Açılışta parola veya PIN korumalı.", ok.Detail);
        }

        [Fact]
        public void EvaluateActivation_passes_only_status_1() {
            // The edition channel is appended in parentheses after the product name when it is
            // given.
            var ok = SecurityChecks.EvaluateActivation(1, "Windows(R), Professional edition", "Retail");
            Assert.Equal(CheckStatus.Ok, ok.Status); Assert.StartsWith("Ürün: Windows(R), Professional edition (Retail)\nLisans durumu: Etkinleştirildi", ok.Detail);
            // A null status means no product key, and the product line is dropped.
            var none = SecurityChecks.EvaluateActivation(null, null, null);
            Assert.Equal(CheckStatus.Fail, none.Status); Assert.StartsWith("Lisans durumu: Ürün anahtarı yüklü değil", none.Detail);
            Assert.Contains("Bildirim modunda", SecurityChecks.EvaluateActivation(5, "W", "").Detail);
            // An unlisted status such as 9 fails and shows the raw number; a null channel leaves
            // the product name with nothing appended.
            var odd = SecurityChecks.EvaluateActivation(9, "W", null);
            Assert.Equal(CheckStatus.Fail, odd.Status); Assert.Contains("Lisans durumu: Bilinmiyor (9)", odd.Detail); Assert.Contains("Ürün: W\n", odd.Detail);
        }

        [Fact]
        public void EvaluateWindowsUpdate_fails_on_any_disabled_service_policy_or_active_pause() {
            // A fixed now keeps the pause comparisons repeatable: a pause that ended one day
            // before now passes, and one ending three days after now fails.
            var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
            var ok = SecurityChecks.EvaluateWindowsUpdate(null, null, null, null, now.AddDays(-1), new DateTime(2026, 5, 20, 10, 0, 0, DateTimeKind.Utc), now);
            Assert.Equal(CheckStatus.Ok, ok.Status); Assert.StartsWith("Otomatik güncelleme açık.\nSon başarılı güncelleme kurulumu: ", ok.Detail);
            // Values 3, 2, 0 and 4 in the four service and policy slots all pass, and with no
            // install date the detail is only the enabled line.
            Assert.Equal("Otomatik güncelleme açık.", SecurityChecks.EvaluateWindowsUpdate(3, 2, 0, 4, null, null, now).Detail);
            // A 4 in the first or second slot marks a service as disabled; a 1 in the third or
            // fourth slot marks a blocking policy.
            Assert.Contains("Windows Update hizmeti devre dışı", SecurityChecks.EvaluateWindowsUpdate(4, null, null, null, null, null, now).Detail);
            Assert.Contains("UsoSvc", SecurityChecks.EvaluateWindowsUpdate(null, 4, null, null, null, null, now).Detail);
            Assert.Equal(CheckStatus.Fail, SecurityChecks.EvaluateWindowsUpdate(null, null, 1, null, null, null, now).Status);
            Assert.Equal(CheckStatus.Fail, SecurityChecks.EvaluateWindowsUpdate(null, null, null, 1, null, null, now).Status);
            var paused = SecurityChecks.EvaluateWindowsUpdate(null, null, null, null, now.AddDays(3), null, now);
            Assert.Equal(CheckStatus.Fail, paused.Status); Assert.Contains("duraklatılmış", paused.Detail);
        }

        [Fact]
        public void EvaluateWindows_fails_windows_10_and_ended_versions_and_warns_on_unknown_ones() {
            var w10 = SecurityChecks.EvaluateWindows("Windows 10 Pro", "Professional", "22H2", 19045, 5247);
            Assert.Equal(CheckStatus.Fail, w10.Status); Assert.Contains("Sürüm: 22H2   Derleme: 19045.5247", w10.Detail); Assert.Contains("14 Ekim 2025", w10.Detail);
            // Build 26200 is reported as Windows 11 even though the product name says Windows 10,
            // and a null revision leaves the bare build number.
            var w11 = SecurityChecks.EvaluateWindows("Windows 10 Pro", "Enterprise", "25H2", 26200, null);
            Assert.Equal(CheckStatus.Ok, w11.Status); Assert.StartsWith("İşletim sistemi: Windows 11 Pro", w11.Detail);
            Assert.EndsWith("Sonuç: Windows 11 güncel ve destekleniyor.", w11.Detail); Assert.Contains("Derleme: 26200\n", w11.Detail);
            var ended = SecurityChecks.EvaluateWindows("Windows 10 Home", "Core", "21H2", 22000, 1);
            Assert.Equal(CheckStatus.Fail, ended.Status); Assert.Contains("10.10.2023 tarihinde SONA ERDİ", ended.Detail);
            Assert.EndsWith("Windows 11'in güncel sürümüne yükseltin.", ended.Detail);
            // An empty version shows as "-", and an unrecognised build is given a Warn instead of
            // a verdict.
            var unknown = SecurityChecks.EvaluateWindows("Windows 10 Pro", "Professional", "", 23000, null);
            Assert.Equal(CheckStatus.Warn, unknown.Status); Assert.Contains("Sürüm: -", unknown.Detail); Assert.Contains("Destek durumu: bilinmiyor", unknown.Detail);
            // LTSC editions are left as unknown and get a Warn.
            var ltsc = SecurityChecks.EvaluateWindows("Windows 10 Enterprise LTSC 2021", "EnterpriseS", "21H2", 19044, null);
            Assert.Equal(CheckStatus.Warn, ltsc.Status); Assert.Contains("Destek durumu: bilinmiyor", ltsc.Detail);
            // Windows 8.1 fails as ended without any advice to upgrade to Windows 11.
            var w81 = SecurityChecks.EvaluateWindows("Windows 8.1 Pro", "Professional", "", 9600, null);
            Assert.Equal(CheckStatus.Fail, w81.Status); Assert.Contains("10.01.2023 tarihinde SONA ERDİ", w81.Detail); Assert.DoesNotContain("Windows 11", w81.Detail);
        }
    }
}
