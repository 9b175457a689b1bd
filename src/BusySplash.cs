/*
 * Shows a borderless splash window that steals no focus and is drawn entirely in OnPaint from a
 * handful of fields: stage glyph, accent color, title, description, note, displayed percent, spin
 * angle and shimmer offset. A 30 ms UI-thread timer eases the displayed percent toward a target,
 * advances the spin and shimmer values, and invalidates the form on every tick, so the window
 * keeps animating even while idle. SetStage, SetProgress and SetMessage may be called from any
 * thread; they marshal their field changes onto the UI thread with BeginInvoke. Dispose stops the
 * timer before the form itself is released.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElmeZo
{
    // Yükleme ekranı: "v…" sürüm rozeti, logo çevresinde dönen halka, merkez simge,
    // bold başlık + açıklama, yeşil tamamlanan adımlar (beyaz ✓ işaretli), yüzde
    // ve alt güvenlik bandı.
    internal class BusySplash : Form
    {
        /// <summary>
        /// Height of the header band in pixels, which is also the vertical center of the logo
        /// circle, so the circle straddles the band's bottom edge.
        /// </summary>
        private const int BandH = 100;

        // Aydınlık/karanlık temaya bağlı renkler.
        private Color Bg { get { return dark ? Color.FromArgb(0x0F, 0x17, 0x2A) : Color.White; } }
        private Color TextC { get { return dark ? Color.FromArgb(0xF8, 0xFA, 0xFC) : Color.FromArgb(0x18, 0x24, 0x3A); } }
        private Color Muted { get { return dark ? Color.FromArgb(0x94, 0xA3, 0xB8) : Color.FromArgb(0x68, 0x72, 0x82); } }
        private Color Track { get { return dark ? Color.FromArgb(0x22, 0x30, 0x4A) : Color.FromArgb(0xE4, 0xEA, 0xF2); } }
        private Color NoteBg { get { return dark ? Color.FromArgb(0x11, 0x1C, 0x32) : Color.FromArgb(0xF4, 0xF7, 0xFB); } }
        private Color BorderC { get { return dark ? Color.FromArgb(0x28, 0x38, 0x56) : Color.FromArgb(0xD6, 0xDE, 0xEB); } }

        /// <summary>
        /// Fixed in the constructor, so the theme colors above cannot change for the life of the
        /// window.
        /// </summary>
        private readonly bool dark;
        /// <summary>
        /// Only the timer moves this value toward targetP, except that SetStage snaps it down when
        /// the new target is lower.
        /// </summary>
        private int prog;          // Görünen yüzde (animasyonlu, ilerler).
        private int targetP;       // Ulaşılması gereken hedef yüzde.
        /// <summary>
        /// Advances by 6 degrees per tick and wraps at 360; it also drives the pulse on the active
        /// step marker.
        /// </summary>
        private float spin;        // Halka döndüren açı.
        private readonly Timer anim;
        private readonly string ver;

        private Color accent = Color.FromArgb(0x3B, 0x82, 0xF6);
        private char glyph = '\uE895';
        private string title = "Başlatılıyor";
        private string desc = "";
        private string note = "Güvenli ve güncel bir deneyim için gerekli kontroller yapılıyor.";
        /// <summary>
        /// Advances by 0.02 per 30 ms tick, so one sweep from -0.6 to 1.5 takes 105 ticks, about
        /// 3.15 seconds.
        /// </summary>
        private float shimmer = -0.6f; // (-0.6 ile 1.5 arası oran; ilerleme çubuğu üzerindeki parlama)
        /// <summary>
        /// Read on every paint, so changing it takes effect on the next timer tick.
        /// </summary>
        public bool ShowSteps = true;

        private static string ShortVer()
        {
            Version v = typeof(MainForm).Assembly.GetName().Version;
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        public BusySplash(Form owner, bool dark, Icon icon)
        {
            this.dark = dark;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(460, 408);
            BackColor = Bg;
            // With UserPaint and AllPaintingInWmPaint the background is never erased separately,
            // and OnPaint must paint every pixel; double buffering keeps the 30 ms repaints from
            // flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (icon != null) Icon = icon;
            ver = ShortVer();

            // The form is centered over the owner only when the owner is visible and not
            // minimized; for example, an owner at Left 100 with Width 1000 puts this 460 px form
            // at x = 100 + 540 / 2 = 370. Otherwise it is centered in the primary screen's working
            // area.
            if (owner != null && owner.Visible && owner.WindowState != FormWindowState.Minimized)
            {
                Location = new Point(owner.Left + (owner.Width - Width) / 2,
                                     owner.Top + (owner.Height - Height) / 2);
            }
            else
            {
                Rectangle w = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(w.Left + (w.Width - Width) / 2, w.Top + (w.Height - Height) / 2);
            }

            // A Windows Forms timer raises Tick on the UI thread, so the handler and the public
            // setters touch the same fields without locking.
            anim = new Timer { Interval = 30 };
            anim.Tick += delegate
            {
                if (prog != targetP)
                {
                    // Each step covers a sixth of the remaining gap but is at least 1, giving an
                    // ease-out: from 10 toward 70 the value goes 20, 28, and so on, ending in
                    // steps of 1.
                    int step = Math.Max(1, Math.Abs(targetP - prog) / 6);
                    prog += Math.Sign(targetP - prog) * step;
                    if ((targetP - prog) * Math.Sign(targetP - prog) < 0) prog = targetP; // taşmayı önle
                }
                spin = (spin + 6) % 360;
                shimmer += 0.02f;
                if (shimmer > 1.5f) shimmer = -0.6f;
                // Repaints unconditionally so the ring, shimmer and pulse keep moving even when
                // the percentage is steady.
                Invalidate();
            };
            anim.Start();
        }

        // Pencereye gölge ekler.
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000; // CS_DROPSHADOW
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped and disposed only on explicit disposal, so no Tick can
            // invalidate a disposed form; any exception raised here is swallowed.
            if (disposing)
            {
                try
                {
                    anim.Stop();
                    anim.Dispose();
                }
                catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws back to front: later shapes deliberately cover earlier ones, so reordering blocks
        /// changes what stays visible.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int w = ClientSize.Width, h = ClientSize.Height, cx = w / 2;

            // Gövde arka planı.
            g.Clear(Bg);

            // Üst renk şeridi
            Rectangle band = new Rectangle(0, 0, w, BandH);
            using (LinearGradientBrush lg = new LinearGradientBrush(band, Color.FromArgb(0x0A, 0x26, 0x54), Color.FromArgb(0x15, 0x65, 0xC0), 0f))
                g.FillRectangle(lg, band);

            // Üstte sade, şık renk geçişi yayan ışık odakları
            Region gOld = g.Clip;
            // Clipping to the band lets the two large, partly off-canvas ellipses appear only
            // inside the header; the earlier clip is restored right after.
            g.SetClip(band);
            using (Pen glP = new Pen(Color.FromArgb(22, 255, 255, 255), 26f))
                g.DrawEllipse(glP, w - 210, -150, 420, 300);
            using (Pen sP = new Pen(Color.FromArgb(14, 255, 255, 255), 14f))
                g.DrawEllipse(sP, w - 120, -60, 260, 240);
            g.Clip = gOld; gOld.Dispose();

            // Altın hat
            using (SolidBrush gold = new SolidBrush(Color.FromArgb(200, 214, 170, 92)))
                g.FillRectangle(gold, 0, BandH - 2, w, 2);

            // Marka logosu + etiketi (sol üst)
            MainForm.DrawBrandLockup(g, 24, 46);

            // Sağ üst: sürüm rozeti
            using (Font verF = new Font("Segoe UI Semibold", 8.5f))
            {
                string vt = "v" + ver;
                Size vsz = TextRenderer.MeasureText(g, vt, verF, Size.Empty, TextFormatFlags.NoPadding);
                // Measured without padding, the pill is the text width plus 20 px, and its right
                // edge always lands at w - 20 whatever the version string's length.
                Rectangle pill = new Rectangle(w - vsz.Width - 40, 34, vsz.Width + 20, 24);
                using (GraphicsPath pp = Theme.RoundedRect(pill, 12))
                { using (SolidBrush pb = new SolidBrush(Color.FromArgb(38, 255, 255, 255))) g.FillPath(pb, pp); using (Pen pn = new Pen(Color.FromArgb(60, 255, 255, 255))) g.DrawPath(pn, pp); }
                TextRenderer.DrawText(g, vt, verF, new Point(pill.X + 10, pill.Y + (pill.Height - vsz.Height) / 2), Color.White, TextFormatFlags.NoPadding);
            }

            // Merkez logo dolgusu: gövdeyi gizleyip yalnız şeridin altından çıksın
            int lo = 36, lcy = BandH;
            // A disc the body color, 8 px wider in radius than the logo, cuts a notch into the
            // band so the logo circle seems to sit in it.
            using (SolidBrush body = new SolidBrush(Bg))
                g.FillEllipse(body, cx - lo - 8, lcy - lo - 8, (lo + 8) * 2, (lo + 8) * 2);

            // Gradient logo dairesi (tema rengi)
            Rectangle cr = new Rectangle(cx - lo, lcy - lo, lo * 2, lo * 2);
            // The vertical gradient runs from the accent mixed toward white at the top down to the
            // plain accent, so each stage's color tints the logo.
            using (LinearGradientBrush lg = new LinearGradientBrush(cr,
                    Theme.Mix(accent, Color.White, 0.25f), accent, 90f))
                g.FillEllipse(lg, cr);
            // The glyph is drawn with the icon font at 26 px, centered in the circle and moved
            // down by one pixel.
            using (Font gf = new Font("Segoe MDL2 Assets", 26, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush gbB = new SolidBrush(Color.White))
                g.DrawString(glyph.ToString(), gf, gbB, new RectangleF(cr.X, cr.Y + 1, cr.Width, cr.Height), sf);

            // Logo çevresinde dönen ilerleme halkası; tamamlanınca sabit halka.
            { Rectangle outer = new Rectangle(cx - lo - 5, lcy - lo - 5, (lo + 5) * 2, (lo + 5) * 2);
                // The ring has a radius of lo + 5 = 41 px; below 100 % it shows a faint full
                // circle with a 100-degree arc starting at the spin angle, and at 100 % it becomes
                // a steady, more opaque circle.
                if (prog < 100) { using (Pen gr = new Pen(Color.FromArgb(dark ? 60 : 40, accent), 3))
                                      g.DrawEllipse(gr, outer); using (Pen sw = new Pen(accent, 3) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                                      g.DrawArc(sw, outer, spin, 100); }
                else using (Pen bp = new Pen(Color.FromArgb(dark ? 110 : 80, accent), 3))
                    g.DrawEllipse(bp, outer); }

            // Başlık + açıklama
            using (Font tf = new Font("Segoe UI Semibold", 15))
                TextRenderer.DrawText(g, title, tf, new Rectangle(20, lcy + lo + 16, w - 40, 30), TextC,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // The description wraps inside a 40 px tall box, so text longer than about two lines
            // is cut off.
            using (Font df = new Font("Segoe UI", 9.75f))
                TextRenderer.DrawText(g, desc, df, new Rectangle(40, lcy + lo + 50, w - 80, 40), Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);

            // Çubuk + yüzde
            int bary = lcy + lo + 98, margin = 36, barw = w - margin * 2 - 92;
            // At the default 460 px width the bar is 296 px wide at y = 234, and 92 px on the
            // right are kept free for the percent text.
            Rectangle track = new Rectangle(margin, bary, barw, 10);
            using (GraphicsPath tp = Theme.RoundedRect(track, 5))
            {
                using (SolidBrush tb = new SolidBrush(Track)) g.FillPath(tb, tp);
                // prog is clamped to 0–100 before scaling; for example, 50 % of 296 px gives a 148
                // px fill.
                int fillW = (int)(track.Width * Math.Max(0, Math.Min(100, prog)) / 100.0);
                // No fill is drawn until it is wider than 6 px, so very low percentages show only
                // the empty track.
                if (fillW > 6)
                {
                    Rectangle fr = new Rectangle(track.X, track.Y, fillW, track.Height);
                    using (GraphicsPath fp = Theme.RoundedRect(fr, 5))
                    using (LinearGradientBrush lg = new LinearGradientBrush(fr, Theme.Mix(accent, Color.White, 0.3f), accent, LinearGradientMode.Horizontal))
                    { g.FillPath(lg, fp);
                        // Bekleme sırasında soldan sağa kayan sade bir parıltı (ilerleme bitince durur).
                        if (prog < 100)
                        {
                            // The shimmer's center moves from 0.6 track widths left of the track
                            // to 1.5 widths right of its start, so it enters and leaves out of
                            // view.
                            float px = track.X + shimmer * track.Width;
                            RectangleF pr = new RectangleF(px - 40, fr.Y, 80, fr.Height);
                            Region old = g.Clip;
                            // Intersecting with the fill path keeps the highlight only over the
                            // filled part of the bar.
                            g.SetClip(fp, CombineMode.Intersect);
                            // The two end colors of the brush are overridden by the three-stop
                            // blend, which fades from transparent to half-opaque white and back.
                            using (LinearGradientBrush sh = new LinearGradientBrush(
                                new RectangleF(pr.X - 1, pr.Y, pr.Width + 2, pr.Height), Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 0f))
                            { ColorBlend cb = new ColorBlend(3); cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) }; cb.Positions = new[] { 0f, .5f, 1f }; sh.InterpolationColors = cb; g.FillRectangle(sh, pr); }
                            g.Clip = old; old.Dispose();
                        } } }
            }
            using (Font pf = new Font("Segoe UI Semibold", 11))
            { string ptx = "%" + prog; Size ps = TextRenderer.MeasureText(g, ptx, pf, Size.Empty, TextFormatFlags.NoPadding);
                // The percent sign comes before the number, and the text is right-aligned to the
                // bar margin and centered vertically on the bar's midline at bary + 5.
                TextRenderer.DrawText(g, ptx, pf, new Point(w - margin - ps.Width, bary + 5 - ps.Height / 2), TextC, TextFormatFlags.NoPadding); }

            if (ShowSteps)
            {
                string[] steps = { "Başlatma", "Kontrol", "Güncelleme", "Hazır" };
                // 0–29 % marks step 0 as active, 30–49 % step 1, and 50–99 % step 2; at 100 % act
                // is 4, so all four steps show as completed and the last step is never drawn as
                // active.
                int act = prog < 100 ? (prog < 50 ? (prog < 30 ? 0 : 1) : 2) : 4;
                // At 460 px width the four markers sit at x = 64 to 396, about 110.7 px apart.
                int mY = bary + 34, x1 = 64, x2 = w - 64, n = steps.Length;
                Color green = Color.FromArgb(0x22, 0xC5, 0x5E);
                Color gray = dark ? Color.FromArgb(0x3C, 0x4C, 0x68) : Color.FromArgb(0xCE, 0xD6, 0xE2);
                for (int i = 0; i < n - 1; i++)
                {
                    float lx1 = x1 + (x2 - x1) * i / (float)(n - 1);
                    float lx2 = x1 + (x2 - x1) * (i + 1) / (float)(n - 1);
                    // Connectors before the active step are green, and each is shortened by 9 px
                    // at both ends to clear the 7 px-radius dots.
                    using (Pen p = new Pen(i < act ? green : gray, 2)) g.DrawLine(p, lx1 + 9f, mY, lx2 - 9f, mY);
                }
                for (int i = 0; i < n; i++)
                {
                    float nx = x1 + (x2 - x1) * i / (float)(n - 1);
                    RectangleF dot = new RectangleF(nx - 7, mY - 7, 14, 14);
                    if (i < act)
                    {
                        using (SolidBrush gb = new SolidBrush(green)) g.FillEllipse(gb, dot);
                        using (Pen cp = new Pen(Color.White, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                            g.DrawLines(cp, new[] { new PointF(nx - 3.2f, mY + 0.2f), new PointF(nx - 0.8f, mY + 2.6f), new PointF(nx + 3.4f, mY - 2.4f) });
                    }
                    else if (i == act)
                    {
                        // Aktif adımda nabız gibi atan hafif bir dolgu parlaması.
                        float pulse = 2.5f + 1.5f * (float)Math.Sin(spin * Math.PI / 90);
                        // pulse varies between 1 and 4 px and repeats every 180 degrees of spin,
                        // which is 30 ticks or about 0.9 seconds.
                        using (SolidBrush gs = new SolidBrush(Color.FromArgb(50, accent))) g.FillEllipse(gs, dot.X - pulse, dot.Y - pulse, dot.Width + pulse * 2, dot.Height + pulse * 2);
                        // Filling the dot with the body color hides the inner part of the halo,
                        // leaving only a ring that grows and shrinks.
                        using (SolidBrush gs2 = new SolidBrush(Bg)) g.FillEllipse(gs2, dot);
                        using (Pen gP = new Pen(accent, 2.4f)) g.DrawEllipse(gP, dot);
                        using (SolidBrush gd = new SolidBrush(accent)) g.FillEllipse(gd, nx - 3, mY - 3, 6, 6);
                    }
                    else
                    {
                        using (SolidBrush sb = new SolidBrush(Bg)) g.FillEllipse(sb, dot);
                        using (Pen sp = new Pen(gray, 2)) g.DrawEllipse(sp, dot);
                    }
                    using (Font sf = new Font(i == act ? "Segoe UI Semibold" : "Segoe UI", 8.25f))
                    { Size lsz = TextRenderer.MeasureText(g, steps[i], sf, Size.Empty, TextFormatFlags.NoPadding);
                        // The active step's label is semibold in the main text color, and the
                        // others are muted; each label is centered under its marker.
                        TextRenderer.DrawText(g, steps[i], sf, new Point((int)nx - lsz.Width / 2, mY + 13), i == act ? TextC : Muted, TextFormatFlags.NoPadding); }
                }
            }

            // Alt güvenlik kartı
            Rectangle fbar = new Rectangle(0, h - 44, w, 44);
            // The footer takes the bottom 44 px, which starts at y = 364 in the 408 px tall
            // window.
            using (SolidBrush sb = new SolidBrush(NoteBg)) g.FillRectangle(sb, fbar);
            using (Pen sp = new Pen(BorderC)) g.DrawLine(sp, 0, fbar.Y, w, fbar.Y);
            SecDraw.Shield(g, new RectangleF(20, fbar.Y + 13, 15, 17), Color.FromArgb(0x34, 0xC8, 0x82), Color.FromArgb(0x0C, 0x8C, 0x58), 1);
            using (Font nf = new Font("Segoe UI", 8.75f))
                TextRenderer.DrawText(g, note ?? "", nf, new Rectangle(46, fbar.Y, w - 62, fbar.Height), Muted,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

            // Çerçeve
            using (Pen border = new Pen(BorderC)) g.DrawRectangle(border, 0, 0, w - 1, h - 1);
        }

        // --- Başka iş parçacığından da çağrılabilen genel arayüz ---

        public void SetStage(char gl, Color ac, string title, string desc, int pct, string note)
        {
            // A null title or desc is stored as empty, while a null note keeps the previous note;
            // the new target is clamped to 0–100.
            Action a = delegate
            {
                glyph = gl; accent = ac;
                this.title = title ?? ""; this.desc = desc ?? "";
                targetP = Math.Max(0, Math.Min(100, pct));
                // A lower target makes the displayed value jump straight down rather than ease
                // back.
                if (targetP < prog) prog = targetP;
                if (note != null) this.note = note;
                // Update forces the repaint right away instead of waiting for the next timer tick.
                Invalidate(); Update();
            };
            // BeginInvoke returns at once, so the new stage may not be applied yet when this call
            // returns.
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        public void SetProgress(int pct)
        {
            // Only the target changes; the timer eases the displayed value up or down toward it
            // and repaints on its next tick.
            Action a = delegate { targetP = Math.Max(0, Math.Min(100, pct)); };
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        public void SetMessage(string m)
        {
            // A null message clears the description, and the repaint happens at once.
            Action a = delegate { desc = m ?? ""; Invalidate(); Update(); };
            if (InvokeRequired) BeginInvoke(a); else a();
        }

        // Gösterildiğinde odağı çalmaz.
        protected override bool ShowWithoutActivation { get { return true; } }
    }
}
