/*
 * Borderless, topmost, non-modal password window for one locked browser; it reports back only
 * through four callback delegates that the agent assigns. `Submit` checks the entry on a worker
 * task and handles the result back on the UI thread, where it either unlocks or counts a failure.
 * The `silent` flag separates an intended close from any other close, and any other close kills
 * the browser. The left panel and the header area are drawn in `OnPaint`, and the form can be
 * dragged by them through `WndProc`.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    // ÖNEMLİ: Bu pencere ASLA modal olmamalı (DialogResult ile Close yok).
    internal class BrowserLockForm : Form
    {
        /// <summary>
        /// Width of the decorative left panel; the 820 px client width leaves 420 px for the right
        /// side.
        /// </summary>
        private const int OX = 400; // soldaki dekoratif panel
        public Func<string, bool, bool> TryUnlock; // (şifre, TOTP kodu mu?)
        public Action<bool> Unlocked;              // açıldı (yönetici = true)
        /// <summary>
        /// Returns the remaining attempts; at 0 the agent has already killed the browser.
        /// </summary>
        public Func<int> Failed;                   // kalan deneme (0 → tarayıcıyı kapat)
        public Action CloseBrowser;                // tarayıcı kapatılacak

        private readonly BrowserDef def;
        private readonly Image browserIcon;
        private readonly TextBox tb;
        private readonly Label msg, hintLbl;
        private readonly Button go, alt;
        /// <summary>
        /// `busy` blocks overlapping checks; `silent` marks a close that must not kill the browser.
        /// </summary>
        private bool codeMode, busy, silent;
        private readonly int maxFails;

        private static readonly Color Bg = Color.FromArgb(11, 23, 48);
        private static readonly Color CardC = Color.FromArgb(19, 39, 74);
        private static readonly Color Line = Color.FromArgb(43, 74, 126);
        private static readonly Color Gold = Color.FromArgb(214, 170, 92);
        private static readonly Color Soft = Color.FromArgb(148, 163, 184);

        public BrowserLockForm(BrowserDef d, string exePath, bool allowCode, int maxFails)
        {
            def = d; this.maxFails = maxFails;
            Text = "WELRETOR Security – " + d.Name + " kilitli";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The form is 78 px taller when the admin-code button and its divider are shown.
            ClientSize = new Size(820, allowCode ? 548 : 470);
            BackColor = CardC;
            TopMost = true; ShowInTaskbar = true;
            KeyPreview = true;
            Font = new Font("Segoe UI", 9.5f);
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // On failure `browserIcon` stays null, and `OnPaint` draws an accent-colored dot
            // instead.
            try { if (exePath != null) { using (Icon ic = Icon.ExtractAssociatedIcon(exePath)) using (Icon ic32 = new Icon(ic, 32, 32)) browserIcon = ic32.ToBitmap(); } } catch { }

            Panel box = new Panel { Location = new Point(440, 250), Size = new Size(340, 44), BackColor = Bg };
            // The box border turns blue while the text box has focus; the focus handlers below
            // trigger the repaint.
            box.Paint += (s, e) => { using (Pen p = new Pen(tb.Focused ? Color.FromArgb(59, 130, 246) : Line)) e.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1); };
            tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = Bg, ForeColor = Color.White, Font = new Font("Segoe UI", 12f), UseSystemPasswordChar = true, Location = new Point(14, 11), Width = 312 };
            tb.GotFocus += delegate { box.Invalidate(); }; tb.LostFocus += delegate { box.Invalidate(); };
            tb.ContextMenu = new ContextMenu(); // sağ tık menüsü yok
            box.Controls.Add(tb);
            Controls.Add(box);

            hintLbl = new Label { Location = new Point(440, 228), Size = new Size(340, 18), ForeColor = Soft, BackColor = CardC, Text = "Tarayıcı şifresi", Font = new Font("Segoe UI", 8.75f) };
            msg = new Label { Location = new Point(440, 298), Size = new Size(340, 18), ForeColor = Color.FromArgb(248, 113, 113), BackColor = CardC, Font = new Font("Segoe UI", 8.75f) };
            Controls.Add(hintLbl); Controls.Add(msg);

            go = new Button { Location = new Point(440, 322), Size = new Size(340, 46), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10.5f) };
            MainForm.MakeFlatRoundButton(go, 10, CardC, Color.FromArgb(37, 99, 235), Color.FromArgb(59, 118, 245), Color.FromArgb(29, 78, 216), Color.FromArgb(37, 99, 235), 0, Color.White, "Giriş yap", '\uE8D7', 15);
            go.Click += delegate { Submit(); };
            Controls.Add(go);
            // Enter submits through `go`.
            AcceptButton = go;

            if (allowCode)
            {
                alt = new Button { Location = new Point(440, 406), Size = new Size(340, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9.75f) };
                MainForm.MakeFlatRoundButton(alt, 10, CardC, CardC, Color.FromArgb(28, 52, 94), Color.FromArgb(24, 46, 84), Line, 1.2f, Color.FromArgb(203, 213, 225), "Yönetici Authenticator kodu ile aç", '\uE72E', 14);
                alt.Click += delegate { ToggleMode(); };
                Controls.Add(alt);
            }

            // Placed after `ClientSize` is set, so it sits 36 px above the bottom in both heights.
            LinkLabel close = new LinkLabel { Text = "Tarayıcıyı kapat", AutoSize = true, Location = new Point(440, ClientSize.Height - 36), LinkColor = Soft, ActiveLinkColor = Color.White, BackColor = CardC, LinkBehavior = LinkBehavior.HoverUnderline, Font = new Font("Segoe UI", 8.75f) };
            close.LinkClicked += delegate { DoClose(); };
            Controls.Add(close);

            Label comp = new Label { AutoSize = true, Text = "Bilgisayar: " + Environment.MachineName, ForeColor = Color.FromArgb(100, 116, 139), BackColor = CardC, Font = new Font("Segoe UI", 8.75f) };
            Controls.Add(comp);
            // Positioned after `Controls.Add` so that `PreferredWidth` can right-align it 40 px
            // from the edge.
            comp.Location = new Point(ClientSize.Width - 40 - comp.PreferredWidth, ClientSize.Height - 36);
            Shown += delegate { Activate(); tb.Focus(); };
        }

        private void ToggleMode()
        {
            codeMode = !codeMode;
            tb.Text = ""; msg.Text = "";
            // Authenticator codes are shown in clear text and limited to 6 characters; 32767 is
            // the usual `TextBox` length limit.
            tb.UseSystemPasswordChar = !codeMode;
            tb.MaxLength = codeMode ? 6 : 32767;
            hintLbl.Text = codeMode ? "Yöneticinin Authenticator uygulamasındaki 6 haneli kod" : "Tarayıcı şifresi";
            alt.Text = codeMode ? "Şifre ile aç" : "Yönetici Authenticator kodu ile aç";
            alt.Invalidate(); Invalidate();
            tb.Focus();
        }

        private void Submit()
        {
            // A second Enter or click during a check is ignored.
            if (busy) return;
            string pw = tb.Text;
            if (pw.Length == 0) { msg.Text = codeMode ? "Kodu girin." : "Şifreyi girin."; return; }
            busy = true; go.Enabled = false;
            msg.ForeColor = Soft; msg.Text = "Doğrulanıyor…";
            // The mode is captured, so toggling during the check does not change which verifier or
            // message applies.
            bool mode = codeMode;
            // Because the continuation runs on the UI context, the callbacks and control updates
            // below run on the form's thread.
            Task.Factory.StartNew(() => TryUnlock(pw, mode))
                .ContinueWith(t =>
                {
                    busy = false; go.Enabled = true;
                    // `silent` is set first, because `Unlocked` leads to `CloseSilently`, and a
                    // non-silent close would kill the browser. A faulted check counts as a
                    // failure.
                    if (!t.IsFaulted && t.Result) { silent = true; Unlocked(mode); return; }
                    int left = Failed();
                    if (left <= 0) { silent = true; Close(); return; } // tarayıcı Failed içinde zaten kapatıldı
                    msg.ForeColor = Color.FromArgb(248, 113, 113);
                    msg.Text = (mode ? "Kod hatalı." : "Şifre hatalı.") + " Kalan deneme: " + left;
                    tb.SelectAll(); tb.Focus(); // pencere hep açık: yeni şifreyi girilebilir bırak
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void DoClose() { silent = true; CloseBrowser(); Close(); }

        /// <summary>Formu tarayıcıyı kapatmadan kapatır.</summary>
        public void CloseSilently() { silent = true; Close(); }

        /// <summary>
        /// Any close not marked silent, except a Windows shutdown, kills the browser. This includes
        /// Alt+F4.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!silent && e.CloseReason != CloseReason.WindowsShutDown)
            {
                // Form kilit açılmadan kapatılırsa → tarayıcıyı kapat
                silent = true;
                // `silent` is set before the call, so a repeated close does not kill twice.
                if (CloseBrowser != null) CloseBrowser();
            }
            base.OnFormClosing(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Right panel width: 420 with the fixed 820 px client width, so its center is at x =
            // 610.
            int rw = ClientSize.Width - OX;

            Image hero = MainForm.ResImage("bl_hero.jpg", ref MainForm._blHero);
            // The hero image fills the left 400 px at full height.
            MainForm.DrawCover(g, hero, new RectangleF(0, 0, OX, ClientSize.Height), 0f, 0.42f);
            // A transparent-to-dark gradient over the bottom 150 px keeps the white caption
            // readable.
            using (LinearGradientBrush vo = new LinearGradientBrush(new Rectangle(0, ClientSize.Height - 152, OX, 154), Color.FromArgb(0, 11, 23, 48), Color.FromArgb(225, 11, 23, 48), 90f))
                g.FillRectangle(vo, 0, ClientSize.Height - 150, OX, 150);
            using (Font hf = new Font("Segoe UI Semibold", 13f))
                TextRenderer.DrawText(g, "Tarayıcılarınız koruma altında", hf, new Point(26, ClientSize.Height - 84), Color.White, TextFormatFlags.NoPadding);
            using (Font hs = new Font("Segoe UI", 9f))
                TextRenderer.DrawText(g, "Chrome · Edge · Firefox · Brave — WELRETOR Security", hs, new Point(27, ClientSize.Height - 54), Color.FromArgb(203, 213, 225), TextFormatFlags.NoPadding);

            // The right header gradient covers 210 px, the area above the hint label at y = 228.
            using (LinearGradientBrush hb = new LinearGradientBrush(new Rectangle(OX, 0, rw, 210), Color.FromArgb(21, 52, 102), CardC, 90f))
                g.FillRectangle(hb, OX, 0, rw, 210);
            using (SolidBrush gold = new SolidBrush(Gold)) g.FillRectangle(gold, 0, 0, OX + rw, 3);
            using (Pen p = new Pen(Line))
            {
                g.DrawRectangle(p, 0, 0, OX + rw - 1, ClientSize.Height - 1);
                g.DrawLine(p, OX, 0, OX, ClientSize.Height);
            }

            using (Font lf = new Font("Segoe UI Semibold", 9.5f))
            {
                Size sz = TextRenderer.MeasureText("S E G A T A   S E C U R I T Y", lf);
                TextRenderer.DrawText(g, "S E G A T A   S E C U R I T Y", lf, new Point(OX + (rw - sz.Width) / 2, 22), Gold);
            }

            // A 76 px rounded shield centered in the right panel: 610 − 38 = 572 to 648
            // horizontally, 52 to 128 vertically.
            RectangleF sh = new RectangleF(OX + rw / 2 - 38, 52, 76, 76);
            using (GraphicsPath path = Theme.RoundedRect(sh, 18))
            using (LinearGradientBrush gb = new LinearGradientBrush(Rectangle.Round(sh), Color.FromArgb(37, 99, 235), Color.FromArgb(21, 101, 192), 45f))
                g.FillPath(gb, path);
            using (Font f = new Font("Segoe MDL2 Assets", 34f, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, "\uE72E", f, Rectangle.Round(sh), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // A 34 px white badge that overlaps the shield's lower-right corner by 22 px, starting
            // at (626, 106).
            RectangleF bb = new RectangleF(sh.Right - 22, sh.Bottom - 22, 34, 34);
            using (SolidBrush wb = new SolidBrush(Color.White)) g.FillEllipse(wb, bb);
            if (browserIcon != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The 24 px icon is inset 5 px, centering it in the 34 px badge.
                g.DrawImage(browserIcon, bb.X + 5, bb.Y + 5, 24, 24);
            }
            else using (SolidBrush b = new SolidBrush(def.Accent)) g.FillEllipse(b, bb.X + 6, bb.Y + 6, 22, 22);

            using (Font tfn = new Font("Segoe UI Semibold", 17f))
            {
                string title = def.Name + " kilitli";
                Size sz = TextRenderer.MeasureText(title, tfn);
                TextRenderer.DrawText(g, title, tfn, new Point(OX + (rw - sz.Width) / 2, 144), Color.White);
            }
            using (Font f = new Font("Segoe UI", 9.5f))
            {
                string l = codeMode ? "Yöneticinin onay koduyla tarayıcıyı açabilirsiniz" : "Devam etmek için tarayıcı şifresini girin";
                Size sz = TextRenderer.MeasureText(l, f);
                TextRenderer.DrawText(g, l, f, new Point(OX + (rw - sz.Width) / 2, 182), Soft);
            }
            if (alt != null)
            {
                // The divider line runs between the password button and the code button, with a 44
                // px gap at the center for "veya".
                int y = 386;
                using (Pen p = new Pen(Line)) { g.DrawLine(p, 440, y, OX + rw / 2 - 22, y); g.DrawLine(p, OX + rw / 2 + 22, y, OX + rw - 40, y); }
                using (Font f = new Font("Segoe UI", 8.75f))
                {
                    Size sz = TextRenderer.MeasureText("veya", f);
                    TextRenderer.DrawText(g, "veya", f, new Point(OX + (rw - sz.Width) / 2, y - sz.Height / 2), Color.FromArgb(100, 116, 139));
                }
            }
        }

        // CS_DROPSHADOW: kenarlıksız pencereye gölge
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // 0x84 is the hit-test message, and 1 means the client area. The low and high words of
            // `LParam` are screen coordinates, and both are cast to short so that negative X and Y
            // values survive. Returning 2 lets the borderless window be dragged by its top 140
            // px or by the left panel.
            if (m.Msg == 0x84 && (int)m.Result == 1)
            {
                Point p = PointToClient(new Point((short)(m.LParam.ToInt32() & 0xFFFF), (short)((m.LParam.ToInt32() >> 16) & 0xFFFF)));
                if (p.Y < 140 || p.X < OX) m.Result = new IntPtr(2); // HTCAPTION (üst alan ve sol panel)
            }
        }
    }
}
