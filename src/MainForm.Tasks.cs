/*
 * Builds the modal dialogs for pinning an adapter's local IPv4 address and DNS and for sharing or
 * downloading the Android package. It also holds the plumbing shared by every task: the coloured
 * log, status and progress, busy-state locking, guarded task runs, console command execution and
 * the self-update path. Long work runs on thread-pool tasks. Log and Status marshal themselves
 * back to the UI thread with BeginInvoke, so either can be called from anywhere. RunGuarded wraps
 * a task with SetBusy, progress and a result box. DoSetStaticIp chains a netsh address change, at
 * most one retry with another mask, and SetDns only after success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;

namespace ElmeZo
{
    partial class MainForm
    {
        // ---- Yerel IP Sabitleme ----
        void ShowLocalIpDialog()
        {
            // Adapters are listed once, when the dialog opens; the combo box is not refreshed
            // while the dialog stays open.
            var adapters = ListNetAdapters();

            // ShowDialog does not dispose a modal form when it closes, so the using block releases
            // dlg and its controls once the dialog returns.
            using (var dlg = new Form())
            {
                dlg.Text = "Local IP Sabitleme";
                dlg.Icon = this.Icon;
                dlg.Font = new Font("Segoe UI", 10F);
                dlg.BackColor = Theme.Background; dlg.ForeColor = Theme.Text;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(500, 452);

                // Header — matching the APK/app-notice dialogs (gradient strip + section title).
                Color teal = Color.FromArgb(0, 137, 123), green = Color.FromArgb(16, 160, 100), red = Color.FromArgb(205, 50, 50);
                var head = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.Transparent };
                // The header is painted by hand as a horizontal teal-to-green gradient that fills
                // the panel's current bounds.
                head.Paint += delegate(object s, PaintEventArgs pe)
                {
                    Rectangle r = new Rectangle(0, 0, head.Width, head.Height);
                    using (var brush = new LinearGradientBrush(r, teal, green, 0F))
                    {
                        // The blend pins teal at 0 and green at 1, which gives a plain linear
                        // ramp; the brush angle of 0 makes it run left to right.
                        ColorBlend cb = new ColorBlend(2);
                        cb.Colors = new Color[] { teal, green };
                        cb.Positions = new float[] { 0F, 1F };
                        brush.InterpolationColors = cb;
                        pe.Graphics.FillRectangle(brush, r);
                    }
                };
                // Invalidating on resize makes the gradient repaint across the new width rather
                // than leaving the old strip.
                head.Resize += delegate { head.Invalidate(); };

                // Body (flat, no card shadow)
                var pnl = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(22, 14, 22, 12) };

                var lblAdapter = new Label { Dock = DockStyle.Top, Height = 22, Text = "Ağ bağdaştırıcısı (Ethernet / Wi-Fi)", Tag = "title", ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 9.5F), BackColor = Color.Transparent };
                var cmb = new ComboBox { Dock = DockStyle.Top, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.75F), Margin = new Padding(0, 2, 0, 0) };
                // The combo box holds the NetAdapterInfo objects themselves, so the handlers cast
                // SelectedItem back to read the adapter's fields.
                foreach (var a in adapters) cmb.Items.Add(a);

                var gapIp = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Color.Transparent };
                var lblIp = new Label { Dock = DockStyle.Top, Height = 22, Text = "IP adresi (aşağıdaki IP adresini kullan)", Tag = "title", ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 9.5F), BackColor = Color.Transparent };
                var txtIp = new TextBox { Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 0, 0) };

                var lblAuto = new Label { Dock = DockStyle.Top, Height = 38, Tag = "muted", ForeColor = Theme.MutedText, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9F), Text = "Alt ağ maskesi ve varsayılan ağ geçidi otomatik alınır." };
                var modemRow = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 4) };
                var btnModem = new Button { Dock = DockStyle.Left, Width = 200, Height = 30, Text = "Modem arayüzünü aç", Font = new Font("Segoe UI", 9.5F) };
                UiFx.StyleButton(btnModem, false);
                modemRow.Controls.Add(btnModem);

                var lblDns = new Label { Dock = DockStyle.Top, Height = 22, Text = "DNS", Tag = "title", ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 9.5F), BackColor = Color.Transparent };
                var rbGoogle = new RadioButton { Dock = DockStyle.Top, Height = 26, Text = "Google DNS ata  (8.8.8.8 / 8.8.4.4)", Checked = true, ForeColor = Theme.Text, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5F) };
                var rbCf = new RadioButton { Dock = DockStyle.Top, Height = 26, Text = "Cloudflare DNS ata  (1.1.1.1 / 1.0.0.1)", ForeColor = Theme.Text, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9.5F) };
                var lblStatus = new Label { Dock = DockStyle.Top, Height = 28, Text = "", Font = new Font("Segoe UI", 9F), BackColor = Color.Transparent, ForeColor = Theme.MutedText, Padding = new Padding(0, 4, 0, 0) };

                // Refills the IP box and the DNS status line for the chosen adapter.
                EventHandler selChanged = delegate
                {
                    if (cmb.SelectedItem == null) return;
                    NetAdapterInfo a = (NetAdapterInfo)cmb.SelectedItem;
                    // A static adapter that has addresses shows its first address. A DHCP adapter,
                    // or one with no addresses, shows what PrivateIp picks from NetworkGateways,
                    // or an empty box when that returns null.
                    txtIp.Text = !a.DhcpEnabled && a.IpAddresses.Length > 0 ? a.IpAddresses[0] : (PrivateIp(NetworkGateways(a)) ?? "");
                    // keep the chosen DNS type; show the matching pair
                    string[] d = !rbGoogle.Checked ? new string[] { "1.1.1.1", "1.0.0.1" } : new string[] { "8.8.8.8", "8.8.4.4" };
                    // If either slot differs (case-insensitive compare), an amber line shows the
                    // current pair and then the target pair after an arrow. Empty slots print as
                    // '-', and the arrow part is dropped only when both current values are null.
                    if (!string.Equals(a.Dns1, d[0], StringComparison.OrdinalIgnoreCase) || !string.Equals(a.Dns2, d[1], StringComparison.OrdinalIgnoreCase))
                    {
                        lblStatus.ForeColor = Color.FromArgb(202, 138, 4);
                        lblStatus.Text = "DNS farklı: " + (string.IsNullOrEmpty(a.Dns1) ? "-" : a.Dns1) + " / " + (string.IsNullOrEmpty(a.Dns2) ? "-" : a.Dns2)
                            + (a.Dns1 == null && a.Dns2 == null ? "" : " → " + d[0] + " / " + d[1]);
                    }
                    else { lblStatus.ForeColor = Theme.MutedText; lblStatus.Text = ""; }
                };
                cmb.SelectedIndexChanged += selChanged;
                // The handler is attached before SelectedIndex is set, so selecting the first
                // adapter here fills the IP box and the status at once. With no adapters the red
                // notice is shown, and the apply button refuses to run.
                if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
                else { lblStatus.ForeColor = red; lblStatus.Text = "Etkin Ethernet/Wi-Fi bağdaştırıcısı bulunamadı."; }

                btnModem.Click += delegate
                {
                    btnModem.Enabled = false;
                    Status("Varsayılan ağ geçidi aranıyor...");
                    // FindDefaultGateway runs on the thread pool. The continuation is scheduled on
                    // the UI context captured on the click thread, and IsDisposed there checks the
                    // main form, not dlg.
                    Task.Run(delegate { return FindDefaultGateway(); }).ContinueWith(delegate(Task<string> gt)
                    {
                        if (IsDisposed) return;
                        Invoke((Action)delegate
                        {
                            btnModem.Enabled = true;
                            // The task has already finished when the continuation runs, so reading
                            // Result does not wait.
                            string gw = gt.Result;
                            if (string.IsNullOrEmpty(gw)) { MessageBox.Show(dlg, "Ağ geçidi bulunamadı. Ethernet/Wi-Fi bağlantınızı kontrol edin.", "Modem arayüzü", MessageBoxButtons.OK, MessageBoxIcon.Warning); Status(""); return; }
                            Status("Modem arayüzü açılıyor: " + gw);
                            // Process.Start with a bare http URL goes through the shell, so the
                            // router page opens in the default browser; a start failure is shown
                            // in a message box.
                            try { Process.Start("http://" + gw); } catch (Exception ex) { MessageBox.Show(dlg, "Modem arayüzü açılamadı: " + ex.Message, "Modem arayüzü", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                        }, null);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                };

                // Footer
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.Transparent, Padding = new Padding(22, 8, 22, 12) };
                var btnApply = new Button { Dock = DockStyle.Right, Width = 120, Height = 34, Text = "IP Ata", Font = new Font("Segoe UI Semibold", 10F) };
                var btnClose = new Button { Dock = DockStyle.Right, Width = 92, Height = 34, Text = "Kapat", Font = new Font("Segoe UI", 10F) };
                var sep = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent };
                UiFx.StyleButton(btnApply, true); UiFx.StyleButton(btnClose, false);
                btnClose.Click += delegate { dlg.Close(); };
                bottom.Controls.Add(btnApply); bottom.Controls.Add(sep); bottom.Controls.Add(btnClose);

                // Checks run in order: an adapter must be selected, the text must parse as IPv4
                // (an IPv6 address is refused even though it parses), and IsPrivateIp must accept
                // it. The first failure shows a message, and nothing is changed.
                btnApply.Click += async delegate
                {
                    if (cmb.SelectedItem == null) { MessageBox.Show(dlg, "Önce bir ağ bağdaştırıcısı seçin.", "Local IP", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    NetAdapterInfo a = (NetAdapterInfo)cmb.SelectedItem;
                    string ip = (txtIp.Text ?? "").Trim();
                    IPAddress parsed;
                    if (!IPAddress.TryParse(ip, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
                    { MessageBox.Show(dlg, "Geçerli bir IPv4 adresi girin.", "Local IP", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (!IsPrivateIp(ip))
                    { MessageBox.Show(dlg, "Güvenlik engeli: Dışarıdan erişilebilir (Genel) IP adreslerine geçiş engellendi. Lütfen geçerli bir ağ geçidi (modem) IP adresi girin.", "Local IP", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    string dnsName, dns1, dns2;
                    // Cloudflare is used only when Google is unchecked; both radios sit in pnl, so
                    // exactly one of them is checked.
                    if (!rbGoogle.Checked) { dnsName = "Cloudflare"; dns1 = "1.1.1.1"; dns2 = "1.0.0.1"; } else { dnsName = "Google"; dns1 = "8.8.8.8"; dns2 = "8.8.4.4"; }

                    // The button stays disabled and the wait cursor stays on for the whole await,
                    // which stops a second click from starting a parallel netsh run.
                    btnApply.Enabled = false; dlg.Cursor = Cursors.WaitCursor;
                    bool ok = await DoSetStaticIp(a, ip, dnsName, dns1, dns2);
                    // If the main form closed during the await, the dialog's controls are left
                    // alone. The try/catch keeps any error raised while updating them from
                    // escaping this async event handler.
                    if (IsDisposed) return;
                    try
                    {
                        btnApply.Enabled = true; dlg.Cursor = Cursors.Default;
                        if (ok)
                        { txtIp.Text = ip; lblStatus.ForeColor = green; lblStatus.Text = ip + " atandı, DNS " + dns1 + " / " + dns2 + " kaydedildi."; }
                        else { lblStatus.ForeColor = red; lblStatus.Text = "IP atanamadı. Yönetici izni ve adaptör adını kontrol edin."; }
                    }
                    catch { }
                };

                // Layout (Bottom/Top dock: docked first → main fill).
                pnl.Controls.Add(lblStatus); pnl.Controls.Add(rbCf); pnl.Controls.Add(rbGoogle);
                pnl.Controls.Add(lblDns); pnl.Controls.Add(modemRow); pnl.Controls.Add(lblAuto);
                pnl.Controls.Add(txtIp); pnl.Controls.Add(lblIp);
                // Top-docked controls stack in reverse of the order they are added, so lblAdapter,
                // added last, sits at the very top and lblStatus ends lowest.
                pnl.Controls.Add(gapIp); pnl.Controls.Add(cmb); pnl.Controls.Add(lblAdapter);
                // pnl, the Fill control, is added before bottom and head, so those two claim their
                // edges first and the body takes the space that remains.
                dlg.Controls.Add(pnl); dlg.Controls.Add(bottom); dlg.Controls.Add(head);
                Theme.AutoTheme(dlg);
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Does the whole change inside one thread-pool task, so blocking on RunCommand's Result
        /// there never stalls the UI. It returns true only when netsh accepted the address and
        /// SetDns then returned true; the progress bar ends at 100 on success and 0 on failure.
        /// </summary>
        async Task<bool> DoSetStaticIp(NetAdapterInfo a, string ip, string dnsName, string dns1, string dns2)
        {
            Status("IP ataması yapılıyor...");
            var r = await Task.Run(delegate
            {
                Log("IP Ata → " + ip + "  |  " + a.Name);
                // The gateway is looked up in order: PrivateIp over NetworkGateways, then
                // PrivateIp over the raw default-gateway string, then a guess. For the guess, an
                // address starting 10., 172. or 192.168. keeps its first three parts and ends in
                // .1 (x.y.z.50 gives x.y.z.1); any other address becomes its own gateway.
                string gw = PrivateIp(NetworkGateways(a)) ?? PrivateIp(new string[] { a.DefaultGatewayRaw });
                if (string.IsNullOrEmpty(gw))
                    gw = System.Text.RegularExpressions.Regex.IsMatch(ip, @"^(10\.|172\.|192\.168\.)")
                        ? ip.Substring(0, Math.Max(0, ip.LastIndexOf('.'))) + ".1" : ip;
                // The adapter's first existing mask is reused; an adapter with no masks gets a /24
                // mask.
                string mask = a.SubnetMasks.Length > 0 ? a.SubnetMasks[0] : "255.255.255.0";
                Log("IPv4: " + ip + " / " + mask + "  |  Gateway: " + gw + "  (alt ağ maskesi + ağ geçidi otomatik)");

                // The adapter name is quoted so that names containing spaces reach netsh as one
                // argument; gwmetric=1 sets the metric of the new default route.
                string ipArgs = "interface ip set address \"" + a.Name + "\" source=static address=" + ip + " mask=" + mask + " gateway=" + gw + " gwmetric=1";
                Tuple<int, string> o = RunCommand("netsh", ipArgs).Result;
                // On a non-zero exit, the combined output is searched for netsh's English
                // invalid-mask message, and the first dotted number that follows it is captured.
                if (o.Item1 != 0)
                {
                    string suggestedMask = System.Text.RegularExpressions.Regex.Match(o.Item2 ?? "",
                        @"Subnet\s+mask\s+is\s+invalid[\s\.]*Valid\s+subnet\s+masks\s+are[^0-9]*([\d\.]+)",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
                    // The captured text is used only if it looks like four dotted groups of one to
                    // three digits; otherwise InferMaskFromGateway supplies a mask. An empty
                    // result means no retry, and the first failure stands.
                    string mask2 = System.Text.RegularExpressions.Regex.IsMatch(suggestedMask, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$") ? suggestedMask : InferMaskFromGateway(gw);
                    if (!string.IsNullOrEmpty(mask2))
                    {
                        Log("[!] Maske " + ip + " / " + mask + " olarak reddedildi, " + ip + " / " + mask2 + " ile yeniden deneniyor...");
                        string args2 = "interface ip set address \"" + a.Name + "\" source=static address=" + ip + " mask=" + mask2 + " gateway=" + gw + " gwmetric=1";
                        // Only one retry is made, and its exit code replaces the first one in o.
                        o = RunCommand("netsh", args2).Result;
                    }
                }
                // DNS is written only after the address change succeeded, so a failed address
                // change leaves the adapter's DNS untouched.
                return o.Item1 == 0 ? SetDns(a, dnsName, dns1, dns2) : false;
            });
            Status(r ? "IP ataması tamamlandı." : "IP ataması başarısız.", r ? 100 : 0);
            return r;
        }

        // ---- Android Uygulaması (APK) ----
        void ShowApkDialog()
        {
            // Offers settings.ApkUrl in three ways: a read-only link card, a WhatsApp send card,
            // and a footer with copy, download and close buttons.
            using (var dlg = new Form())
            {
                dlg.Text = "Android Uygulaması (APK)";
                dlg.Icon = this.Icon;
                dlg.Font = this.Font;
                dlg.BackColor = Theme.Background;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(600, 416);

                // Header — same gradient dialog header as "App Notice"
                var header = new GradientPanel { Dock = DockStyle.Top, Height = 72, Padding = new Padding(66, 10, 20, 8) };
                // The translucent white ring sits near the right edge and starts above the top (y
                // −26), so only its lower arc is visible.
                header.Paint += delegate(object s, PaintEventArgs pe)
                {
                    using (var pen = new Pen(Color.FromArgb(55, 255, 255, 255)))
                        pe.Graphics.DrawEllipse(pen, header.Width - 150, -26, 120, 120);
                };
                // Both labels dock Top, so the title added afterwards sits above this subtitle.
                header.Controls.Add(new Label { Text = "Telefonunuza Cynotix Sigorta uygulamasını kurun.", Dock = DockStyle.Top, Height = 22, ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent });
                header.Controls.Add(new Label { Text = "Android Uygulaması", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI Semibold", 15F), ForeColor = Color.White, BackColor = Color.Transparent });

                // Body
                var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 6), BackColor = Color.Transparent };

                // --- İndirme bağlantısı (bold title) ---
                var linkCard = new CardPanel { Dock = DockStyle.Top, Height = 104, Padding = new Padding(14, 12, 14, 12) };
                linkCard.Controls.Add(new Label { Text = "İndirme bağlantısı", Location = new Point(14, 9), AutoSize = true, Tag = "muted", ForeColor = Theme.MutedText, Font = new Font("Segoe UI", 8.75F), BackColor = Color.Transparent });
                // The URL box is read-only; a click selects all of its text so it can be copied by
                // hand.
                var txtUrl = new TextBox { Text = settings.ApkUrl, ReadOnly = true, Location = new Point(14, 31), Width = 534, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = Theme.Dark ? Theme.LogBg : Theme.Mix(Theme.Card, Theme.Background, 0.5f), ForeColor = Theme.Text, Tag = "logbg" };
                txtUrl.Click += delegate { txtUrl.SelectAll(); };
                var lblStatus = new Label { Location = new Point(14, 66), Size = new Size(534, 22), Tag = "muted", ForeColor = Theme.MutedText, BackColor = Color.Transparent, Text = "Bağlantıyı kopyalayabilir veya dosyayı doğrudan indirebilirsiniz." };
                linkCard.Controls.Add(txtUrl); linkCard.Controls.Add(lblStatus);

                // --- WhatsApp card ---
                var card = new CardPanel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(14, 12, 14, 12) };
                card.Controls.Add(new Label { Text = "WhatsApp ile gönder", Location = new Point(14, 9), AutoSize = true, Tag = "muted", ForeColor = Theme.MutedText, Font = new Font("Segoe UI", 8.75F), BackColor = Color.Transparent });
                card.Controls.Add(new Label { Text = "Telefon numarası", Location = new Point(14, 33), AutoSize = true, Tag = "title", ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 9.5F), BackColor = Color.Transparent });
                var txtPhone = new TextBox { Location = new Point(14, 55), Width = 268, Font = new Font("Segoe UI", 11F), BorderStyle = BorderStyle.FixedSingle, Tag = "logbg", BackColor = Theme.Dark ? Theme.LogBg : Theme.Mix(Theme.Card, Theme.Background, 0.5f), ForeColor = Theme.Text };
                card.Controls.Add(new Label { Text = "Örn: 0532 123 45 66  —  PC WhatsApp'ta sohbet açılır, Gönder'e basın.", Location = new Point(14, 90), AutoSize = true, Tag = "muted", ForeColor = Theme.MutedText, Font = new Font("Segoe UI", 8.25F), BackColor = Color.Transparent });
                var btnWa = new Button { Text = "WhatsApp ile Gönder", Location = new Point(294, 51), Size = new Size(254, 36), Font = new Font("Segoe UI Semibold", 9.75F) };
                // These colours are set after StyleButton, so they are the ones applied last.
                UiFx.StyleButton(btnWa, true); btnWa.BackColor = Color.FromArgb(37, 211, 102); btnWa.ForeColor = Color.White;
                btnWa.Click += delegate
                {
                    string url = (settings.ApkUrl ?? "").Trim();
                    // Every non-digit is stripped, and a leading 0 is swapped for 90: a typed 0
                    // followed by ten digits becomes 90 followed by the same ten digits. A number
                    // that starts with any other digit is kept as typed.
                    string digits = new string((txtPhone.Text ?? "").Where(char.IsDigit).ToArray());
                    if (digits.StartsWith("0")) digits = "90" + digits.Substring(1);
                    string msg = "Cynotix Sigorta uygulaması (Android):\n" + url;
                    // WhatsApp'ta (PC uygulaması) sohbeti seçili açar; mesaj panoya konur.
                    try { Clipboard.SetText(msg); } catch { }
                    // With no phone digits, the web share link carries only the text; with digits,
                    // the whatsapp: scheme opens that chat in the desktop app. The message is
                    // URI-escaped, so the newline and the link travel as one query value. The
                    // dialog closes whether or not the launch succeeded.
                    string waUrl = string.IsNullOrEmpty(digits) ? "https://api.whatsapp.com/send?text=" + Uri.EscapeDataString(msg)
                                                                : "whatsapp://send?phone=" + digits + "&text=" + Uri.EscapeDataString(msg);
                    try { Process.Start(waUrl); } catch (Exception ex) { MessageBox.Show(dlg, "WhatsApp açılamadı: " + ex.Message, "WhatsApp", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                    dlg.Close();
                };
                card.Controls.Add(txtPhone); card.Controls.Add(btnWa);

                // Gap between sections
                var gap = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.Transparent };

                // Top docking stacks in reverse, so linkCard, added last, shows first, then the
                // gap, then the WhatsApp card.
                body.Controls.Add(card);
                body.Controls.Add(gap);
                body.Controls.Add(linkCard);

                // Footer (right-aligned, centered vertically)
                var foot = new Panel { Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(18, 10, 18, 14), BackColor = Color.Transparent };
                var btnClose = new Button { Text = "Kapat", Size = new Size(104, 38), DialogResult = System.Windows.Forms.DialogResult.Cancel };
                // GlyphImage returns null when the icon font is missing, and the button then shows
                // its text alone.
                var btnDl = new Button { Text = " İndir", Size = new Size(120, 38), Image = GlyphImage('\uE896', 18, Color.White), TextImageRelation = TextImageRelation.ImageBeforeText };
                var btnCopy = new Button { Text = " Kopyala", Size = new Size(120, 38), Image = GlyphImage('\uE8C8', 18, Theme.Text), TextImageRelation = TextImageRelation.ImageBeforeText };
                UiFx.StyleButton(btnDl, true);
                UiFx.StyleButton(btnCopy, false);
                UiFx.StyleButton(btnClose, false);
                var footBtns = new Panel { Dock = DockStyle.Right, Width = 368, BackColor = Color.Transparent };
                // The buttons are placed by hand inside a right-docked 368 px strip: positions 0,
                // 128 and 256 leave 8 px gaps between widths of 120, 120 and 104, ending at 360.
                btnCopy.Location = new Point(0, 0); btnDl.Location = new Point(128, 0); btnClose.Location = new Point(256, 0);
                footBtns.Controls.Add(btnCopy); footBtns.Controls.Add(btnDl); footBtns.Controls.Add(btnClose);
                foot.Controls.Add(footBtns);

                // A WinForms Timer ticks on the UI thread, so the tick handler can touch btnCopy
                // directly. The timer belongs to no container and is disposed after ShowDialog
                // returns.
                var copyReset = new System.Windows.Forms.Timer { Interval = 2000 };
                // Each glyph swap disposes the bitmap it replaces, which belongs to this dialog.
                copyReset.Tick += delegate { copyReset.Stop(); btnCopy.Text = " Kopyala"; Image old = btnCopy.Image; btnCopy.Image = GlyphImage('\uE8C8', 18, Theme.Text); if (old != null) old.Dispose(); };

                btnCopy.Click += delegate
                {
                    // Stop then Start restarts the 2-second countdown, so repeated clicks keep the
                    // copied label until 2 s after the last click; a clipboard error leaves the
                    // button unchanged.
                    try { Clipboard.SetText(txtUrl.Text); btnCopy.Text = " Kopyalandı"; Image old = btnCopy.Image; btnCopy.Image = GlyphImage('\uE73E', 18, Theme.Text); if (old != null) old.Dispose(); copyReset.Stop(); copyReset.Start(); }
                    catch { }
                };
                string downloaded = null;
                btnDl.Click += async delegate
                {
                    // Once downloaded, the button reads " Aç" and shows the file in its folder
                    // instead of downloading it again.
                    if (downloaded != null) { try { Process.Start("explorer.exe", "/select,\"" + downloaded + "\""); } catch { } return; }
                    // DownloadApk writes its own progress into lblStatus; this handler then
                    // overwrites the label with the final path or a hint to use the browser.
                    var file = await DownloadApk(lblStatus);
                    try
                    {
                        if (file != null) { downloaded = file; btnDl.Text = " Aç"; lblStatus.Text = "İndirildi: " + file; }
                        else lblStatus.Text = "İndirilemedi. Bağlantıyı kullanarak tarayıcıdan indirin.";
                    }
                    catch { }
                };

                dlg.Controls.Add(body); dlg.Controls.Add(foot); dlg.Controls.Add(header);
                // btnClose carries DialogResult Cancel and is also the CancelButton, so both a
                // click and Esc end ShowDialog; btnDl has focus when the dialog opens.
                dlg.CancelButton = btnClose; dlg.ActiveControl = btnDl;
                Theme.AutoTheme(dlg);
                dlg.ShowDialog(this);
                copyReset.Dispose();
            }
        }

        /// <summary>
        /// Streams settings.ApkUrl into a file under logDir and returns its path. Any failure
        /// returns null, with the reason logged and, when a label is given, shown there.
        /// ResponseHeadersRead lets the body be copied to disk as it arrives instead of being
        /// buffered whole in memory.
        /// </summary>
        async Task<string> DownloadApk(Label status)
        {
            try
            {
                string url = settings.ApkUrl;
                // The file name is the last segment of the URL path; an empty name, or one not
                // ending in .apk in any case, falls back to a fixed name. A null or relative URL
                // throws in the Uri constructor and ends in the catch.
                string name = Path.GetFileName(new Uri(url).LocalPath);
                if (string.IsNullOrEmpty(name) || !name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)) name = "GarmemexSigorta.apk";
                string path = Path.Combine(logDir, name);
                Log("APK indiriliyor: " + url);
                if (status != null) { status.ForeColor = Theme.Text; status.Text = "İndiriliyor..."; }
                using (var http = new HttpClient())
                using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!resp.IsSuccessStatusCode) { Log("[X] APK indirilemedi: HTTP " + (int)resp.StatusCode); if (status != null) { status.ForeColor = Color.Firebrick; status.Text = "Hata: HTTP " + (int)resp.StatusCode; } return null; }
                    // FileMode.Create overwrites an earlier download of the same name, and
                    // FileShare.None keeps other readers and writers out until the copy finishes.
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                        await resp.Content.CopyToAsync(fs);
                    // The size is read back from disk after the stream is closed, so it counts the
                    // bytes actually written.
                    var size = new FileInfo(path).Length;
                    Log("APK indirildi: " + path + " (" + size + " bayt)");
                    if (status != null) { status.ForeColor = Theme.Text; status.Text = "İndirildi (" + size + " bayt): " + path; }
                    return path;
                }
            }
            catch (Exception ex)
            {
                Log("[X] APK indirilemedi: " + ex.Message);
                if (status != null) { status.ForeColor = Color.Firebrick; status.Text = "Hata: " + ex.Message; }
                return null;
            }
        }

        /// <summary>
        /// Copies the rest of s, from its current position, into a new byte array.
        /// </summary>
        static byte[] ReadAll(Stream s)
        {
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); }
        }
        /// <summary>
        /// Loads tile icon n from the embedded resource named with a two-digit number (7 gives
        /// ic_07.png) and caches it in _tileIcons, so each icon is decoded once and every caller
        /// shares the same Image. A missing resource or a load error returns null and is not
        /// cached, so the next call tries again.
        /// </summary>
        static Image TileIconRes(int n)
        {
            Image img;
            lock (_tileIcons)
                if (_tileIcons.TryGetValue(n, out img)) return img;
            try
            {
                var a = typeof(MainForm).Assembly;
                using (var s = a.GetManifestResourceStream("ElmeZo.ic_" + n.ToString("00") + ".png"))
                    if (s != null) { var im = Image.FromStream(new MemoryStream(ReadAll(s))); lock (_tileIcons) _tileIcons[n] = im; return im; }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Only a TileButton accepts an icon, and any other Button is left unchanged; Invalidate
        /// repaints the tile with the new image.
        /// </summary>
        static void SetTileIcon(Button b, int n) { var tb = b as TileButton; if (tb != null) { tb.IconImage = TileIconRes(n); tb.Invalidate(); } }

        /// <summary>
        /// The TileButton is returned typed as Button, which is why SetTileIcon casts it back.
        /// </summary>
        static Button MakeButton(string text, char glyph, Color color)
        {
            return new TileButton { Text = text, Glyph = glyph, Accent = color };
        }

        static Bitmap GlyphImage(char glyph, int size)
        {
            // Shorthand for a white glyph.
            return GlyphImage(glyph, size, Color.White);
        }

        // renders a Segoe MDL2 Assets icon glyph into a bitmap (headers/buttons have no ::before icons)
        static Bitmap GlyphImage(char glyph, int size, Color color)
        {
            // The glyph is drawn at 70% of the bitmap's edge in pixels (size 18 gives 12.6 px),
            // centred in a size × size transparent bitmap. If the font is missing, GDI+
            // substitutes another family and Name differs, so null is returned. The caller owns
            // the returned bitmap.
            using (var f = new Font("Segoe MDL2 Assets", size * 0.7f, GraphicsUnit.Pixel))
            {
                if (f.Name != "Segoe MDL2 Assets") return null;
                var bmp = new Bitmap(size, size);
                using (var g = Graphics.FromImage(bmp))
                using (var brush = new SolidBrush(color))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    g.DrawString(glyph.ToString(), f, brush, new RectangleF(0, 0, size, size), sf);
                }
                return bmp;
            }
        }

        // ----------------------- Log ve Durum -----------------------
        void Log(string msg)
        {
            // Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke
            // and returns, so lines keep their order but appear asynchronously.
            if (InvokeRequired) { BeginInvoke((Action)(() => Log(msg))); return; }
            // A leading space or '>' marks a sub-line (kind 4), which is how RunCommand's echoed
            // command and its output lines are tagged; the marker is trimmed before display.
            bool sub = msg.Length > 0 && (msg[0] == ' ' || msg[0] == '>');
            string body = msg.TrimStart();
            int kind = sub ? 4 : 0;
            string low = body.ToLowerInvariant();
            // Keywords then override the kind, checked red (2), then amber (3), then green (1), on
            // substrings of the lower-cased text: '[X]' or words for failed, error, unreachable,
            // unmeasured or cancel; '[!]', warning or advice; '[✓]', completed, success or
            // installed. The order matters because 'başarısız' also contains 'başarı', so failures
            // must be caught before the green test.
            if (body.StartsWith("[X]", StringComparison.OrdinalIgnoreCase) || low.Contains("başarısız") || low.Contains("hata") || low.Contains("ulaşılamadı") || low.Contains("ölçülemedi") || low.Contains("iptal")) kind = 2;
            else if (body.StartsWith("[!]") || low.Contains("uyarı") || low.Contains("tavsiye")) kind = 3;
            else if (body.StartsWith("[✓]") || low.Contains("tamamlandı") || low.Contains("başarı") || low.Contains("kuruldu")) kind = 1;
            // Lines logged while logView is still null are dropped; each entry is stamped with the
            // local time as HH:mm:ss.
            if (logView != null) logView.Add(kind, DateTime.Now.ToString("HH:mm:ss"), body);
        }

        void Status(string msg, int percent = -1)
        {
            // Like Log, it marshals itself to the UI thread. A negative percent, the default -1,
            // leaves the bar alone; any other value is clamped to 0–100, so 150 shows as 100.
            if (InvokeRequired) { BeginInvoke((Action)(() => Status(msg, percent))); return; }
            lblStatus.Text = msg;
            if (percent >= 0) progress.Value = Math.Max(0, Math.Min(100, percent));
        }

        void SetBusy(bool busy)
        {
            // opBusy is the flag RunGuarded checks before starting another task.
            opBusy = busy;
            btnUpdate.Enabled = btnDns.Enabled = btnDnsSet.Enabled = btnPower.Enabled = btnSecurity.Enabled = btnPerf.Enabled = btnClean.Enabled = btnDisplay.Enabled = btnResetSettings.Enabled = btnEdgeCache.Enabled = btnFramework.Enabled = btnSpeed.Enabled = btnPerfSpeed.Enabled = btnWebView2.Enabled = btnHelperApps.Enabled = btnProxy.Enabled = btnSmartApp.Enabled = btnResources.Enabled = btnPorts.Enabled = btnStartup.Enabled = btnDisk.Enabled = btnLite.Enabled = btnHtmlAgility.Enabled = btnNetSec.Enabled = btnFirewall.Enabled = btnLocalIp.Enabled = !busy;
            // btnApk also stays disabled whenever settings.ApkUrl is empty, busy or not; btnFull
            // and btnGeneralSec are null-checked before use.
            btnApk.Enabled = !busy && !string.IsNullOrEmpty(settings.ApkUrl);
            if (btnFull != null && !btnFull.IsDisposed) btnFull.Enabled = !busy;
            if (btnGeneralSec != null) btnGeneralSec.Enabled = !busy;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Runs one task at a time and reports its outcome. ok becomes true only when action
        /// completes without throwing; an exception is logged as [X] and not rethrown, so an action
        /// that returns early after logging its own problem still counts as completed.
        /// </summary>
        async Task RunGuarded(string name, Func<Task> action)
        {
            if (opBusy) { MessageBox.Show(this, "Devam eden bir işlem var.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A non-null name means this card's reminder is on. Answering Yes passes that name to
            // settings.TurnOffReminder, and either answer goes on to run the task.
            string reminderName = TryGetSecondRunName(name);
            if (reminderName != null)
            {
                if (MessageBox.Show(this, "Bu kartın 5. gün hatırlatıcısı AÇIK. Açık tutulan hatırlatıcı, sizi tekrarlayan "
                        + "ikaz mesajlarıyla rahatsız edebilir. Bu kartın hatırlatıcısını kapatmak ister misiniz?\r\n\r\n"
                        + "Kapatmak için; \"Evet\" deyin.\r\n"
                        + "Hatırlatıcıyı açık tutmak için; \"Hayır\" deyin.",
                    "Hatırlatıcı — " + name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    settings.TurnOffReminder(reminderName);
                }
            }
            // SetBusy(true) runs before the first await, so the buttons are locked before any work
            // starts; progress starts at 0, and Status then moves it to 10.
            SetBusy(true); progress.Value = 0; RecordRunTime(name);
            Log("=== " + name + " başladı (" + DateTime.Now + ") ===");
            Status(name + " işlemi sürüyor...", 10);
            bool ok = false;
            try { await action(); ok = true; }
            catch (Exception ex) { Log("[X] " + name + " başarısız: " + ex.Message); }
            // The buttons are unlocked before the result message box, which blocks until it is
            // dismissed.
            SetBusy(false);
            if (ok)
            {
                progress.Value = 100;
                Log("=== " + name + " tamamlandı (" + DateTime.Now + ") ===");
                Status(name + " tamamlandı.");
                TrayNotify(name + " tamamlandı.");
            }
            else { Status(name + " başarısız (log/İndirilenler'de ayrıntılar)."); TrayNotify(name + " başarısız."); }
            MessageBox.Show(this, ok ? name + " tamamlandı." : name + " başarısız. Ayrıntı için kaydı görüntüleyin.", name,
                MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Starts the program hidden on a thread-pool task and echoes the command line and each
        /// non-blank output line to the log. It returns the exit code together with stdout and
        /// stderr merged in arrival order. A non-zero exit does not throw; callers decide from
        /// Item1.
        /// </summary>
        Task<Tuple<int, string>> RunCommand(string file, string args)
        {
            return Task.Run(delegate
            {
                Log("> " + file + " " + args);
                Encoding enc;
                // Console tools write in the OEM code page of the current culture, so output is
                // decoded with it; if that code page cannot be loaded, the system default encoding
                // is used.
                try { enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
                catch { enc = Encoding.Default; }
                var psi = new ProcessStartInfo(file, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = enc, StandardErrorEncoding = enc
                };
                var output = new StringBuilder();
                using (var p = new Process { StartInfo = psi })
                {
                    DataReceivedEventHandler handler = delegate(object s, DataReceivedEventArgs e)
                    {
                        // A null Data marks the end of that stream. Blank lines are kept in the
                        // returned text but not logged, and the three-space prefix makes logged
                        // lines sub-lines.
                        if (e.Data == null) return;
                        output.AppendLine(e.Data);
                        if (e.Data.Trim().Length > 0) Log("   " + e.Data.TrimEnd());
                    };
                    p.OutputDataReceived += handler;
                    p.ErrorDataReceived += handler;
                    p.Start();
                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    // The parameterless WaitForExit also waits for both redirected streams to
                    // reach their end, so output holds everything by the time ExitCode is read.
                    p.WaitForExit();
                    return Tuple.Create(p.ExitCode, output.ToString());
                }
            });
        }

        /// <summary>
        /// Compares the installed app with the one in the update source and, when they differ,
        /// hands off to a self-update that closes this form. CurrentSource runs off the UI thread;
        /// when it returns null, the version check is skipped and the update steps run.
        /// </summary>
        async Task DoUpdate()
        {
            Status("Sürüm ölçülüyor...");
            var lastSource = await Task.Run(delegate { return CurrentSource(); });
            string currentVersion = ShortVersion(ReadExeVersion(AppExeOf(Source)));
            Log("Yüklü sürüm: " + currentVersion);
            if (lastSource == null)
                Log("Mevcut sürüm: kaynak okunamadı — sürüm denetimi yapılmadan devam edilecek.");
            else
            {
                string latestVersion = ShortVersion(ReadExeVersion(AppExeOf(lastSource)));
                Log("Son sürüm:   " + latestVersion);
                // When Reached(Source) is true, a warning is logged and the program counts as
                // current: the hash comparison and the update steps are skipped.
                if (Reached(Source))
                {
                    Log("[!] Cynotix Gün Sonu Yedekleme geçici olarak devre dışı (sürüm " + ShortVersion(Version.Parse("2.9.128.0")) + "). Güncellenemedi, güncel sayıldı.");
                    return;
                }
                else
                {
                    // The app counts as current only when both executables exist and FileHash
                    // gives the same value for each; it then returns at 100% without installing. A
                    // missing file on either side counts as different.
                    bool same = File.Exists(AppExeOf(Source)) && File.Exists(AppExeOf(lastSource)) && FileHash(AppExeOf(Source)) == FileHash(AppExeOf(lastSource));
                    if (same)
                    {
                        Log("[✓] Uygulama en son sürüm, güncellemeye gerek yok.");
                        Status("Uygulama zaten en son sürümde.", 100);
                        return;
                    }
                }
            }
            Status("Uygulama güncelleniyor...", 35);
            Log("Uygulama indiriliyor ve kuruluyor...");
            bool isInstaller;
            // Prefers an installer found under lastSource; isInstaller tells StartSelfUpdate how
            // to launch the file it found.
            string exe = FindSelfUpdateExe(lastSource, out isInstaller);
            if (exe == null)
            {
                Log("[X] Güncelleme dosyası bulunamadı (kaynakta ElmeZo.exe yok).");
                Status("Güncelleme (.exe) bulunamadı.");
                return;
            }
            // After a successful launch, the source is passed to Check, the form waits 1.5 s, and
            // then it closes, as the status text announces.
            if (StartSelfUpdate(exe, isInstaller, lastSource))
            {
                RecordRunTime(lastSource);
                Status("Güncelleme indiriliyor; kurulum başlayınca uygulamadan çıkıyoruz...", 100);
                await Task.Delay(1500);
                Close();
            }
            else
                Status("Uygulama güncellenemedi (ayrıntı kayıtta).");
        }

        static string ShortVersion(Version v)
        {
            if (v == null) return "?";
            if (v.Build <= 0) return v.Major + "." + v.Minor;
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        /// <summary>
        /// Builds a four-part Version from the file's version resource; any exception, such as a
        /// missing file, yields null, which ShortVersion prints as '?'.
        /// </summary>
        static Version ReadExeVersion(string exePath)
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch { return null; }
        }

        /// <summary>
        /// Searches sourceDir recursively. Any .exe whose name contains 'Kurulum' in any case wins
        /// and is flagged as an installer; otherwise the first ElmeZo.exe found is returned with
        /// isInstaller false, or null if there is none. When several files match, the pick follows
        /// Directory.GetFiles order.
        /// </summary>
        static string FindSelfUpdateExe(string sourceDir, out bool isInstaller)
        {
            isInstaller = true;
            string kurulum = Directory.GetFiles(sourceDir, "*.exe", SearchOption.AllDirectories)
                .FirstOrDefault(p => Path.GetFileName(p).IndexOf("Kurulum", StringComparison.OrdinalIgnoreCase) >= 0);
            if (kurulum != null) return kurulum;
            isInstaller = false;
            return Directory.GetFiles(sourceDir, "ElmeZo.exe", SearchOption.AllDirectories).FirstOrDefault();
        }

        /// <summary>
        /// An installer is launched through the shell with /silent, and true means only that it
        /// started. A plain executable goes to LaunchSelfUpdater with its own folder, this app's
        /// base directory without the trailing backslash, and workDir.
        /// </summary>
        bool StartSelfUpdate(string exe, bool isInstaller, string workDir)
        {
            if (isInstaller)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(exe, "/silent") { UseShellExecute = true });
                    Log("Güncelleme kurulumu (sessiz) başlatıldı: " + exe);
                    return true;
                }
                catch (Exception ex) { Log("[X] Güncelleme kurulumu başlatılamadı: " + ex.Message); return false; }
            }
            string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            return LaunchSelfUpdater(Path.GetDirectoryName(exe), installDir, workDir);
        }
    }
}
