/*
 * Draws one check result as a rounded card on a single double-buffered panel, with no child
 * controls except an optional action button. Set stores the result and calls Relayout, which first
 * computes the card height by walking the same pieces that OnPaint later draws: the status header,
 * the progress strip, the metric tiles and the detail rows from Lines. The heights added in
 * Relayout must match the y steps in OnPaint, or rows get clipped or leave gaps. An outside timer
 * drives the spinner through Tick while IsRunning is true, and the button click is passed on
 * through ActionClicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElmeZo {
    /// <summary>Doğrudan tuvale çizilen sonuç kartı; içerik tek panel üzerine boyanır.</summary>
    internal class ResultRow : Panel {
        readonly RoundActionButton action;
        /// <summary>
        /// Copied from the result in Set; drives colour, icon, progress strip and whether metrics
        /// and the button show.
        /// </summary>
        CheckStatus status;
        /// <summary>
        /// Spinner angle in degrees, supplied by Tick; used as the arc start and as the progress
        /// segment position.
        /// </summary>
        float spin;
        /// <summary>
        /// Last height assigned, so Relayout only sets Height when the computed value differs.
        /// </summary>
        int lastH;

        public CheckResult Current { get; private set; }
        public event Action<ResultRow> ActionClicked;

        public bool IsRunning { get { return status == CheckStatus.Running; } }
        /// <summary>
        /// Repaints the top PadL-high band, which holds the status icon and the progress strip.
        /// </summary>
        public void Tick(float s) { spin = s; Invalidate(new Rectangle(0, 0, Width, PadL)); }

        const int PadL = 74;
        const int PadR = 18;
        const int Top0 = 14;

        static readonly Font FTitle = new Font("Segoe UI Semibold", 11);
        static readonly Font FBody  = new Font("Segoe UI", 9.5f);
        static readonly Font FKey   = new Font("Segoe UI", 9);
        static readonly Font FVal   = new Font("Segoe UI Semibold", 9.5f);
        static readonly Font FPill  = new Font("Segoe UI Semibold", 8.25f);

        public ResultRow(int width) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = width;
            Height = PadL;
            Margin = new Padding(0, 4, 0, 8);
            BackColor = Theme.Background;
            action = new RoundActionButton { Visible = false, Primary = true, Height = 36 };
            // Raises ActionClicked only if a result with a non-null Action is loaded, so a click
            // that arrives after the result changed does nothing.
            action.Click += delegate { if (ActionClicked != null && Current != null && Current.Action != null) ActionClicked(this); };
            Controls.Add(action);
        }

        /// <summary>
        /// Relayout is needed because wrapped text heights depend on ContentW, which is derived
        /// from Width.
        /// </summary>
        public void SetWidth(int w) { if (w != Width) { Width = w; Relayout(); } }

        /// <summary>
        /// Running and any other unlisted status fall through to Theme.Primary.
        /// </summary>
        static Color StatusColor(CheckStatus s) {
            switch (s) {
                case CheckStatus.Ok: return Color.FromArgb(22, 163, 74);
                case CheckStatus.Warn: return Color.FromArgb(230, 140, 0);
                case CheckStatus.Fail: return Color.FromArgb(209, 52, 56);
                default: return Theme.Primary;
            }
        }
        static string StatusText(CheckStatus s) {
            switch (s) {
                case CheckStatus.Ok: return "Başarılı";
                case CheckStatus.Warn: return "Uyarı";
                case CheckStatus.Fail: return "Sorun var";
                default: return "Kontrol ediliyor";
            }
        }

        /// <summary>Tık alanı ile boyama AYNI yuvarlatılmış çokgeni kullanır.</summary>
        internal static void RoundButtonRegion(Control c, int radius) {
            // A zero-sized control would produce a degenerate path, so the region is left
            // untouched until the control has a size.
            if (c.Width <= 0 || c.Height <= 0) return;
            using (GraphicsPath p = Theme.RoundedRect(new RectangleF(0, 0, c.Width, c.Height), radius))
                c.Region = new Region(p);
        }

        public void Set(CheckResult r) {
            Current = r;
            status = r.Status;
            // The button stays hidden during a run even when an action exists; Relayout reads this
            // Visible flag, so it must be set before Relayout is called.
            action.Visible = r.Action != null && status != CheckStatus.Running;
            if (r.Action != null) action.Text = r.ActionText;
            Relayout();
        }

        // ------------------------------------------------------------ layout

        /// <summary>Detayı "Anahtar: değer" satırlarına böler. Başlıktaki ':' en fazla ilk
        /// 34 karakter içinde olmalıdır; ilk ':' bir URL'ye aitse satır bölünmez.</summary>
        List<Tuple<int, string, string>> Lines() {
            // Returns rows as (kind, key, value): kind 0 is plain text, 1 is a key/value row, 2 is
            // the "Sonuç" result box.
            var r = new List<Tuple<int, string, string>>();
            if (Current == null || string.IsNullOrEmpty(Current.Detail)) return r;
            // Keys that a metric's Item4 names are collected here so their detail rows are not
            // repeated under the tiles.
            HashSet<string> metricKeys = new HashSet<string>();
            if (Current.Metrics != null)
                foreach (var mt in Current.Metrics) if (mt.Item4 != null) metricKeys.Add(mt.Item4);
            foreach (string raw in Current.Detail.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                int colon = line.IndexOf(':');
                bool looksUrl = line.IndexOf("://", StringComparison.Ordinal) >= 0 && (colon < 0 || line.IndexOf("://", StringComparison.Ordinal) <= colon);
                // A line splits only when the colon is neither first nor last and is at most index
                // 34; "Key:" with the colon last becomes a plain row.
                if (colon > 0 && colon <= 34 && !looksUrl && colon < line.Length - 1) {
                    string key = line.Substring(0, colon).Trim();
                    string val = line.Substring(colon + 1).Trim();
                    if (metricKeys.Contains(key)) continue;   // kart üstünde zaten gösterildi
                    bool isResult = key.Equals("Sonuç", StringComparison.OrdinalIgnoreCase);
                    r.Add(Tuple.Create(isResult ? 2 : 1, key, val));
                } else r.Add(Tuple.Create(0, "", line.Trim()));
            }
            return r;
        }

        /// <summary>
        /// Width 600 gives 600−74−18 = 508; the 120 floor keeps the wrapping widths positive on
        /// very narrow cards.
        /// </summary>
        int ContentW => Math.Max(120, Width - PadL - PadR);

        /// <summary>
        /// With ContentW 508 the key column is min(190, 203) = 190 and the value column is
        /// 508−190−10 = 308.
        /// </summary>
        int KeyW => Math.Min(190, (int)(ContentW * 0.40));

        /// <summary>
        /// Empty text is measured as a space, so an empty value still takes one line of height. The
        /// height is unbounded so WordBreak returns the full wrapped height.
        /// </summary>
        int MeasureH(string text, Font f, int w) {
            return TextRenderer.MeasureText(string.IsNullOrEmpty(text) ? " " : text, f,
                new Size(Math.Max(10, w), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        }

        /// <summary>
        /// The metric strip and gauge are left out while running, so Relayout and OnPaint both
        /// reserve 86px only when this is true.
        /// </summary>
        bool HasMetrics { get { return Current != null && Current.Metrics != null && Current.Metrics.Count > 0 && status != CheckStatus.Running; } }

        void Relayout() {
            // 42 is the header height; each increment below mirrors the y advance in OnPaint for
            // the same piece.
            int h = 42;
            if (status == CheckStatus.Running) h += 16;          // ilerleme şeridi
            if (HasMetrics) h += 86;                              // metrik kart şeridi
            foreach (var ln in Lines()) {
                if (ln.Item1 == 0) h += MeasureH(ln.Item3, FBody, ContentW) + 6;
                else if (ln.Item1 == 1) h += Math.Max(20, MeasureH(ln.Item3, FVal, ContentW - KeyW - 10)) + 4;
                else h += MeasureH(ln.Item3, FVal, ContentW - 44) + 22;   // "Sonuç" gömme kutu
            }
            // The button sits at x = PadL just below the content and is at least 140px wide, or
            // its text width plus 36.
            if (action.Visible) {
                Size s = TextRenderer.MeasureText(action.Text ?? "", action.Font);
                action.Size = new Size(Math.Max(140, s.Width + 36), 36);
                action.Location = new Point(PadL, h + 4);
                h += 48;
            }
            // A running card with no rows gives h = 58 and 58+10 = 68, raised to the 74 minimum so
            // the status icon fits.
            int nh = Math.Max(PadL, h + 10);
            if (nh != lastH) { lastH = nh; Height = nh; }   // yükseklik yalnız değişince atanır
            Invalidate();
        }

        // ------------------------------------------------------------------ paint

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // Kartın oturtulduğu arka planı kullan.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            if (Current == null) return;

            Color acc = StatusColor(status);
            // The half-pixel inset puts the 1px border on pixel centres, and Width−1.5 keeps the
            // right and bottom edges inside the control.
            RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);

            // The shadow is the card shape moved 2px down and filled before the card, so only its
            // lower edge shows; dark theme uses alpha 40 instead of 14.
            using (GraphicsPath shadow = Theme.RoundedRect(new RectangleF(card.X, card.Y + 2, card.Width, card.Height), 12))
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(Theme.Dark ? 40 : 14, 0, 20, 50))) g.FillPath(sb, shadow);

            using (GraphicsPath path = Theme.RoundedRect(card, 12)) {
                using (SolidBrush cbr = new SolidBrush(Theme.Card)) g.FillPath(cbr, path);
                // Clipping to the card path lets the 4px accent bar follow the rounded left
                // corners; the clip is restored before the border is drawn.
                Region old = g.Clip; g.SetClip(path);
                using (SolidBrush bar = new SolidBrush(acc)) g.FillRectangle(bar, card.X, card.Y, 4, card.Height);
                g.Clip = old; old.Dispose();
                using (Pen bp = new Pen(Theme.CardBorder)) g.DrawPath(bp, path);
            }

            // durum simgesi: daire-dolgulu
            RectangleF rr = new RectangleF(18, 14, 40, 40);
            // Running shows a faint track ring with a 100° arc starting at spin, so each Tick
            // turns the arc.
            if (status == CheckStatus.Running) {
                using (SolidBrush bg = new SolidBrush(Theme.Mix(Theme.Card, acc, 0.10f))) g.FillEllipse(bg, rr);
                RectangleF arcR = new RectangleF(rr.X + 5, rr.Y + 5, 30, 30);
                using (Pen tr = new Pen(Theme.Mix(Theme.Card, acc, 0.25f), 3)) g.DrawEllipse(tr, arcR);
                using (Pen arc = new Pen(acc, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(arc, arcR, spin, 100);
            } else {
                // The halo ellipse is 3px larger on each side than the gradient disc; Ok draws a
                // tick, Fail a cross, and every other status an exclamation mark.
                using (SolidBrush bg = new SolidBrush(Theme.Mix(Theme.Card, acc, 0.14f))) g.FillEllipse(bg, rr.X - 3, rr.Y - 3, rr.Width + 6, rr.Height + 6);
                using (LinearGradientBrush lg = new LinearGradientBrush(rr, Theme.Mix(acc, Color.White, 0.22f), acc, 90)) g.FillEllipse(lg, rr);
                using (Pen ip = new Pen(Color.White, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                    float cx = rr.X + 20, cy = rr.Y + 20;
                    if (status == CheckStatus.Ok) g.DrawLines(ip, new[] { new PointF(cx - 8, cy + 0.5f), new PointF(cx - 2.5f, cy + 6), new PointF(cx + 8.5f, cy - 6) });
                    else if (status == CheckStatus.Fail) { g.DrawLine(ip, cx - 6.5f, cy - 6.5f, cx + 6.5f, cy + 6.5f); g.DrawLine(ip, cx + 6.5f, cy - 6.5f, cx - 6.5f, cy + 6.5f); }
                    else { g.DrawLine(ip, cx, cy - 8, cx, cy + 2.5f); using (SolidBrush db = new SolidBrush(Color.White)) g.FillEllipse(db, cx - 1.8f, cy + 5.5f, 3.6f, 3.6f); }
                }
            }

            // durum etiketi + başlık
            string st = StatusText(status);
            Size stSz = TextRenderer.MeasureText(g, st, FPill, Size.Empty, TextFormatFlags.NoPadding);
            // The pill is the text width plus 22, right-aligned at Width−PadR, with the text 11px
            // in and centred vertically.
            Rectangle pr = new Rectangle(Width - PadR - stSz.Width - 22, 16, stSz.Width + 22, 22);
            using (GraphicsPath pp = Theme.RoundedRect(pr, 11))
            using (SolidBrush pb = new SolidBrush(Theme.Mix(Theme.Card, acc, 0.13f))) g.FillPath(pb, pp);
            TextRenderer.DrawText(g, st, FPill, new Point(pr.X + 11, pr.Y + (pr.Height - stSz.Height) / 2),
                Theme.Dark ? Theme.Mix(acc, Color.White, 0.3f) : Theme.Mix(acc, Color.Black, 0.15f), TextFormatFlags.NoPadding);

            // The title box ends 8px before the pill and is cut with an ellipsis, so a long title
            // never runs under the status label.
            TextRenderer.DrawText(g, Current.Title ?? "", FTitle, new Rectangle(PadL, 16, pr.X - PadL - 8, 24),
                Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            int y = 42;
            if (status == CheckStatus.Running) {
                Rectangle bar = new Rectangle(PadL, y + 4, ContentW, 5);
                using (GraphicsPath bp = Theme.RoundedRect(bar, 2.5f))
                using (SolidBrush bg = new SolidBrush(Theme.Mix(Theme.Card, acc, 0.12f))) g.FillPath(bg, bp);
                // The segment is 30% of the bar and slides from fully left of the bar at spin 0 to
                // fully right at 360. For width 508 and spin 180: seg 152.4, segX =
                // 74−152.4+660.4×0.5 = 251.8. The clip hides the parts outside the bar.
                float seg = bar.Width * 0.3f;
                float segX = bar.X - seg + (bar.Width + seg) * (spin / 360f);
                Region old = g.Clip; g.SetClip(bar);
                using (GraphicsPath sp = Theme.RoundedRect(new RectangleF(segX, bar.Y, seg, bar.Height), 2.5f))
                using (SolidBrush sb = new SolidBrush(acc)) g.FillPath(sb, sp);
                g.Clip = old; old.Dispose();
                y += 16;
            }
            if (HasMetrics) { PaintMetrics(g, new Rectangle(PadL, y, ContentW, 76)); y += 86; }
            foreach (var ln in Lines()) {
                if (ln.Item1 == 0) {
                    int hh = MeasureH(ln.Item3, FBody, ContentW);
                    TextRenderer.DrawText(g, ln.Item3, FBody, new Rectangle(PadL, y, ContentW, hh), Theme.MutedText, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    y += hh + 6;
                } else if (ln.Item1 == 1) {
                    int vw = ContentW - KeyW - 10;
                    int vh = Math.Max(20, MeasureH(ln.Item3, FVal, vw));
                    // A dotted rule is drawn under each key/value row at the row height vh, which
                    // is at least 20px.
                    using (Pen dp = new Pen(Theme.Mix(Theme.Card, Theme.CardBorder, 0.7f)) { DashStyle = DashStyle.Dot })
                        g.DrawLine(dp, PadL, y + vh + 1, PadL + ContentW, y + vh + 1);
                    TextRenderer.DrawText(g, ln.Item2, FKey, new Rectangle(PadL, y + 1, KeyW, vh), Theme.MutedText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, ln.Item3, FVal, new Rectangle(PadL + KeyW + 10, y, vw, vh), Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    y += vh + 4;
                } else {
                    // Sonuç satırı: gömme kutu + simge
                    int hh = MeasureH(ln.Item3, FVal, ContentW - 44);
                    Rectangle rowBox = new Rectangle(PadL, y + 4, ContentW, hh + 14);
                    using (GraphicsPath bp = Theme.RoundedRect(rowBox, 9))
                    using (SolidBrush sb = new SolidBrush(Theme.Mix(Theme.Card, acc, 0.09f)))
                    using (Pen bp2 = new Pen(Theme.Mix(Theme.Card, acc, 0.30f))) { g.FillPath(sb, bp); g.DrawPath(bp2, bp); }
                    // The result box shows one glyph per status: one for Ok, one for Fail, and a
                    // third for all others. The text is indented 36px to leave room for it.
                    using (Font ic = new Font("Segoe MDL2 Assets", 13, GraphicsUnit.Pixel))
                        TextRenderer.DrawText(g, status == CheckStatus.Ok ? "\uE930" : status == CheckStatus.Fail ? "\uEA39" : "\uE7BA", ic,
                            new Rectangle(rowBox.X + 10, rowBox.Y, 22, rowBox.Height), acc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    TextRenderer.DrawText(g, ln.Item3, FVal, new Rectangle(rowBox.X + 36, rowBox.Y + 7, ContentW - 44, hh), Theme.Dark ? Theme.Text : Theme.Mix(acc, Color.Black, 0.25f), TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    y += hh + 22;
                }
            }
        }

        void PaintMetrics(Graphics g, Rectangle area) {
            var list = Current.Metrics;
            int n = list.Count;
            int gap = 10;
            // Tiles share the width equally after the 10px gaps; ContentW 508 with 3 metrics gives
            // (508−20)/3 = 162px each. Tile colours repeat every four tiles.
            int w = (area.Width - gap * (n - 1)) / n;
            Color[] cols = { Color.FromArgb(21, 101, 192), Color.FromArgb(0, 137, 123), Color.FromArgb(103, 58, 183), Color.FromArgb(226, 98, 28) };
            for (int i = 0; i < n; i++) {
                var m = list[i];
                Rectangle box = new Rectangle(area.X + i * (w + gap), area.Y, w, area.Height);
                Color mc = cols[i % cols.Length];
                using (GraphicsPath cp = Theme.RoundedRect(box, 10)) {
                    using (SolidBrush sb = new SolidBrush(Theme.Mix(Theme.Card, mc, Theme.Dark ? 0.16f : 0.07f))) g.FillPath(sb, cp);
                    using (Pen pp = new Pen(Theme.Mix(Theme.Card, mc, 0.22f))) g.DrawPath(pp, cp);
                }
                int tx = box.X + 12;
                // Only the first tile carries a dial, and only when Gauge is not negative; its
                // text then moves right to x+68.
                if (i == 0 && Current.Gauge >= 0) {
                    RectangleF gr = new RectangleF(box.X + 10, box.Y + 14, 50, 50);
                    using (Pen back = new Pen(Theme.Mix(Theme.Card, mc, 0.2f), 6) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(back, gr, 150, 240);
                    // The 240° track starts at 150°. Gauge 0.5 fills 120°, and values below 0.02
                    // are drawn as 0.02 (4.8°) so a sliver stays visible.
                    float sw = (float)(240 * Math.Max(0.02, Math.Min(1, Current.Gauge)));
                    // Below 0.02 is red, below 0.1 orange, otherwise green; e.g. 0.05 is orange.
                    Color gc = Current.Gauge < 0.02 ? Color.FromArgb(209, 52, 56) : Current.Gauge < 0.1 ? Color.FromArgb(230, 140, 0) : Color.FromArgb(22, 163, 74);
                    using (Pen fore = new Pen(gc, 6) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(fore, gr, 150, sw);
                    // The needle points to the end of the filled arc, 16px from the dial centre,
                    // using the same clockwise degree angles as DrawArc.
                    double ang = (150 + sw) * Math.PI / 180;
                    float mx = gr.X + 25, my = gr.Y + 25;
                    using (Pen np = new Pen(Theme.Text, 2) { EndCap = LineCap.Round }) g.DrawLine(np, mx, my, mx + (float)Math.Cos(ang) * 16, my + (float)Math.Sin(ang) * 16);
                    using (SolidBrush hb = new SolidBrush(Theme.Text)) g.FillEllipse(hb, mx - 3, my - 3, 6, 6);
                    tx = box.X + 68;
                }
                using (Font ft = new Font("Segoe UI", 8.5f)) TextRenderer.DrawText(g, m.Item1, ft, new Point(tx, box.Y + 12), Theme.MutedText, TextFormatFlags.NoPadding);
                using (Font fv = new Font("Segoe UI Semibold", 19)) {
                    // The value is measured so that the Item3 text can be placed 3px to its right.
                    Size sz = TextRenderer.MeasureText(g, m.Item2, fv, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, m.Item2, fv, new Point(tx - 1, box.Y + 30), Theme.Dark ? Theme.Text : Theme.Mix(mc, Color.Black, 0.3f), TextFormatFlags.NoPadding);
                    using (Font fu = new Font("Segoe UI", 9)) TextRenderer.DrawText(g, m.Item3, fu, new Point(tx + sz.Width + 3, box.Y + 44), Theme.MutedText, TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
