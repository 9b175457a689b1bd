/*
 * Builds the modal screens of the account-creation flow in code: a privacy notice that can require
 * scrolling to the end before it can be accepted, a plain check of an e-mail address's shape, and
 * a check that the user owns an address, done by mailing a code and asking for it back.
 * ShowKvkkDialog lets a timer measure how far the text has been scrolled. It keeps the best
 * fraction seen in a cell shared with the footer painter, and it returns true only after the
 * accept button is clicked. VerifyEmailOwnership gets a code from Mailer and offers to continue
 * unverified when mail is not set up or cannot be sent. Otherwise it hands the code to
 * PromptForCode, which feeds the button, box completion and Enter into one verify routine and
 * cancels after five wrong codes. Both dialogs run modally and report back through a local flag
 * that a handler sets before the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;
using SysTimer = System.Windows.Forms.Timer;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Shows the notice modally and returns true only if the accept button was clicked. With
        /// requireRead false, the accept button is hidden and no reading bar is drawn, so the call
        /// returns false whether the dialog is closed by the close button or by the window frame.
        /// </summary>
        bool ShowKvkkDialog(bool requireRead)
        {
            Color navy = Color.FromArgb(28, 48, 74);
            Color gold = Color.FromArgb(182, 136, 48);
            Color muted = Color.FromArgb(110, 116, 128);
            // Set only by the accept button's click handler and read after ShowDialog returns.
            bool accepted = false;

            Form dlg = new Form();
            dlg.Text = "KVKK Aydınlatma Metni";
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.ShowInTaskbar = false;
            dlg.ClientSize = new Size(600, 560);
            dlg.BackColor = Color.White;
            dlg.Font = new Font("Segoe UI", 9.5f);
            // Assigning the owner's icon is wrapped so that any exception it throws is ignored and
            // the dialog still opens.
            try { dlg.Icon = this.Icon; } catch { }

            // Başlık
            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 58;
            head.BackColor = navy;
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // A 3 px gold strip along the bottom edge of the header, recomputed from the
                // current height on each paint.
                using (SolidBrush acc = new SolidBrush(gold)) g.FillRectangle(acc, 0, head.Height - 3, head.Width, 3);
                using (Font f = new Font("Segoe UI Semibold", 13f))
                    TextRenderer.DrawText(g, "KVKK Aydınlatma Metni", f, new Point(20, 11), Color.White, TextFormatFlags.NoPadding);
                // The subtitle depends on requireRead: it tells the user to scroll to the end when
                // reading is required, and otherwise names the law.
                using (Font subFont = new Font("Segoe UI", 8.75f))
                    TextRenderer.DrawText(g, requireRead ? "Devam etmek için metni sonuna kadar okuyun." : "6698 sayılı Kişisel Verilerin Korunması Kanunu", subFont, new Point(21, 34), Color.FromArgb(200, 214, 236), TextFormatFlags.NoPadding);
            };

            // Metin kutusu
            TextBox txt = new TextBox();
            txt.Dock = DockStyle.Fill;
            txt.Multiline = true;
            txt.ReadOnly = true;
            txt.ScrollBars = ScrollBars.Vertical;
            txt.BorderStyle = BorderStyle.None;
            txt.BackColor = Color.White;
            txt.ForeColor = Color.FromArgb(40, 44, 52);
            txt.Font = new Font("Segoe UI", 9.75f);
            txt.Text = KvkkText();
            // Collapses the selection to the start of the text, so the notice does not open with
            // its text selected.
            txt.Select(0, 0);

            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.BackColor = Color.White;
            body.Padding = new Padding(20, 14, 14, 10);
            body.Controls.Add(txt);

            // Alt çubuk: okuma çubuğu + düğmeler
            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 64;
            footer.BackColor = Color.FromArgb(247, 245, 240);
            // A one-element array that holds the highest read fraction (0 to 1) seen so far. The
            // timer tick writes it and the footer paint handler reads it.
            float[] readFraction = new float[1];
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (Pen p = new Pen(Color.FromArgb(226, 222, 212))) g.DrawLine(p, 0, 0, footer.Width, 0);
                // The top separator line is always drawn. The progress track and label appear only
                // when reading is required.
                if (!requireRead) return;
                // The bar counts as full at 0.999 or more. Because the tick clamps the fraction to
                // 1, this in practice means the last line has come into view.
                bool full = readFraction[0] >= 0.999f;
                Rectangle track = new Rectangle(20, 38, 200, 6);
                using (GraphicsPath tp = Theme.RoundedRect(track, 3))
                using (SolidBrush tb = new SolidBrush(Color.FromArgb(226, 222, 212))) g.FillPath(tb, tp);
                // Example: a fraction of 0.25 gives a fill 200 × 0.25 = 50 px wide, and the label
                // reads "Okunan: %25".
                int w = (int)(track.Width * Math.Max(0, Math.Min(1, readFraction[0])));
                // The fill is drawn only when it is wider than 3 px, so no sliver narrower than
                // the corner radius of 3 is drawn.
                if (w > 3)
                {
                    using (GraphicsPath fp = Theme.RoundedRect(new Rectangle(track.X, track.Y, w, track.Height), 3))
                    using (SolidBrush fb = new SolidBrush(full ? Color.FromArgb(22, 163, 74) : gold)) g.FillPath(fb, fp);
                }
                using (Font f = new Font("Segoe UI", 8.75f))
                    TextRenderer.DrawText(g, full ? "✓ Metin okundu" : ("Okunan: %" + (int)(readFraction[0] * 100) + "  ·  sonuna kadar kaydırın"),
                        f, new Point(20, 16), full ? Color.FromArgb(22, 140, 70) : muted, TextFormatFlags.NoPadding);
            };

            Button btnAccept = new Button();
            btnAccept.Size = new Size(206, 42);
            btnAccept.Cursor = Cursors.Hand;
            btnAccept.Font = new Font("Segoe UI Semibold", 10f);
            // When reading is required, the accept button starts disabled. The timer tick enables
            // it once the read fraction reaches the full threshold.
            btnAccept.Enabled = !requireRead;
            MakeFlatRoundButton(btnAccept, 10,
                Color.FromArgb(247, 245, 240), gold,                     // düz: krem zemin + ışık yaldız metin
                Color.FromArgb(196, 150, 60), Color.FromArgb(160, 118, 38), gold, 0f, Color.White,
                "Okudum, Kabul Ediyorum", '\uE73E', 14);

            Button btnClose = new Button();
            btnClose.Size = new Size(110, 42);
            btnClose.Cursor = Cursors.Hand;
            btnClose.Font = new Font("Segoe UI", 10f);
            MakeFlatRoundButton(btnClose, 10,
                Color.FromArgb(247, 245, 240), Color.White,              // düz: beyaz zemin
                Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f,
                Color.FromArgb(78, 88, 103), "Kapat", '\uE711', 12);

            // The buttons are aligned right at a 580 px edge: accept sits at x = 580 − 206 = 374
            // and close at 374 − 10 − 110 = 254.
            btnAccept.Location = new Point(580 - btnAccept.Width, 11);
            btnClose.Location = new Point(btnAccept.Left - 10 - btnClose.Width, 11);

            // devre dışıyken biraz soluk görünsün
            btnAccept.Paint += delegate(object s, PaintEventArgs e)
            {
                // While the button is disabled, a cream overlay with alpha 150 is painted over it,
                // so it looks faded until the text has been read.
                if (!btnAccept.Enabled)
                    using (SolidBrush veil = new SolidBrush(Color.FromArgb(150, 247, 245, 240)))
                        e.Graphics.FillRectangle(veil, btnAccept.ClientRectangle);
            };

            // Only this handler sets accepted. Closing through the close button or the window
            // frame leaves it false.
            btnAccept.Click += delegate { accepted = true; dlg.Close(); };
            btnClose.Click += delegate { dlg.Close(); };
            footer.Controls.Add(btnAccept);
            footer.Controls.Add(btnClose);
            if (!requireRead) btnAccept.Visible = false;

            // Kaydırmada okuma yüzdesi
            SysTimer check = new SysTimer();
            check.Interval = 150;
            check.Tick += delegate
            {
                // Skips the tick if the text box is gone or has no window handle yet, because the
                // line and position queries below need a live control.
                if (txt.IsDisposed || !txt.IsHandleCreated) return;
                // Total line count is the line of the last character plus one, with a minimum of
                // 1. For empty text, TextLength − 1 is −1 and is clamped to 0, so the division
                // below never divides by zero.
                int lines = Math.Max(1, txt.GetLineFromCharIndex(Math.Max(0, txt.TextLength - 1)) + 1);
                int first = txt.GetLineFromCharIndex(txt.GetCharIndexFromPosition(new Point(2, 2)));
                // Finds the line at the bottom of the visible area by sampling a point 2 px above
                // the box's lower edge.
                int last = txt.GetLineFromCharIndex(txt.GetCharIndexFromPosition(new Point(2, txt.ClientSize.Height - 2)));
                // Mono's position calls ignore the scroll offset (index from a point) or add it
                // (point of the first character), so the point is also shifted by that offset; on
                // Windows the shifted point lies higher and never gives a later line.
                last = Math.Max(last, txt.GetLineFromCharIndex(txt.GetCharIndexFromPosition(new Point(2, txt.ClientSize.Height - 3 + txt.GetPositionFromCharIndex(0).Y))));
                // Example: with 200 lines and line index 49 at the bottom, the fraction is 50/200
                // = 0.25. When the last line, 199, is visible, it is 200/200 = 1.
                float fraction = Math.Min(1f, (last + 1f) / lines);
                // The stored fraction only ever rises, so scrolling back up does not shrink the
                // bar. The footer is repainted only when the value changes.
                if (fraction > readFraction[0]) { readFraction[0] = fraction; footer.Invalidate(); }
                if (readFraction[0] >= 0.999f && !btnAccept.Enabled) { btnAccept.Enabled = true; btnAccept.Invalidate(); }
            };
            // Starting the timer on Shown means its first tick runs once the dialog and its text
            // box are on screen.
            dlg.Shown += delegate { check.Start(); txt.Focus(); };
            dlg.FormClosed += delegate { check.Stop(); check.Dispose(); };

            // The Fill panel is added first, so it comes first in the control order and is docked
            // last. It takes only the space left after the footer and the header.
            dlg.Controls.Add(body);
            dlg.Controls.Add(footer);
            dlg.Controls.Add(head);
            dlg.ShowDialog(this);
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // after returning. The accepted flag survives because it is a local.
            dlg.Dispose();
            return accepted;
        }

        static string KvkkText()
        {
            return "6698 SAYILI KİŞİSEL VERİLERİN KORUNMASI KANUNU (KVKK) AYDINLATMA METNİ\r\n\r\n" +
                   "Veri Sorumlusu: WELRETOR Security / Cynotix Bilgisayar Yazılım.\r\n\r\n" +
                   "1. İşlenen Kişisel Veriler\r\nYetkili Giriş ve kullanıcı oluşturma işlemleri kapsamında ad, soyad, cep telefonu (GSM), e-posta adresi ve (isteğe bağlı olarak verdiğiniz) cinsiyet bilginiz işlenir. Hesap güvenliği için şifreniz geri döndürülemez biçimde (özet/hash) saklanır; açık hâli tutulmaz.\r\n\r\n" +
                   "2. İşleme Amaçları\r\nKişisel verileriniz; kullanıcı hesabının oluşturulması ve doğrulanması, yetkilendirme ve onay süreçlerinin yürütülmesi, iki adımlı (Google Authenticator) kimlik doğrulaması, güvenliğin sağlanması ve sizinle iletişim kurulması amaçlarıyla işlenir.\r\n\r\n" +
                   "3. Hukuki Sebep\r\nVeriler, KVKK md. 5 uyarınca bir sözleşmenin kurulması/ifası, veri sorumlusunun meşru menfaati ve açık rızanız (cinsiyet gibi isteğe bağlı veriler için) hukuki sebeplerine dayanılarak işlenir.\r\n\r\n" +
                   "4. Saklama ve Aktarım\r\nVeriler, hesabınız aktif olduğu sürece ve ilgili mevzuatın öngördüğü süreler boyunca saklanır. Verileriniz, yalnızca onay/bildirim e-postalarının iletilmesi amacıyla e-posta altyapısı sağlayıcısı üzerinden iletilir; bunun dışında üçüncü kişilerle paylaşılmaz, yurt dışına aktarılmaz.\r\n\r\n" +
                   "5. Haklarınız (KVKK md. 11)\r\nKişisel verilerinizin işlenip işlenmediğini öğrenme, bilgi talep etme, düzeltilmesini veya silinmesini isteme ve diğer haklarınızı kullanmak için yetkili ile iletişime geçebilirsiniz.\r\n\r\n" +
                   "Bu formu doldurup onaylayarak, yukarıdaki aydınlatma metnini okuduğunuzu ve kişisel verilerinizin belirtilen amaçlarla işlenmesini kabul ettiğinizi beyan etmiş olursunuz.";
        }

        /// <summary>
        /// Accepts a string only if it has exactly one '@', at least one character before it and at
        /// least three after it. The part after the '@' must contain a dot but must not start or
        /// end with one, and the whole string must have no space.
        /// </summary>
        static bool LooksLikeEmail(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            int at = s.IndexOf('@');
            if (at < 1 || at != s.LastIndexOf('@') || at >= s.Length - 3) return false;
            string domain = s.Substring(at + 1);
            // The dot rules apply only to the domain part. The space rule applies to the whole
            // string.
            return domain.Contains(".") && !domain.StartsWith(".") && !domain.EndsWith(".") && !s.Contains(" ");
        }

        /// <summary>
        /// Returns true when the user enters the mailed code. It also returns true when mail is not
        /// set up or sending fails and the user then chooses to continue without verification. The
        /// code is generated before the configuration check, so it exists on every path, but it is
        /// used only when mail is sent.
        /// </summary>
        bool VerifyEmailOwnership(IWin32Window owner, string email)
        {
            string code = Mailer.NewCode();
            if (!Mailer.Configured)
            {
                DialogResult r = MessageBox.Show(owner,
                    "E-posta gönderimi (SMTP) bu bilgisayarda henüz yapılandırılmadı; adres doğrulanamıyor.\r\n\r\n" +
                    "Gönderim için Gmail uygulama şifresini şu dosyadaki smtppass= satırına yazın:\r\n" + Settings.UserIniPath +
                    "\r\n\r\nDoğrulamasız devam edilsin mi?",
                    "E-posta Doğrulama", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Yes means continue without verification, so the caller receives true even though
                // ownership was not proven.
                return r == DialogResult.Yes;
            }
            string mailErr;
            // Send reports failure through its return value and puts the failure text in mailErr,
            // which is shown to the user below.
            bool sent = Mailer.Send(email, "Doğrulama Kodu — WELRETOR Security",
                "E-posta doğrulama kodunuz: " + code + "\r\n\r\nBu kodu kullanıcı oluşturma ekranına girin.", out mailErr);
            if (!sent)
            {
                DialogResult r = MessageBox.Show(owner,
                    "Doğrulama e-postası gönderilemedi:\r\n" + mailErr + "\r\n\r\nSMTP ayarlarını (uygulama şifresi) kontrol edin.\r\nDoğrulamasız devam edilsin mi?",
                    "E-posta Doğrulama", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                return r == DialogResult.Yes;
            }
            // The expected code is passed in directly. PromptForCode compares entries against this
            // value and does not send anything again.
            return PromptForCode(owner, email, code);
        }

        /// <summary>
        /// Shows the code-entry dialog and returns true only when the success callback given to
        /// RunCodeCheck has run. Cancel, Escape, closing the window and the fifth wrong code all
        /// return false.
        /// </summary>
        bool PromptForCode(IWin32Window owner, string email, string expected)
        {
            Color navy = Color.FromArgb(21, 58, 102);
            Color blue = Color.FromArgb(21, 101, 192);
            Color gold = Color.FromArgb(182, 136, 48);
            Color errRed = Color.FromArgb(205, 50, 50);
            Color muted = Color.FromArgb(96, 104, 118);
            bool ok = false;
            // Counts wrong codes for this dialog only. Reaching 5 closes the dialog.
            int fails = 0;

            using (Form d = new Form())
            {
                d.Text = "E-posta Doğrulama";
                d.FormBorderStyle = FormBorderStyle.FixedDialog;
                d.StartPosition = FormStartPosition.CenterParent;
                d.MaximizeBox = false;
                d.MinimizeBox = false;
                d.ShowInTaskbar = false;
                d.ClientSize = new Size(470, 392);
                d.BackColor = Color.White;
                d.Font = new Font("Segoe UI", 9.5f);
                // KeyPreview lets the form's KeyDown handler see Enter before the focused child
                // control does, so Enter verifies from any field.
                d.KeyPreview = true;
                try { d.Icon = this.Icon; } catch { }

                // W is the client width, 470, and it is used to center the controls below. For
                // example, the seal sits at x = (470 − 96) / 2 = 187.
                int W = d.ClientSize.Width;

                // koyu başlık bandı + yaldız şerit
                Panel header = new Panel();
                header.Dock = DockStyle.Top;
                header.Height = 64;
                header.BackColor = Color.Transparent;
                header.Paint += delegate(object sender, PaintEventArgs ev)
                {
                    Graphics g = ev.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (LinearGradientBrush hb = new LinearGradientBrush(
                        new Rectangle(0, 0, header.Width, header.Height), navy, blue, 0f))
                        g.FillRectangle(hb, 0, 0, header.Width, header.Height);
                    using (SolidBrush acc = new SolidBrush(gold))
                        g.FillRectangle(acc, 0, header.Height - 3, header.Width, 3);
                    // marka (sol) + ayraç + başlık
                    DrawBrandLockup(g, 20, header.Height / 2 - 1);
                    using (Pen sep = new Pen(Color.FromArgb(90, 255, 255, 255)))
                        g.DrawLine(sep, 230, 16, 230, header.Height - 16);
                    using (Font f = new Font("Segoe UI Semibold", 14f))
                        TextRenderer.DrawText(g, "E-posta Doğrulama", f,
                            new Rectangle(246, 0, header.Width - 256, header.Height - 2),
                            Color.White, TextFormatFlags.VerticalCenter);
                };

                // üst daire rozet: daire + zarf
                Panel seal = new Panel();
                seal.Size = new Size(96, 96);
                // The seal is placed absolutely beneath the 64 px header strip. No layout engine
                // moves it.
                seal.Location = new Point((W - 96) / 2, 76);
                seal.BackColor = Color.Transparent;
                seal.Paint += delegate(object sender, PaintEventArgs ev)
                {
                    Graphics g = ev.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush halo = new SolidBrush(Color.FromArgb(242, 247, 253))) g.FillEllipse(halo, 0, 0, 95, 95);
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(226, 237, 251))) g.FillEllipse(fill, 10, 10, 75, 75);
                    // zarf (rounded rect + V kapak)
                    Rectangle env = new Rectangle(25, 32, 46, 33);
                    using (GraphicsPath gp = RR(env, 6))
                    using (LinearGradientBrush eb = new LinearGradientBrush(env, Color.FromArgb(70, 140, 230), Color.FromArgb(24, 90, 200), 90f))
                        g.FillPath(eb, gp);
                    using (Pen flap = new Pen(Color.FromArgb(235, 244, 255), 2.4f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(flap, new Point[] { new Point(env.X + 6, env.Y + 7), new Point(env.X + env.Width / 2, env.Y + 20), new Point(env.Right - 6, env.Y + 7) });
                    // 6 haneli kod rozeti (küçük, yaldız)
                    Rectangle bdg = new Rectangle(60, 22, 20, 20);
                    using (SolidBrush ring = new SolidBrush(Color.White)) g.FillEllipse(ring, bdg.X - 2, bdg.Y - 2, bdg.Width + 4, bdg.Height + 4);
                    using (SolidBrush dot = new SolidBrush(gold)) g.FillEllipse(dot, bdg);
                    using (Font f = new Font("Segoe UI Semibold", 8.5f))
                        TextRenderer.DrawText(g, "6", f, bdg, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };

                Label lblTitle = new Label();
                lblTitle.Text = "Doğrulama kodunu girin";
                lblTitle.Location = new Point(0, 180);
                lblTitle.Size = new Size(W, 28);
                lblTitle.Font = new Font("Segoe UI Semibold", 14f);
                lblTitle.ForeColor = navy;
                lblTitle.TextAlign = ContentAlignment.MiddleCenter;
                lblTitle.BackColor = Color.Transparent;

                Label lblSub = new Label();
                lblSub.Text = email + " adresine gönderilen 6 haneli kodu girin.";
                lblSub.Location = new Point(24, 208);
                lblSub.Size = new Size(W - 48, 36);
                lblSub.Font = new Font("Segoe UI", 9.5f);
                lblSub.ForeColor = muted;
                lblSub.TextAlign = ContentAlignment.MiddleCenter;
                lblSub.BackColor = Color.Transparent;
                lblSub.AutoEllipsis = true;

                CodeBoxes otp = new CodeBoxes();
                otp.Location = new Point(40, 246);
                otp.Size = new Size(W - 80, 58);
                otp.Accent = gold;

                Label lblMsg = new Label();
                lblMsg.Text = "";
                lblMsg.Location = new Point(20, 306);
                lblMsg.Size = new Size(W - 40, 20);
                lblMsg.Font = new Font("Segoe UI", 9f);
                lblMsg.ForeColor = errRed;
                lblMsg.TextAlign = ContentAlignment.MiddleCenter;
                lblMsg.BackColor = Color.Transparent;

                Button btnVerify = new Button();
                btnVerify.Size = new Size(170, 44);
                btnVerify.Cursor = Cursors.Hand;
                btnVerify.Font = new Font("Segoe UI Semibold", 10.5f);
                MakeFlatRoundButton(btnVerify, 11,
                    Color.White, gold,                                   // düz: beyaz zemin + yaldız metin
                    Color.FromArgb(196, 150, 60), Color.FromArgb(160, 118, 38), gold, 0f, Color.White,
                    "Doğrula", '\uE73E', 14);

                Button btnCancel = new Button();
                btnCancel.Size = new Size(120, 44);
                btnCancel.Cursor = Cursors.Hand;
                btnCancel.Font = new Font("Segoe UI", 10f);
                btnCancel.DialogResult = DialogResult.Cancel;
                MakeFlatRoundButton(btnCancel, 11,
                    Color.White, Color.White,                            // düz: iç dolgu beyaz
                    Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f,
                    Color.FromArgb(78, 88, 103), "İptal", '\uE711', 12);

                int gap = 12;
                int totalW = btnVerify.Width + gap + btnCancel.Width;
                // The two buttons are centered as a group: the total width is 170 + 12 + 120 =
                // 302, so verify sits at x = (470 − 302) / 2 = 84 and cancel at 84 + 170 + 12 =
                // 266.
                btnVerify.Location = new Point((W - totalW) / 2, 334);
                btnCancel.Location = new Point(btnVerify.Right + gap, 334);

                // The single verify routine behind the button, the boxes' Completed event and the
                // Enter key. It runs only while otp reports S.Idle, so repeated triggers do not
                // start a second check while one is in progress.
                Action tryVerify = delegate
                {
                    if (otp.State != CodeBoxes.CodeState.Idle) return;
                    // Fewer than six characters gives an error message without a check and does
                    // not count as a failed attempt.
                    if (otp.Code.Length != 6) { lblMsg.ForeColor = errRed; lblMsg.Text = "Lütfen 6 haneli kodu girin."; otp.Focus(); return; }
                    lblMsg.ForeColor = muted;
                    lblMsg.Text = "Kod doğrulanıyor…";
                    // The predicate compares the entry with the mailed code exactly. The next
                    // delegate sets ok and closes the dialog, and the one after it handles a wrong
                    // code.
                    RunCodeCheck(otp, delegate(string c) { return c == expected; },
                        delegate { ok = true; d.Close(); },
                        delegate
                        {
                            fails++;
                            // Example: after the first wrong code the message shows 4 remaining
                            // tries. After the fourth it shows 1. The fifth shows a warning box
                            // and closes the dialog with ok false.
                            if (fails >= 5)
                            {
                                MessageBox.Show(d, "Çok sayıda hatalı kod girildi. Güvenliğiniz için doğrulama iptal edildi.", "E-posta Doğrulama", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                ok = false; d.Close(); return;
                            }
                            lblMsg.ForeColor = errRed;
                            lblMsg.Text = "Kod hatalı. Kalan deneme: " + (5 - fails);
                            otp.Focus();
                        },
                        delegate
                        {
                            // The fourth callback only shows a green confirmation text and does
                            // not change ok.
                            lblMsg.ForeColor = Color.FromArgb(22, 150, 80);
                            lblMsg.Text = "✓ E-posta adresi doğrulandı.";
                        });
                };
                btnVerify.Click += delegate { tryVerify(); };
                otp.Completed += delegate { tryVerify(); };
                d.KeyDown += delegate(object sender, KeyEventArgs ev)
                {
                    if (ev.KeyCode == Keys.Return) { ev.Handled = true; ev.SuppressKeyPress = true; tryVerify(); }
                };

                d.Controls.AddRange(new Control[] { seal, lblTitle, lblSub, otp, lblMsg, btnVerify, btnCancel, header });
                // With CancelButton set, Escape clicks cancel, which closes the dialog because
                // that button's DialogResult is Cancel. ok stays false.
                d.CancelButton = btnCancel;
                d.Shown += delegate { otp.Focus(); };
                d.ShowDialog(owner);
            }
            // The form and its controls were disposed when the using block ended, but ok is a
            // local and still holds the outcome set by the handlers.
            return ok;
        }
    }
}
