/*
 * A Windows Forms dialog that shows live network status and runs a security scan on demand. A
 * two-second timer samples cumulative received and sent byte counts from NetworkSecurity, turns
 * the differences into KB/s rates, counts established connections and feeds a rolling history that
 * the chart panel paints. Scans run NetworkSecurity.Analyze off the UI thread and then fill three
 * lists, which a tab bar shows one at a time. Each scan ends by colouring a summary and passing
 * one line to the log callback; the busy flag keeps scans from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElmeZo {
    class NetworkSecurityForm : Form {
        private readonly Action<string> log;
        private readonly ListView modList, suspList, evtList;
        private readonly Button btnRefresh;
        private readonly Label summary, lblOnline, lblConn, lblIn, lblOut;
        private readonly Panel spark;
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Combined incoming plus outgoing KB/s per sample, oldest first; capped at 60 entries,
        /// about two minutes at the two-second interval.
        /// </summary>
        private readonly List<double> history = new List<double>();
        /// <summary>
        /// Cumulative byte counters from the previous sample; a rate is the difference to the next
        /// sample, so it only means something once havePrev is true.
        /// </summary>
        private long prevRx, prevTx;
        private bool havePrev;
        /// <summary>
        /// Set while a scan runs, so a second RunScan call from Shown or from a Refresh click
        /// returns at once instead of starting another Analyze.
        /// </summary>
        private bool busy;

        public NetworkSecurityForm(Action<string> log, Icon icon) {
            this.log = log;
            Text = "Ağ ve İnternet Güvenliği";
            Icon = icon;
            Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(880, 640);
            MinimumSize = new Size(760, 560);
            BackColor = Theme.Background;

            var header = new GradientPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(66, 9, 20, 8) };
            header.Paint += (s, e) => UiFx.HeaderBadge(e.Graphics, header, '\uE730');
            header.Controls.Add(new Label { Text = "İnternet güvenliği: bağlantı, trafik, şüpheli IP, DNS, güvenlik duvarı ve zararlı aktivite.",
                Dock = DockStyle.Top, Height = 22, ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent });
            header.Controls.Add(new Label { Text = "Ağ ve İnternet Güvenliği", Dock = DockStyle.Top, Height = 28,
                Font = new Font("Segoe UI Semibold", 15f), ForeColor = Color.White, BackColor = Color.Transparent });

            var panel = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.FromArgb(246, 248, 252), Padding = new Padding(16, 8, 16, 8), Tag = "bg2" };
            panel.Paint += (s, e) => { using (Pen p = new Pen(Theme.CardBorder)) e.Graphics.DrawLine(p, 0, panel.Height - 1, panel.Width, panel.Height - 1); };
            var left = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 420, WrapContents = true, BackColor = Color.Transparent };
            lblOnline = StatLabel("İnternet: ..."); lblConn = StatLabel("Aktif bağlantı: ..."); lblIn = StatLabel("Gelen: ... KB/sn"); lblOut = StatLabel("Giden: ... KB/sn");
            left.Controls.Add(lblOnline); left.Controls.Add(lblConn); left.Controls.Add(lblIn); left.Controls.Add(lblOut);
            spark = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(10, 0, 0, 0) };
            spark.Paint += Spark_Paint;
            var rightHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(10, 2, 2, 2) };
            rightHost.Controls.Add(spark);
            // WinForms docks the last added control first, so left takes the left edge and
            // rightHost, which holds the chart, fills the rest.
            panel.Controls.Add(rightHost); panel.Controls.Add(left);

            modList = MakeList();
            modList.Columns.Add("Modül", 260); modList.Columns.Add("Durum", 90); modList.Columns.Add("Özet", 470);
            CardPanel cardMod = WrapCard(modList);
            suspList = MakeList();
            suspList.Columns.Add("IP", 150); suspList.Columns.Add("Port", 70, HorizontalAlignment.Right);
            suspList.Columns.Add("Program", 160); suspList.Columns.Add("Durum", 430);
            CardPanel cardSusp = WrapCard(suspList);
            evtList = MakeList();
            evtList.Columns.Add("Saat", 120); evtList.Columns.Add("IP", 140); evtList.Columns.Add("Risk", 80); evtList.Columns.Add("Açıklama", 450);
            CardPanel cardEvt = WrapCard(evtList);
            var bodyHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 0) };
            cardSusp.Visible = false; cardEvt.Visible = false;
            // All three cards dock Fill in the same host and overlap; only the card picked by the
            // tab bar is visible, starting with the checks card, and tab indexes 0, 1 and 2 select
            // them in that order.
            bodyHost.Controls.Add(cardEvt); bodyHost.Controls.Add(cardSusp); bodyHost.Controls.Add(cardMod);

            var tabs = new TabBar(new[] { "Kontroller", "Şüpheli Bağlantılar", "Olaylar" }) { Dock = DockStyle.Top };
            tabs.SelectedChanged += i => { cardMod.Visible = (i == 0); cardSusp.Visible = (i == 1); cardEvt.Visible = (i == 2); };
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 6), BackColor = Color.Transparent };
            // tabs is added last, so it docks to the top first and bodyHost fills the space below
            // it.
            body.Controls.Add(bodyHost); body.Controls.Add(tabs);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 8, 16, 12), BackColor = Color.Transparent };
            summary = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 10f), ForeColor = Theme.MutedText, Location = new Point(0, 10) };
            var leftHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }; leftHost.Controls.Add(summary);
            btnRefresh = new Button { Text = "Yenile", Size = new Size(100, 36), Location = new Point(0, 0) };
            UiFx.StyleButton(btnRefresh, true);
            var btnClose = new Button { Text = "Kapat", Size = new Size(100, 36), Location = new Point(110, 0) };
            UiFx.StyleButton(btnClose, false);
            var right = new Panel { Dock = DockStyle.Right, Width = 220, BackColor = Color.Transparent };
            right.Controls.Add(btnClose); right.Controls.Add(btnRefresh);
            footer.Controls.Add(leftHost); footer.Controls.Add(right);
            btnClose.Click += (s, e) => Close();
            btnRefresh.Click += async (s, e) => await RunScan();
            CancelButton = btnClose;

            // Controls are added in reverse dock order: header, added last, takes the top edge
            // first, footer takes the bottom, the stats panel sits below the header and body fills
            // what remains.
            Controls.Add(body); Controls.Add(panel); Controls.Add(footer); Controls.Add(header);

            timer = new System.Windows.Forms.Timer { Interval = 2000 };
            timer.Tick += (s, e) => UpdateLive();
            // Stopping and disposing the timer on close keeps ticks from updating labels on a
            // closed form.
            FormClosed += (s, e) => { try { timer.Stop(); timer.Dispose(); } catch { } };
            // The first UpdateLive only records baseline counters, so rates show 0 until the first
            // tick; the scan is awaited after the timer has started.
            Shown += async (s, e) => { UpdateLive(); timer.Start(); await RunScan(); };
        }

        private static Label StatLabel(string t) { return new Label { Text = t, AutoSize = true, Margin = new Padding(0, 2, 18, 4), Font = new Font("Segoe UI Semibold", 9.75f), ForeColor = Theme.Text, BackColor = Color.Transparent }; }
        private static ListView MakeList() { return new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, ShowItemToolTips = true,
            GridLines = false, BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font("Segoe UI", 9.5f), BackColor = Color.White }; }
        private static CardPanel WrapCard(ListView lv) { var w = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1, 1, 1, 1) }; w.Controls.Add(lv); return w; }

        // Canlı trafik + bağlantı sayısı (her 2 sn)
        private void UpdateLive() {
            try {
                long rx, tx;
                NetworkSecurity.TrafficSample(out rx, out tx);
                double inKb = 0, outKb = 0;
                // Bytes since the last sample are divided by 1024 and by the two-second interval:
                // 204800 more bytes received gives 204800 / 1024 / 2 = 100 KB/s. A counter lower
                // than before yields 0 instead of a negative rate.
                if (havePrev) { inKb = Math.Max(0, rx - prevRx) / 1024.0 / 2.0; outKb = Math.Max(0, tx - prevTx) / 1024.0 / 2.0; }
                prevRx = rx; prevTx = tx; havePrev = true;
                lblIn.Text = "Gelen: " + inKb.ToString("N0") + " KB/sn";
                lblOut.Text = "Giden: " + outKb.ToString("N0") + " KB/sn";
                // After the append, the oldest entries are dropped until 60 remain, and the chart
                // is repainted from this list.
                history.Add(inKb + outKb);
                while (history.Count > 60) history.RemoveAt(0);
                spark.Invalidate();
                int established = 0; bool online = false;
                // If the connection list cannot be read, the count stays 0 and online stays false.
                try {
                    var conns = NetworkSecurity.Connections();
                    established = conns.Count(c => c.State == NetConnState.Established);
                    // Online means at least one established connection or any traffic since the
                    // last sample; otherwise the label shows the checking text rather than an
                    // offline state.
                    online = established > 0 || (inKb + outKb) > 0;
                } catch { }
                lblConn.Text = "Aktif bağlantı: " + established;
                lblOnline.Text = "İnternet: " + (online ? "Bağlı" : "Kontrol...");
                lblOnline.ForeColor = online ? Color.FromArgb(21, 128, 61) : Theme.MutedText;
            } catch { }
        }

        private void Spark_Paint(object sender, PaintEventArgs e) {
            Graphics g = e.Graphics; int w = spark.Width, h = spark.Height;
            // Theme.Mode 0 paints a white background; any other mode uses an even mix of
            // Theme.Card and Theme.Background.
            using (SolidBrush b = new SolidBrush(Theme.Mode == 0 ? Color.White : Theme.Mix(Theme.Card, Theme.Background, 0.5f))) g.FillRectangle(b, 0, 0, w, h);
            using (Pen p = new Pen(Theme.CardBorder)) g.DrawRectangle(p, 0, 0, w - 1, h - 1);
            // A line needs at least two points, so with fewer samples only a placeholder caption
            // is drawn.
            if (history.Count < 2) { TextRenderer.DrawText(g, "Trafik grafiği", Font, new Rectangle(0, 0, w, h), Theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
            // Scaling to the largest sample, but never below 1, avoids dividing by zero when every
            // sample is 0 and keeps tiny rates from filling the full height.
            double max = Math.Max(1, history.Max());
            var pts = new List<Point>();
            for (int i = 0; i < history.Count; i++) {
                // Points are spread evenly from x = 3 to x = w - 3; with w = 206 and 60 samples
                // the last point lands at 59 / 59 * 200 + 3 = 203.
                int x = (int)((double)i / (history.Count - 1) * (w - 6)) + 3;
                // The largest value reaches y = 6 and a zero value sits at y = h - 4, which leaves
                // a margin at the top and bottom.
                int y = h - 4 - (int)(history[i] / max * (h - 10));
                pts.Add(new Point(x, y));
            }
            using (Pen p = new Pen(Theme.Primary, 1.6f)) { g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; if (pts.Count >= 2) g.DrawLines(p, pts.ToArray()); }
            using (Font f = new Font("Segoe UI", 8f))
                TextRenderer.DrawText(g, "Trafik (KB/sn) · anlık: " + (history.Count > 0 ? history[history.Count - 1].ToString("N0") : "0"), f, new Point(6, 3), Theme.MutedText, TextFormatFlags.NoPadding);
        }

        // Tarama
        private async System.Threading.Tasks.Task RunScan() {
            if (busy) return;
            busy = true; btnRefresh.Enabled = false;
            summary.ForeColor = Theme.MutedText; summary.Text = "Ağ güvenliği taranıyor...";
            // The lists are cleared before the await, so they stay empty while Analyze runs.
            modList.Items.Clear(); suspList.Items.Clear(); evtList.Items.Clear();
            NetReport rep;
            // Analyze runs on a thread-pool thread, and the await resumes on the UI thread, so the
            // list updates below run on the thread that owns the controls. If Analyze throws, the
            // message is shown and busy and the button are reset before returning.
            try { rep = await System.Threading.Tasks.Task.Run(() => NetworkSecurity.Analyze()); }
            catch (Exception ex) { summary.Text = "Tarama yapılamadı: " + ex.Message; busy = false; btnRefresh.Enabled = true; return; }

            // Only Fail and Warn statuses are counted; these counts decide the summary colour and
            // text at the end.
            int warn = 0, fail = 0;
            foreach (var c in rep.Modules) {
                string st = c.Status == CheckStatus.Ok ? "✓ Normal" : c.Status == CheckStatus.Fail ? "✗ Riskli" : "! Dikkat";
                // Line breaks in the detail are flattened so it fits one list cell, and a null
                // detail becomes an empty cell.
                string det = (c.Detail ?? "").Replace("\r", "").Replace("\n", "  ");
                var it = new ListViewItem(new[] { c.Title, st, det });
                it.ToolTipText = c.Detail;
                if (c.Status == CheckStatus.Fail) { it.ForeColor = Color.FromArgb(185, 28, 28); fail++; }
                else if (c.Status == CheckStatus.Warn) { it.ForeColor = Color.FromArgb(180, 83, 9); warn++; }
                else it.ForeColor = Color.FromArgb(21, 128, 61);
                modList.Items.Add(it);
            }
            foreach (var d in rep.Suspicious) {
                var it = new ListViewItem(new[] { d.RemoteIp, d.RemotePort.ToString(), d.Process, "Şüpheli bağlantı — inceleyin" });
                it.ForeColor = Color.FromArgb(185, 28, 28); if (d.Path != null) it.ToolTipText = d.Path; suspList.Items.Add(it);
            }
            // When there are no suspicious connections, a single dash row says that none were
            // found.
            if (rep.Suspicious.Count == 0) suspList.Items.Add(new ListViewItem(new[] { "-", "-", "-", "Şüpheli bağlantı tespit edilmedi." }));
            // Events are ordered by the numeric value of Risk, highest first.
            foreach (var ev in rep.Events.OrderByDescending(x => (int)x.Risk)) {
                string rk = ev.Risk == CheckStatus.Fail ? "Yüksek" : ev.Risk == CheckStatus.Warn ? "Orta" : "Düşük";
                var it = new ListViewItem(new[] { ev.Time.ToString("dd.MM.yyyy HH:mm:ss"), ev.Ip ?? "-", rk, ev.Desc });
                if (ev.Risk == CheckStatus.Fail) it.ForeColor = Color.FromArgb(185, 28, 28); else if (ev.Risk == CheckStatus.Warn) it.ForeColor = Color.FromArgb(180, 83, 9);
                evtList.Items.Add(it);
            }
            if (rep.Events.Count == 0) evtList.Items.Add(new ListViewItem(new[] { DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), "-", "Düşük", "Kayda değer bir olay bulunamadı." }));

            // Fail outranks Warn: any risky finding gives the red summary with both counts,
            // warnings alone give amber, and otherwise the summary is green. Each branch passes
            // one line to log.
            if (fail > 0) { summary.ForeColor = Color.FromArgb(185, 28, 28); summary.Text = "⚠ " + fail + " riskli, " + warn + " dikkat gerektiren bulgu."; log("[X] Ağ Güvenliği: " + fail + " riskli, " + warn + " dikkat."); }
            else if (warn > 0) { summary.ForeColor = Color.FromArgb(180, 83, 9); summary.Text = "! " + warn + " dikkat gerektiren bulgu."; log("[!] Ağ Güvenliği: " + warn + " dikkat gerektiren bulgu."); }
            else { summary.ForeColor = Color.FromArgb(21, 128, 61); summary.Text = "✓ Ağ güvenliğinde sorun bulunamadı."; log("Ağ Güvenliği: sorun bulunamadı."); }
            // This is reached only after a successful scan; the catch above resets the same state
            // itself.
            busy = false; btnRefresh.Enabled = true;
        }
    }
}
