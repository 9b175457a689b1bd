/*
 * Measures running applications on a background task when the form first appears and whenever
 * Refresh is clicked, then fills the list with one row per record, keeping that record in the
 * row's Tag. The right-click menu reads the record back from the selected row so it can open the
 * file location or end every process in it. The busy flag is shared by all entry points so that
 * only one measurement runs at a time. Ending a task starts a new measurement afterwards so the
 * list shows what is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo {
    // CPU/RAM/Disk tüketim tablosu
    internal class ResourceUsageForm : Form {
        private readonly Action<string> log;
        private readonly ListView list;
        private readonly Button btnRefresh;
        private readonly Label summary;
        private LoadingOverlay loadingOverlay;
        /// <summary>
        /// True for the whole of a measurement run, so a Refresh click, the Shown event and EndTask
        /// cannot start a second, overlapping run.
        /// </summary>
        private bool busy;

        public ResourceUsageForm(Action<string> log, Icon icon) {
            this.log = log;
            Text = "Tüketim Kontrolü";
            Icon = icon;
            Font = new Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 560);
            MinimumSize = new Size(640, 460);
            BackColor = Theme.Background;

            var header = new GradientPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(66, 9, 20, 8) };
            header.Paint += (s, e) => UiFx.HeaderBadge(e.Graphics, header, '\uE9D9');
            header.Controls.Add(new Label {
                Text = "Çalışan uygulamaların anlık işlemci, bellek ve disk kullanımı (yüzde).",
                Dock = DockStyle.Top, Height = 22,
                ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent
            });
            header.Controls.Add(new Label {
                Text = "Tüketim Kontrolü", Dock = DockStyle.Top, Height = 28,
                Font = new Font("Segoe UI Semibold", 15F), ForeColor = Color.White, BackColor = Color.Transparent
            });

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 6), BackColor = Color.Transparent };
            var shell = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
            list = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = new Font("Segoe UI", 9.75F),
                BackColor = Color.White
            };
            list.Columns.Add("Uygulama", 280);
            list.Columns.Add("İşlemci", 80, HorizontalAlignment.Right);
            list.Columns.Add("Bellek", 80, HorizontalAlignment.Right);
            list.Columns.Add("Disk", 80, HorizontalAlignment.Right);
            list.Columns.Add("Durum", 160);

            var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 10F) };
            var miOpen = new ToolStripMenuItem("Dosya Konumunu Aç");
            var miKill = new ToolStripMenuItem("Görevi Sonlandır");
            menu.Items.Add(miOpen);
            menu.Items.Add(miKill);
            miOpen.Click += (s, e) => OpenFileLocation(Selected());
            miKill.Click += (s, e) => EndTask(Selected());
            // Runs before the menu appears. It cancels the menu when no row is selected, and adds
            // the process count to the kill item, so a row with 3 processes reads "Görevi
            // Sonlandır (3 işlem)".
            menu.Opening += (s, e) => {
                var p = Selected();
                if (p == null) { e.Cancel = true; return; }
                miOpen.Enabled = !string.IsNullOrEmpty(p.Path);
                miKill.Text = "Görevi Sonlandır" + (p.Count > 1 ? " (" + p.Count + " işlem)" : "");
            };
            list.ContextMenuStrip = menu;
            // A right-click does not select a row by itself, so the row under the cursor is
            // selected here first; Selected() then returns that row when the menu opens.
            list.MouseDown += (s, e) => {
                if (e.Button == MouseButtons.Right) {
                    var hit = list.HitTest(e.Location);
                    if (hit.Item != null) hit.Item.Selected = true;
                }
            };
            shell.Controls.Add(list);
            loadingOverlay = new LoadingOverlay();
            // Shares the card with the list so it can cover the list while a measurement runs.
            shell.Controls.Add(loadingOverlay);
            content.Controls.Add(shell);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 8, 16, 12), BackColor = Color.Transparent };
            summary = new Label {
                Dock = DockStyle.Left, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10F), ForeColor = Theme.MutedText, Location = new Point(0, 10)
            };
            var bottomLeft = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            bottomLeft.Controls.Add(summary);
            summary.Location = new Point(0, 10);

            btnRefresh = new Button { Text = "Yenile", Dock = DockStyle.Right, Width = 110 };
            var btnClose = new Button { Text = "Kapat", Dock = DockStyle.Right, Width = 100, Margin = new Padding(8, 0, 0, 0) };
            var rightButtons = new Panel { Dock = DockStyle.Right, Width = 220, BackColor = Color.Transparent };
            btnClose.Location = new Point(110, 0);
            btnClose.Size = new Size(100, 36);
            // The button is taken out of docking and given fixed positions, with Close at x=110,
            // so both buttons sit side by side in the 220-wide panel.
            btnRefresh.Dock = DockStyle.None;
            btnRefresh.Location = new Point(0, 0);
            btnRefresh.Size = new Size(100, 36);
            UiFx.StyleButton(btnRefresh, true);
            UiFx.StyleButton(btnClose, false);
            rightButtons.Controls.Add(btnClose);
            rightButtons.Controls.Add(btnRefresh);
            bottom.Controls.Add(bottomLeft);
            bottom.Controls.Add(rightButtons);
            btnClose.Click += (s, e) => Close();
            btnRefresh.Click += async (s, e) => await RunMeasure();
            CancelButton = btnClose;

            Controls.Add(content);
            Controls.Add(bottom);
            Controls.Add(header);
            // The first measurement starts only once the form is visible, so the loading overlay
            // can be seen.
            Shown += async (s, e) => await RunMeasure();
        }

        private async Task RunMeasure() {
            if (busy) return;
            busy = true;
            btnRefresh.Enabled = false;
            summary.ForeColor = Theme.MutedText;
            summary.Text = "Ölçülüyor... (1 saniye)";
            // Old rows are removed right away, so the menu cannot act on stale records while a new
            // measurement is running.
            list.Items.Clear();
            loadingOverlay.Begin('\uE9D9', Color.FromArgb(214, 96, 20),
                "Uygulama tüketimleri ölçülüyor",
                "İşlemci, bellek ve disk ölçülüyor (yaklaşık 1 saniye)",
                showProgress: true);
            List<ProcUsage> rows;
            try {
                // The measurement runs on the thread pool, and the overlay text says it takes
                // about a second. The await resumes on the UI thread, so the list and labels can
                // be updated below. Any exception from the measurement surfaces at this await.
                rows = await Task.Run(() => ResourceUsage.Measure(1000));
            } catch (Exception ex) {
                loadingOverlay.Finish();
                summary.Text = "Ölçüm yapılamadı: " + ex.Message;
                busy = false;
                btnRefresh.Enabled = true;
                return;
            }
            loadingOverlay.Finish();
            int shown = 0, suspicious = 0;
            // Suspicious rows are always counted and always shown. Other rows are skipped once 14
            // rows of any kind are shown, and also when all of their usage is below the
            // thresholds. For example, CPU 0.05, disk 0.0 and RAM 0.3 is skipped, but RAM 0.6
            // would be shown.
            foreach (var p in rows) {
                if (p.Suspicious) suspicious++;
                // Önemsiz (düşük) tüketimleri gösterme
                if (!p.Suspicious && shown >= 14) continue;
                if (!p.Suspicious && p.CpuPercent < 0.1 && p.DiskMBs < 0.1 && p.RamPercent < 0.5) continue;
                // Suspicious takes priority; otherwise any note marks the row as high consumption,
                // and rows without a note are normal.
                string status = p.Suspicious ? "⚠ Şüpheli" : (p.Note.Length > 0 ? "Yüksek tüketim" : "Normal");
                // CPU and RAM are shown with one decimal place and disk as a whole percent. A
                // record with 12 processes shows its name followed by "  (12)".
                var item = new ListViewItem(new[] {
                    p.Name + (p.Count > 1 ? "  (" + p.Count + ")" : ""),
                    p.CpuPercent.ToString("N1") + " %",
                    p.RamPercent.ToString("N1") + " %",
                    p.DiskPercent.ToString("N0") + " %",
                    status
                });
                // Keeps the measured record so the menu actions work on the same PIDs and path
                // that were shown.
                item.Tag = p;
                if (p.Suspicious) item.ForeColor = Color.FromArgb(185, 28, 28);
                else if (p.Note.Length > 0) item.ForeColor = Color.FromArgb(180, 83, 9);
                if (!string.IsNullOrEmpty(p.Note))
                    item.ToolTipText = p.Note + (p.Path != null ? "\n" + p.Path : "");
                list.Items.Add(item);
                shown++;
            }
            if (suspicious > 0) {
                summary.ForeColor = Color.FromArgb(185, 28, 28);
                summary.Text = "⚠ " + suspicious + " şüpheli yüksek tüketim tespit edildi (kırmızı satırlar).";
                log("[X] Tüketim Kontrolü: " + suspicious + " şüpheli yüksek tüketim bulundu.");
            } else {
                summary.ForeColor = Color.FromArgb(21, 128, 61);
                summary.Text = "✓ Şüpheli bir tüketim bulunamadı.";
                log("Tüketim Kontrolü: şüpheli tüketim bulunamadı.");
            }
            // The button and flag are restored here only on success; the catch branch restores
            // them on failure.
            busy = false;
            btnRefresh.Enabled = true;
        }

        private ProcUsage Selected() {
            // Only the first selected row is used; null means no row is selected.
            return list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as ProcUsage : null;
        }

        // Programın dosya konumunu açar (Gezgin'de vurgulayarak)
        private void OpenFileLocation(ProcUsage p) {
            if (p == null) return;
            string path = p.Path;
            if (string.IsNullOrEmpty(path)) {
                // Yolu olmayan satırda (ör. ntoskrnl) çalışan süreçlerden birinden dene
                foreach (int id in p.Pids) {
                    try {
                        using (Process proc = Process.GetProcessById(id)) {
                            path = proc.MainModule.FileName;
                            break;
                        }
                    } catch { }
                }
            }
            // Also rejects a path that no longer points to a file on disk.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                MessageBox.Show(this, "Bu uygulamanın dosya konumu alınamadı (sistem süreci olabilir).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try {
                // Explorer's /select switch opens the folder with the file highlighted. The quotes
                // keep paths that contain spaces in one piece.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            } catch (Exception ex) {
                MessageBox.Show(this, "Konum açılamadı: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Uygulamanın tüm süreçlerini sonlandırır; ölçümü yeniler
        private void EndTask(ProcUsage p) {
            if (p == null) return;
            var confirm = MessageBox.Show(this,
                "\"" + p.Name + "\" uygulamasının " + p.Pids.Count + " işlemi sonlandırılacak.\n\n" +
                "Bu uygulamada kaydedilmemiş verileriniz varsa kaybolabilir. Devam edilsin mi?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;

            int ended = 0, failed = 0;
            foreach (int id in p.Pids) {
                try {
                    using (Process proc = Process.GetProcessById(id)) {
                        proc.Kill();
                        // Waits up to 3 seconds per process on the UI thread, so 4 slow processes
                        // can block the form for about 12 seconds.
                        proc.WaitForExit(3000);
                        ended++;
                    }
                } catch (ArgumentException) {
                    ended++; // zaten kapanmış
                } catch { failed++; }
            }
            log("Tüketim Kontrolü: \"" + p.Name + "\" sonlandırıldı (" + ended + " işlem" +
                (failed > 0 ? ", " + failed + " başarısız" : "") + ").");
            if (failed > 0) {
                MessageBox.Show(this, failed + " işlem sonlandırılamadı (yönetici izni gereken sistem süreci olabilir).",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The task is deliberately not awaited. If a measurement is already running, the busy
            // check makes this call return without doing anything.
            _ = RunMeasure();
        }
    }
}
