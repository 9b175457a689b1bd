/*
 * Shows a dialog with one card per entry from HelperApp.All(). Each card has a logo, name,
 * description, installed status, an install button and an open button. Clicking install downloads
 * the app's file into a fresh temp folder on a worker thread, then either opens it as an
 * interactive wizard or runs it silently with its install arguments. The worker reports progress
 * through a callback that posts back to the UI thread; the click handler then logs the result,
 * re-reads the installed state and shows a message box. The dialog height is fitted to the row
 * count and capped by the primary screen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    /// <summary>Yardımcı programları listeler;
    /// kurulu değilse tek tıkla indirip kurar.</summary>
    internal class HelperAppsForm : Form
    {
        /// <summary>
        /// Receives progress lines and final messages. It is called from the UI thread and also
        /// from Install, which runs on a thread-pool thread.
        /// </summary>
        private readonly Action<string> log;

        public HelperAppsForm(Action<string> log, Icon icon)
        {
            this.log = log;
            Text = "Yardımcı Programlar";
            Icon = icon;
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            ClientSize = new Size(660, 700);
            BackColor = Theme.Background;

            // --- başlık bandı ---
            GradientPanel header = new GradientPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(66, 10, 20, 8) };
            header.Paint += (s, e) => UiFx.HeaderBadge(e.Graphics, header, '\uE71D');
            header.Controls.Add(new Label { Text = "Programı indirip kurmak için \"İndir ve Kur\" butonuna basın. Kurulum otomatik yapılır.", Dock = DockStyle.Top, Height = 22, ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent });
            // Both labels dock to the top, and the one added later is laid out first, so this
            // title sits above the subtitle added just before it.
            header.Controls.Add(new Label { Text = "Yardımcı Programlar", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI Semibold", 15), ForeColor = Color.White, BackColor = Color.Transparent });

            // --- program satırları ---
            FlowLayoutPanel list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(18, 14, 18, 6),
                BackColor = Color.Transparent
            };
            foreach (HelperApp app in HelperApp.All())
                list.Controls.Add(MakeRow(app));

            // --- alt çubuk ---
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(18, 8, 18, 12) };
            Button close = new Button { Text = "Kapat", Dock = DockStyle.Right, Width = 110, DialogResult = DialogResult.Cancel };
            UiFx.StyleButton(close, false);
            bottom.Controls.Add(close);
            CancelButton = close;

            // Docking is laid out from the last-added control backwards. Header and bottom bar
            // therefore claim their edges first, and the Fill list added first takes only the
            // space left between them.
            Controls.Add(list);
            Controls.Add(bottom);
            Controls.Add(header);

            // Each row is 92 px tall plus a 10 px bottom margin. The last margin is dropped and
            // the list's 14/6 px padding is added. For three rows: 14 + 306 - 10 + 6 = 316, and 70
            // + 316 + 54 = 440 px of client height, unless the screen's working area minus 70 is
            // smaller.
            int rows = list.Controls.Count;
            int rowHeight = 92 + 10;
            int contentHeight = 14 + rows * rowHeight - 10 + 6;
            int needed = header.Height + contentHeight + bottom.Height;
            int screenLimit = Screen.PrimaryScreen.WorkingArea.Height - 70;
            ClientSize = new Size(ClientSize.Width, Math.Min(needed, screenLimit));
        }

        private Control MakeRow(HelperApp app)
        {
            CardPanel row = new CardPanel { Size = new Size(620, 92), Margin = new Padding(0, 0, 0, 10) };

            PictureBox logo = new PictureBox
            {
                Location = new Point(14, 22),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            try
            {
                // A missing resource gives a null stream and the logo stays empty. Any other
                // failure is swallowed so one bad logo cannot stop the dialog from opening.
                using (Stream st = typeof(HelperAppsForm).Assembly.GetManifestResourceStream(app.LogoResource))
                    if (st != null)
                    {
                        // The bytes are copied into a MemoryStream that stays alive, because an
                        // image from Image.FromStream needs its stream open for its whole
                        // lifetime. This lets the resource stream be disposed right away.
                        MemoryStream ms = new MemoryStream();
                        st.CopyTo(ms);
                        logo.Image = Image.FromStream(ms);
                    }
            }
            catch { }

            Label name = new Label { Text = app.Name, Location = new Point(76, 12), AutoSize = true, Font = new Font("Segoe UI Semibold", 11.5f), ForeColor = Theme.Text, BackColor = Color.Transparent };
            Label desc = new Label { Text = app.Description, Location = new Point(77, 38), Size = new Size(330, 20), ForeColor = Theme.MutedText, BackColor = Color.Transparent, AutoEllipsis = true };
            Label status = new Label { Location = new Point(77, 62), Size = new Size(330, 20), BackColor = Color.Transparent, AutoEllipsis = true };

            Button install = new Button { Location = new Point(420, 26), Size = new Size(130, 40), Font = new Font("Segoe UI Semibold", 9.75f) };
            UiFx.StyleButton(install, true);
            Button open = new Button { Text = "Aç", Location = new Point(556, 26), Size = new Size(52, 40), Font = new Font("Segoe UI Semibold", 9.75f) };
            UiFx.StyleButton(open, false);

            // Derives every installed-dependent part of the row from whether app.InstalledExe is
            // null. It runs once now and again after each install attempt.
            Action refresh = () =>
            {
                string exe = app.InstalledExe;
                status.Text = exe != null ? "✓ Kurulu" : "Kurulu değil";
                status.ForeColor = exe != null ? Color.FromArgb(16, 137, 62) : Theme.MutedText;
                install.Text = exe != null ? "Yeniden Kur" : "İndir ve Kur";
                open.Enabled = exe != null;
            };
            refresh();
            // The executable path is looked up again at click time, so it reflects any install
            // done since the row was built.
            open.Click += (s, e) => { string exe = app.InstalledExe; if (exe != null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); };

            install.Click += async (s, e) =>
            {
                // Both buttons are disabled so a second install or an open cannot start while this
                // one is running.
                install.Enabled = open.Enabled = false;
                status.ForeColor = Theme.Primary;
                // Install runs off the UI thread, so status updates are posted with BeginInvoke
                // rather than setting the label directly.
                Action<string> setStatus = t => BeginInvoke((Action)(() => status.Text = t));
                string msg;
                bool error = false;
                try
                {
                    // Any exception thrown inside Install is rethrown by the await and turned into
                    // an error message below.
                    msg = await Task.Run(() => Install(app, setStatus));
                }
                catch (Exception ex)
                {
                    msg = app.Name + " kurulamadı: " + ex.Message;
                    error = true;
                }
                log(msg);
                refresh();
                // Refresh updates open.Enabled but never install.Enabled, so the install button
                // has to be re-enabled here.
                install.Enabled = true;
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK,
                    error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
            };

            row.Controls.AddRange(new Control[] { logo, name, desc, status, install, open });
            return row;
        }

        /// <summary>Dosyayı indirip kurar; etkileşimli kurulumlarda kurulum sihirbazını açar.</summary>
        private string Install(HelperApp app, Action<string> setStatus)
        {
            log(app.Name + " indiriliyor...");
            // A new GUID-named folder per call keeps concurrent or repeated downloads from sharing
            // a file.
            string dir = Path.Combine(Path.GetTempPath(), "GarmemexYardimci_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Stays false unless the file was passed to an interactive wizard. The finally block
            // uses it to decide whether the temp folder may be deleted.
            bool handedOver = false;
            try
            {
                string file = Path.Combine(dir, app.FileName);
                // The OR adds TLS 1.2 to whatever protocols are already enabled, without switching
                // any of them off.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadProgressChanged += (s, e) => setStatus("İndiriliyor... %" + e.ProgressPercentage);
                    // Blocking with Wait is acceptable here because this method already runs on a
                    // worker thread.
                    wc.DownloadFileTaskAsync(new Uri(MainForm.DirectDownloadUrl(app.Url)), file).Wait();
                }
                // Gerçek bir kurulum dosyası mı? (indirme sayfası HTML gelirse 'MZ' ile başlamaz)
                byte[] magic = new byte[2];
                using (FileStream fs = File.OpenRead(file))
                    fs.Read(magic, 0, 2);
                // An empty file leaves both bytes at zero, so it fails this check too.
                if (magic[0] != 0x4D || magic[1] != 0x5A)
                    throw new Exception("İndirilen dosya bir kurulum dosyası değil. İndirme bağlantısının geçerli olduğundan emin olun.");

                // The wizard keeps running from the downloaded file after this method returns. For
                // that reason the folder is kept and the method returns without waiting.
                if (app.Interactive)
                {
                    handedOver = true;
                    setStatus("Kurulum sihirbazı açılıyor...");
                    log("> " + app.FileName + " (kurulum sihirbazı)");
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                    return app.Name + " kurulum dosyası indirildi ve açıldı.\nKuruluma açılan pencereden devam edin.";
                }

                setStatus("Kuruluyor... (birkaç dakika sürebilir)");
                string args = app.InstallArgs();
                log("> " + app.FileName + " " + args);
                using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    // The wait is 15 × 60 × 1000 = 900000 ms.
                    if (!p.WaitForExit(15 * 60 * 1000))
                        throw new Exception("Kurulum 15 dakika içinde bitmedi.");
                    // Success is judged by whether the program is now found, not by the exit code.
                    // The exit code only picks which error message to show.
                    if (app.InstalledExe != null)
                        return app.Name + " başarıyla kuruldu.";
                    throw new Exception(p.ExitCode != 0 ? "Kurulum hata kodu: " + p.ExitCode : "Kurulum bitti ancak program bulunamadı.");
                }
            }
            finally
            {
                // The folder is removed after success, failure or timeout. Only the wizard case
                // keeps it, and a failed delete is ignored.
                if (!handedOver)
                    try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
