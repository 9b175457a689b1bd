/*
 * Holds the main window's tool actions. Most menu clicks either open a modal tool form, passing it
 * the shared Log callback and the window icon, or hand a list of named check steps to ShowChecks
 * for display or to RunCheckGroup for maintenance runs. Two hand-built dialogs reuse
 * FolderDialogShell and MakeFlatRoundButton: one shows the browser-lock failure log and one asks
 * for a new lock password. All DNS presets go through DoSetDns. Chat and session handlers read
 * shared form state such as currentPage, chatPeer, chatUnread and authedUser, and session
 * revocation is moved onto the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Ends other processes that run under this executable's name and have no main window,
        /// leaving the current process and any windowed instance running.
        /// </summary>
        private static void StopTestAgents()
        {
            foreach (Process p in Native.SameExeProcesses())
            {
                // Each kill sits in its own try block, so a process that has already exited or
                // cannot be opened does not stop the loop over the rest.
                try
                {
                    if (p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle == IntPtr.Zero) p.Kill();
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows the failure records from BrowserLockConfig.Fails in a modal list with date,
        /// browser, user and event columns.
        /// </summary>
        private void ShowBrowserFails()
        {
            Form dlg = FolderDialogShell("Başarısız denemeler", "Tarayıcı Kilidi olay kaydı (en yeni üstte)", new Size(640, 460));
            ListView lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.25f) };
            lv.Columns.Add("Tarih", 150); lv.Columns.Add("Tarayıcı", 130); lv.Columns.Add("Kullanıcı", 110); lv.Columns.Add("Olay", 230);
            // Each record must hold at least four strings, and only indexes 0 to 3 are shown.
            foreach (string[] f in BrowserLockConfig.Fails()) lv.Items.Add(new ListViewItem(new string[] { f[0], f[1], f[2], f[3] }));
            // When there are no records, a placeholder row is shown in the browser column so the
            // list is never blank.
            if (lv.Items.Count == 0) lv.Items.Add(new ListViewItem(new string[] { "", "Kayıt yok", "", "" }));
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 6), BackColor = Color.White };
            body.Controls.Add(lv);
            dlg.Controls.Add(body);
            // BringToFront makes the fill panel dock last, so it takes only the space the shell's
            // other docked controls leave free.
            body.BringToFront();

            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.FromArgb(248, 250, 253) };
            Button closeB = new Button { Size = new Size(110, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(closeB, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Kapat", '\uE711', 12);
            Button clearB = new Button { Size = new Size(150, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(clearB, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(254, 242, 242), Color.FromArgb(254, 226, 226), Color.FromArgb(240, 180, 180), 1.3f, FlRed, "Kaydı temizle", '\uE74D', 12);
            // The button's right edge sits at x 616, so a 110-wide button starts at 506, mirroring
            // the clear button's 24-pixel left margin.
            closeB.Location = new Point(616 - closeB.Width, 12);
            clearB.Location = new Point(24, 12);
            closeB.Click += delegate { dlg.Close(); };
            clearB.Click += delegate
            {
                // Clearing is ignored unless the process is elevated or BrowserLockConfig is in
                // test mode, and the dialog stays open in either case.
                if (!BrowserLockConfig.TestMode && !IsElevated()) return;
                if (MessageBox.Show(dlg, "Olay kaydı silinsin mi?", "Tarayıcı Kilidi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                BrowserLockConfig.ClearFails();
                // The list is reset to the same placeholder row used for an empty log, so it
                // matches what a reopened dialog would show.
                lv.Items.Clear();
                lv.Items.Add(new ListViewItem(new string[] { "", "Kayıt yok", "", "" }));
            };
            bar.Controls.Add(closeB);
            bar.Controls.Add(clearB);
            dlg.Controls.Add(bar);
            dlg.ShowDialog(this);
            // Forms shown with ShowDialog are not disposed when they close, so the dialog is
            // disposed here after it returns.
            dlg.Dispose();
        }

        // Yeni şifre oluşturma diyaloğu. Vazgeçilirse -> null.
        private string AskNewBrowserPassword(string title, string subtitle)
        {
            // result stays null unless the save handler accepts the input, so leaving by the
            // cancel button or the window frame returns null.
            string result = null;
            Form dlg = FolderDialogShell(title, subtitle, new Size(460, 330));
            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            dlg.Controls.Add(body);
            body.BringToFront();
            body.Controls.Add(new Label { Text = "Şifre", Location = new Point(26, 14), AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Color.FromArgb(60, 70, 86), BackColor = Color.White });
            TextBox t1 = RoundInput(body, 26, 36, 408, 42, true, 14);
            body.Controls.Add(new Label { Text = "Şifre tekrar", Location = new Point(26, 88), AutoSize = true, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = Color.FromArgb(60, 70, 86), BackColor = Color.White });
            TextBox t2 = RoundInput(body, 26, 110, 408, 42, true, 14);
            // The hint starts grey, and the save handler turns it red to show validation errors.
            Label msg = new Label { Location = new Point(26, 158), Size = new Size(408, 18), Font = new Font("Segoe UI", 8.75f), ForeColor = Color.FromArgb(110, 118, 130), BackColor = Color.White, Text = "En az 6 karakter. Şifre kaydedilmez; yalnızca doğrulama özeti saklanır." };
            body.Controls.Add(msg);

            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.FromArgb(248, 250, 253) };
            Button okB = new Button { Size = new Size(150, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10f) };
            MakeFlatRoundButton(okB, 10, Color.FromArgb(248, 250, 253), BlIndigo, Color.FromArgb(99, 90, 240), Color.FromArgb(67, 56, 202), BlIndigo, 0f, Color.White, "Kaydet", '\uE73E', 14);
            Button cancelB = new Button { Size = new Size(110, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(cancelB, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Vazgeç", '\uE711', 12);
            okB.Location = new Point(436 - okB.Width, 12);
            // The cancel button sits 10 pixels left of save: save starts at 436 - 150 = 286, and
            // cancel at 286 - 10 - 110 = 166.
            cancelB.Location = new Point(okB.Left - 10 - cancelB.Width, 12);
            okB.Click += delegate
            {
                // Length is checked before the match. For example, "abc12" typed in both boxes
                // fails on length, while a mismatch selects only the second box for retyping.
                msg.ForeColor = FlRed;
                if (t1.Text.Length < 6) { msg.Text = "Şifre en az 6 karakter olmalı."; t1.Focus(); return; }
                if (t1.Text != t2.Text) { msg.Text = "Şifreler aynı değil."; t2.SelectAll(); t2.Focus(); return; }
                result = t1.Text;
                dlg.Close();
            };
            cancelB.Click += delegate { dlg.Close(); };
            bar.Controls.Add(okB);
            bar.Controls.Add(cancelB);
            dlg.Controls.Add(bar);
            // AcceptButton sends the Enter key through the same validation as clicking save.
            dlg.AcceptButton = okB;
            // Focus is set in Shown because the text box cannot take focus before the dialog is
            // visible.
            dlg.Shown += delegate { t1.Focus(); };
            dlg.ShowDialog(this);
            dlg.Dispose();
            // The typed text is returned to the caller as it is, and this method stores nothing.
            return result;
        }

        private void ChatViewActivated(object s, EventArgs e)
        {
            // When the window is activated on the chat page with no lock overlay, this clears the
            // unread mark for the open peer. The badge and list are redrawn only if Remove found
            // an entry, so repeated activations do nothing.
            if (currentPage == "Sohbet" && lockOverlay == null && !string.IsNullOrEmpty(chatPeer) && chatUnread.Remove(chatPeer))
            { UpdateChatBadge(); RefreshChatList(); }
        }

        private void OnSessionRevoked()
        {
            // BeginInvoke runs the logout on the UI thread whatever thread calls this. The catch
            // absorbs the exception BeginInvoke throws when the window handle does not exist.
            try { BeginInvoke(new Action(() =>
            {
                // If no user is signed in, nothing happens and no expiry message is shown.
                if (authedUser != null)
                {
                    SecureLogout("sunucu oturumu sona erdi");
                    MessageBox.Show(this, "Oturumunuzun süresi doldu. Lütfen yeniden giriş yapın.", "Oturum", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            })); } catch { }
        }

        /// <summary>
        /// Cycles the theme through modes 0, 1 and 2 and then back to 0. For example, from mode 2,
        /// (2 + 1) % 3 = 0.
        /// </summary>
        private void ThemeCycleClick(object s, EventArgs e) { ApplyThemeMode((Theme.Mode + 1) % 3); }

        // ====== Araçlar ======

        private void WebView2CheckClick(object s, EventArgs e) { ShowChecks("WebView2 Kontrolü", WebView2Check.Steps()); }
        private void HelperAppsClick(object s, EventArgs e)
        {
            // Each tool form gets Log as its output callback and the main icon. AutoTheme runs
            // before ShowDialog so the form opens already themed, and using disposes it after it
            // closes.
            using (HelperAppsForm dlg = new HelperAppsForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }

        private void SpeedTestClick(object s, EventArgs e) { ShowChecks("Hız Testi", SpeedTest.Steps()); }
        private void ApkClick(object s, EventArgs e) { ShowApkDialog(); }
        private void ProxyTestClick(object s, EventArgs e)
        {
            using (ProxyTestForm dlg = new ProxyTestForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }

        private void FirewallPortClick(object s, EventArgs e) { ShowFirewallPortDialog(); }
        private void LocalIpClick(object s, EventArgs e) { ShowLocalIpDialog(); }
        private void NetworkSecurityClick(object s, EventArgs e)
        {
            using (NetworkSecurityForm dlg = new NetworkSecurityForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }

        private void SecurityChecksClick(object s, EventArgs e) { ShowChecks("Windows Güvenlik Kontrolü", SecurityChecks.Steps()); }
        private void PerformanceChecksClick(object s, EventArgs e) { ShowChecks("Performans Kontrolü", PerformanceChecks.Steps()); }
        private void PerformanceSpeedClick(object s, EventArgs e)
        {
            // Performance steps run first and speed steps after them, all in one results dialog.
            ShowChecks("Performans ve Hız Testi", PerformanceChecks.Steps().Concat(SpeedTest.Steps()).ToArray());
        }

        private void DisplayChecksClick(object s, EventArgs e) { ShowChecks("Ekran Kontrolü", DisplayChecks.Steps()); }

        private void ResourceUsageClick(object s, EventArgs e)
        {
            using (ResourceUsageForm dlg = new ResourceUsageForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }
        private void PortSecurityClick(object s, EventArgs e)
        {
            using (PortSecurityForm dlg = new PortSecurityForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }

        private void StartupCheckClick(object s, EventArgs e)
        {
            using (StartupCheckForm dlg = new StartupCheckForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }
        private void DiskAnalysisClick(object s, EventArgs e)
        {
            using (DiskAnalysisForm dlg = new DiskAnalysisForm(Log, Icon)) { Theme.AutoTheme(dlg); dlg.ShowDialog(this); }
        }
        private void HtmlAgilityValue0Click(object s, EventArgs e) { SetHtmlAgilityValue(0); }
        private void HtmlAgilityValue1Click(object s, EventArgs e) { SetHtmlAgilityValue(1); }

        private void InfoHintRestore(object s, EventArgs e)
        {
            if (infoLabel != null) infoLabel.Text = InfoHint;
        }

        private void InfoStripPaint(object s, PaintEventArgs e)
        {
            using (Pen pen = new Pen(Color.FromArgb(214, 224, 236)))
            {
                // Draws one-pixel lines along the top and bottom rows. Height - 1 is used because
                // it is the last visible row, and Height itself lies outside the strip.
                e.Graphics.DrawLine(pen, 0, 0, infoStrip.Width, 0);
                e.Graphics.DrawLine(pen, 0, infoStrip.Height - 1, infoStrip.Width, infoStrip.Height - 1);
            }
        }

        private void ClearLogClick(object s, EventArgs e)
        {
            // The view is cleared only if it exists, and then a note of the clearing is written
            // through Log.
            if (logView != null) logView.Clear();
            Log("Kayıtlar temizlendi.");
        }

        private bool ToolFeatureGate() { return FeatureGate(); }
        private bool MaintFeatureGate() { return FeatureGate(); }

        private void LiveUpdateWatchClick(object s, EventArgs e) { StartLiveUpdateWatch(); }

        /// <summary>
        /// Each preset passes a display name and primary and secondary server addresses to
        /// DoSetDns, and AutomaticDns passes null for both addresses.
        /// </summary>
        private Task GoogleDns() { return DoSetDns("Google DNS", "8.8.8.8", "8.8.4.4"); }
        private Task CloudflareDns() { return DoSetDns("Cloudflare DNS", "1.1.1.1", "1.0.0.1"); }
        private Task TurkTelekomDns() { return DoSetDns("Türk Telekom DNS", "195.175.39.39", "195.175.39.40"); }
        private Task TurkTelekomAltDns() { return DoSetDns("Türk Telekom DNS (alternatif)", "195.175.39.49", "195.175.39.50"); }
        private Task SuperonlineDns() { return DoSetDns("Turkcell Superonline DNS", "212.252.114.8", "85.29.26.8"); }
        private Task SuperonlineAltDns() { return DoSetDns("Turkcell Superonline DNS (alternatif)", "213.74.0.1", "213.74.1.1"); }
        private Task AutomaticDns() { return DoSetDns("Otomatik", null, null); }

        private int ToolCreateShortcut() { return CreateDesktopShortcut(); }

        private static bool IsUsableIpv4Interface(NetworkInterface n)
        {
            // Accepts only interfaces that are up, are neither loopback nor tunnel, and support
            // IPv4. Only support is checked, so an interface with no IPv4 address assigned still
            // passes.
            return n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && n.Supports(NetworkInterfaceComponent.IPv4);
        }

        /// <summary>
        /// These two run through Task.Run on the thread pool, while the check groups below are
        /// passed to RunCheckGroup, which returns the task itself.
        /// </summary>
        private Task<MaintOutcome> SmartAppControlTask() { return Task.Run(() => SmartAppControlSilent()); }
        private Task<MaintOutcome> FrameworkCheckTask() { return Task.Run(() => FrameworkCheckReport()); }
        private Task<MaintOutcome> WebView2ChecksTask() { return RunCheckGroup(WebView2Check.Steps()); }
        private Task<MaintOutcome> DisplayChecksTask() { return RunCheckGroup(DisplayChecks.Steps()); }
        private Task<MaintOutcome> SecurityChecksTask() { return RunCheckGroup(SecurityChecks.Steps()); }
        private Task<MaintOutcome> PerformanceChecksTask() { return RunCheckGroup(PerformanceChecks.Steps()); }

        /// <summary>
        /// Picks the display name from a maintenance step that pairs a name with a task factory.
        /// </summary>
        private static string MaintStepName(Tuple<string, Func<Task<MaintOutcome>>> x) { return x.Item1; }

        private int MaintCreateShortcut() { return CreateDesktopShortcut(); }

        private partial class RoundBubble : Control
        {
            /// <summary>
            /// Settings for the bubble: tail and gradient flags, fill, border and text colours, a
            /// corner radius of 13, a maximum width of 360 and inner padding of 11 by 8.
            /// </summary>
            public bool Tail;
            public bool TailRight;
            public bool Grad;
            public Color Fill = Color.White;
            public Color Border = Color.Empty;
            public Color TextCol = Color.Black;
            public int Radius = 13;
            public int MaxW = 360;
            public Padding Pad = new Padding(11, 8, 11, 8);

            public RoundBubble()
            {
                // Double buffering draws the bubble off screen first, which avoids flicker when it
                // repaints.
                DoubleBuffered = true;
            }
        }
    }
}
