/*
 * The step-by-step check dialog that ShowChecks opens. It gets a title, the Log callback, the
 * window icon and an ordered step set. When shown it adds one ResultRow per step, all in the
 * running state, then runs the steps one after another off the UI thread; a timer turns the
 * spinner of every running row. Each result takes its step's label as title (the checks leave it
 * empty), and one line per result goes to the log with the [✓]/[!]/[X] prefix that Log colours.
 * A row's button runs the result's Action (asking ConfirmText first); afterwards the step is
 * checked again unless SkipRefresh, in which case the action's message is shown, and the summary
 * is counted again. AutoRun results run their action without a click. ProxyTestForm reuses this
 * dialog with its own inputs on top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    internal class CheckForm : Form
    {
        readonly string title;
        readonly Action<string> log;
        protected Tuple<string, Func<CheckResult>>[] steps;
        readonly FlowLayoutPanel flow;
        readonly List<ResultRow> rows = new List<ResultRow>();
        readonly Timer spinner = new Timer { Interval = 40 };
        /// <summary>Sits under the header; empty unless a subclass fills it (ProxyTestForm's inputs).</summary>
        protected readonly Panel TopArea;
        protected readonly Label summary;
        protected readonly Button BtnRun;
        float spin;
        bool busy;

        public CheckForm(string title, Action<string> log, Icon icon, Tuple<string, Func<CheckResult>>[] steps)
        {
            this.title = title; this.log = log; this.steps = steps;
            Text = title;
            Icon = icon;
            Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 640);
            MinimumSize = new Size(620, 480);
            BackColor = Theme.Background;

            var header = new GradientPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(66, 9, 20, 8) };
            header.Paint += (s, e) => UiFx.HeaderBadge(e.Graphics, header, '\uE9D5');
            header.Controls.Add(new Label { Text = "Her madde sırayla kontrol edilir; sonuçlar aşağıda kart olarak listelenir.", Dock = DockStyle.Top, Height = 22,
                ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent });
            header.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI Semibold", 15f), ForeColor = Color.White, BackColor = Color.Transparent });
            TopArea = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Color.Transparent };

            flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
                Padding = new Padding(16, 12, 16, 6), BackColor = Theme.Background };
            flow.Resize += (s, e) => { foreach (var r in rows) r.SetWidth(RowWidth()); };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 8, 16, 12), BackColor = Color.Transparent };
            summary = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 10f), ForeColor = Theme.MutedText, Location = new Point(0, 10) };
            var leftHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }; leftHost.Controls.Add(summary);
            BtnRun = new Button { Text = "Tekrar Kontrol Et", Size = new Size(150, 36), Location = new Point(0, 0) };
            UiFx.StyleButton(BtnRun, true);
            var btnClose = new Button { Text = "Kapat", Size = new Size(100, 36), Location = new Point(160, 0) };
            UiFx.StyleButton(btnClose, false);
            var right = new Panel { Dock = DockStyle.Right, Width = 262, BackColor = Color.Transparent };
            right.Controls.Add(btnClose); right.Controls.Add(BtnRun);
            bottom.Controls.Add(leftHost); bottom.Controls.Add(right);
            btnClose.Click += (s, e) => Close();
            BtnRun.Click += async (s, e) => await RunAll();
            CancelButton = btnClose;

            // Reverse dock order: header takes the top first, then TopArea under it, the bottom bar,
            // and the card list fills the rest.
            Controls.Add(flow); Controls.Add(bottom); Controls.Add(TopArea); Controls.Add(header);

            spinner.Tick += (s, e) => { spin = (spin + 12) % 360; foreach (var r in rows) if (r.IsRunning) r.Tick(spin); };
            FormClosed += (s, e) => { spinner.Stop(); spinner.Dispose(); };
            Shown += async (s, e) => { spinner.Start(); await RunAll(); };
        }

        int RowWidth() { return Math.Max(300, flow.ClientSize.Width - flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth); }

        /// <summary>Called on the UI thread before a run; a subclass reads its inputs here and may cancel.</summary>
        protected virtual bool BeforeRun() { return true; }

        /// <summary>Runs one step; the label becomes the title when the check left it empty, and an exception becomes a Fail result.</summary>
        internal static CheckResult RunStep(Tuple<string, Func<CheckResult>> step)
        {
            CheckResult r;
            try { r = step.Item2() ?? new CheckResult(CheckStatus.Fail, "", "Kontrol sonuç vermedi."); }
            catch (Exception ex) { r = new CheckResult(CheckStatus.Fail, "", "Kontrol yapılamadı: " + ex.Message); }
            if (string.IsNullOrEmpty(r.Title)) r.Title = step.Item1;
            return r;
        }

        internal static string Prefix(CheckStatus s) { return s == CheckStatus.Ok ? "[✓]" : s == CheckStatus.Warn ? "[!]" : "[X]"; }

        /// <summary>"[✓] Title: text" where text is the result's "Sonuç:" line, or else its first line.</summary>
        internal static string LogLine(CheckResult r)
        {
            var lines = (r.Detail ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            string res = lines.FirstOrDefault(l => l.StartsWith("Sonuç:", StringComparison.OrdinalIgnoreCase));
            string text = res != null ? res.Substring(6).Trim() : lines.FirstOrDefault() ?? "";
            return Prefix(r.Status) + " " + r.Title + (text.Length > 0 ? ": " + text : "");
        }

        async Task RunAll()
        {
            if (busy || steps == null || !BeforeRun()) return;
            busy = true; BtnRun.Enabled = false;
            summary.ForeColor = Theme.MutedText; summary.Text = "Kontrol ediliyor...";
            flow.SuspendLayout();
            foreach (var r in rows) r.Dispose();
            rows.Clear(); flow.Controls.Clear();
            foreach (var s in steps)
            {
                var row = new ResultRow(RowWidth());
                row.Set(new CheckResult(CheckStatus.Running, s.Item1, ""));
                row.ActionClicked += rr => { var _ = DoAction(rr, false); };
                rows.Add(row); flow.Controls.Add(row);
            }
            flow.ResumeLayout();
            var current = rows.ToArray();
            for (int i = 0; i < current.Length; i++)
            {
                var step = steps[i];
                var res = await Task.Run(() => RunStep(step));
                if (IsDisposed || current[i].IsDisposed) return;
                current[i].Set(res);
                log(LogLine(res));
                if (res.AutoRun && res.Action != null) await DoAction(current[i], true);
            }
            ShowSummary();
            busy = false; BtnRun.Enabled = true;
        }

        /// <summary>"3 başarılı, 1 uyarı, 0 sorun."; a clean result names no warning, so Log shows it as one.</summary>
        internal static string SummaryText(int ok, int warn, int fail)
        {
            return warn + fail == 0 ? "Tümü başarılı (" + ok + ")." : ok + " başarılı, " + warn + " uyarı, " + fail + " sorun.";
        }

        /// <summary>Counts the rows as they stand now (after a run or a row's action) into the summary and the log.</summary>
        void ShowSummary()
        {
            var st = rows.Select(r => r.Current.Status).ToList();
            int fail = st.Count(x => x == CheckStatus.Fail), warn = st.Count(x => x == CheckStatus.Warn);
            string text = SummaryText(st.Count - fail - warn, warn, fail);
            var worst = fail > 0 ? CheckStatus.Fail : warn > 0 ? CheckStatus.Warn : CheckStatus.Ok;
            summary.ForeColor = worst == CheckStatus.Fail ? Color.FromArgb(185, 28, 28) : worst == CheckStatus.Warn ? Color.FromArgb(180, 83, 9) : Color.FromArgb(21, 128, 61);
            summary.Text = (worst == CheckStatus.Ok ? "✓ " : "⚠ ") + text;
            log(Prefix(worst) + " " + title + ": " + text);
        }

        /// <summary>Runs the row's action off the UI thread, then refreshes the row (see the header comment).</summary>
        async Task DoAction(ResultRow row, bool auto)
        {
            var r = row.Current;
            if (r == null || r.Action == null || (busy && !auto)) return;
            if (r.ConfirmText != null && MessageBox.Show(this, r.ConfirmText, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int idx = rows.IndexOf(row);
            if (idx < 0) return;
            var step = steps[idx];
            row.Set(new CheckResult(CheckStatus.Running, r.Title, (r.ActionText ?? "İşlem") + " çalışıyor..."));
            CheckResult after;
            try
            {
                string msg = await Task.Run(r.Action);
                if (!string.IsNullOrEmpty(msg)) log(msg);
                after = r.SkipRefresh ? new CheckResult(CheckStatus.Ok, r.Title, msg) : await Task.Run(() => RunStep(step));
            }
            catch (Exception ex) { after = new CheckResult(CheckStatus.Fail, r.Title, "İşlem başarısız: " + ex.Message); }
            if (row.IsDisposed) return;
            row.Set(after);
            log(LogLine(after));
            if (!auto) ShowSummary();
        }
    }
}
