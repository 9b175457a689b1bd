/*
 * Builds three modal Windows Forms dialogs in code, all around the signed-in user's authenticator
 * secret. The account dialog shows the formatted secret, copies the raw secret and can open the
 * setup dialog. Its reset button runs a confirm, password prompt and Accounts.ResetSecret
 * sequence, and on success stores the returned user in authedUser and reopens the setup dialog
 * with the new key. The setup dialog shows a QR image when one can be rendered, plus steps, the
 * key and an optional pending banner, and a separate borderless pop-up reports activation. Every
 * layout relies on WinForms dock order: Top-docked controls stack in reverse of their Add calls,
 * and each Fill panel is added before its header and footer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm
    {
        // ---------- Hesap ve Güvenlik (Google Authenticator) ----------

        private void ShowAccountSettings(AuthUser u)
        {
            Color brand = Color.FromArgb(28, 48, 74), accent = Color.FromArgb(182, 136, 48),
                  muted = Color.FromArgb(124, 126, 132), border = Color.FromArgb(221, 215, 204),
                  danger = Color.FromArgb(200, 60, 60);

            // dlg is captured by the reset and close handlers below, which call Close on it while
            // it is shown modally.
            Form dlg = new Form();
            dlg.Text = "Hesap ve Güvenlik";
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.ShowInTaskbar = false;
            dlg.ClientSize = new Size(470, 400);
            dlg.BackColor = Color.White; dlg.Font = new Font("Segoe UI", 9.5f);
            // Copying the owner's icon is wrapped, so any exception leaves the default icon
            // instead of aborting the dialog.
            try { dlg.Icon = this.Icon; } catch { }

            // ÜST ŞERİT
            Panel head = new Panel(); head.Dock = DockStyle.Top; head.Height = 62; head.BackColor = brand;
            // Runs on every repaint and draws three things: a 3-pixel accent strip on the bottom
            // rows (59 to 61 for the 62-pixel height), the title at (20,10), and the role and
            // email of u at (20,36).
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush ab = new SolidBrush(accent)) g.FillRectangle(ab, 0, head.Height - 3, head.Width, 3);
                using (Font fB = new Font("Segoe UI Semibold", 13.5f))
                    TextRenderer.DrawText(g, "Hesap ve Güvenlik", fB, new Point(20, 10), Color.White, TextFormatFlags.NoPadding);
                using (Font fS = new Font("Segoe UI", 8.5f))
                    TextRenderer.DrawText(g, AuthRoles.Display(u.Role) + "  •  " + u.Email, fS, new Point(20, 36), Color.FromArgb(200, 214, 236), TextFormatFlags.NoPadding);
            };

            // The padding insets every Top-docked child by 22 pixels on each side, so in the
            // 470-pixel client those children are 426 wide.
            Panel d = new Panel(); d.Dock = DockStyle.Fill; d.BackColor = Color.White; d.Padding = new Padding(22, 16, 22, 10);

            Label lblK = new Label(); lblK.Dock = DockStyle.Top; lblK.Height = 20; lblK.Text = "GOOGLE AUTHENTICATOR GİZLİ ANAHTARI";
            lblK.ForeColor = accent; lblK.Font = new Font("Segoe UI Semibold", 8.5f); lblK.BackColor = Color.White;

            TextBox keyBox = new TextBox(); keyBox.Dock = DockStyle.Top; keyBox.ReadOnly = true;
            // Shows the Totp.Pretty form of the secret, while the copy button below puts the
            // unformatted u.Secret on the clipboard.
            keyBox.Text = Totp.Pretty(u.Secret); keyBox.Font = new Font("Consolas", 12f);
            keyBox.TextAlign = HorizontalAlignment.Center; keyBox.BorderStyle = BorderStyle.FixedSingle;
            keyBox.BackColor = Color.FromArgb(248, 246, 241); keyBox.ForeColor = brand;
            // Selecting everything on focus lets the user copy the whole key from the read-only
            // box with one Ctrl+C.
            keyBox.GotFocus += delegate { keyBox.SelectAll(); };

            Panel row = new Panel(); row.Dock = DockStyle.Top; row.Height = 40; row.BackColor = Color.White; row.Padding = new Padding(0, 6, 0, 0);
            // The two buttons are placed absolutely inside row, each 150 wide, at x 0 and x 160,
            // which leaves a 10-pixel gap between them.
            Button btnCopy = new Button(); btnCopy.Text = "Anahtarı Kopyala"; btnCopy.Size = new Size(150, 30); btnCopy.Location = new Point(0, 6);
            btnCopy.FlatStyle = FlatStyle.Flat; btnCopy.BackColor = Color.White; btnCopy.ForeColor = brand;
            btnCopy.Font = new Font("Segoe UI", 9.5f); btnCopy.Cursor = Cursors.Hand;
            btnCopy.FlatAppearance.BorderColor = border;
            // Any clipboard exception is swallowed and the caption stays unchanged; after a
            // success the caption is never reset.
            btnCopy.Click += delegate { try { Clipboard.SetText(u.Secret); btnCopy.Text = "Kopyalandı ✓"; } catch { } };
            Button btnQr = new Button(); btnQr.Text = "QR Kodu Göster"; btnQr.Size = new Size(150, 30); btnQr.Location = new Point(160, 6);
            btnQr.FlatStyle = FlatStyle.Flat; btnQr.BackColor = Color.White; btnQr.ForeColor = brand;
            btnQr.Font = new Font("Segoe UI", 9.5f); btnQr.Cursor = Cursors.Hand;
            btnQr.FlatAppearance.BorderColor = border;
            // Opens the setup dialog for the same user with pending false, as a second modal
            // window over this one, to show the QR for the existing key.
            btnQr.Click += delegate { ShowTotpSetup(u, false); };
            row.Controls.Add(btnCopy); row.Controls.Add(btnQr);

            Label sep = new Label(); sep.Dock = DockStyle.Top; sep.Height = 1; sep.BackColor = border;
            Panel spacer = new Panel(); spacer.Dock = DockStyle.Top; spacer.Height = 14; spacer.BackColor = Color.White;
            Label lblR = new Label(); lblR.Dock = DockStyle.Top; lblR.Height = 20; lblR.Text = "AUTHENTICATOR SIFIRLAMA";
            lblR.ForeColor = accent; lblR.Font = new Font("Segoe UI Semibold", 8.5f); lblR.BackColor = Color.White;
            Label lblRi = new Label(); lblRi.Dock = DockStyle.Top; lblRi.Height = 56;
            lblRi.Text = "Telefonunuzu değiştirdiyseniz veya Authenticator erişiminizi kaybettiyseniz sıfırlayabilirsiniz. Güvenlik için hesap şifreniz istenir; onaylanınca yeni bir anahtar oluşturulur.";
            lblRi.ForeColor = muted; lblRi.Font = new Font("Segoe UI", 8.75f); lblRi.BackColor = Color.White;
            Button btnReset = new Button(); btnReset.Dock = DockStyle.Top; btnReset.Height = 38;
            btnReset.Text = "Authenticator'ı Sıfırla (şifre doğrulamalı)"; btnReset.FlatStyle = FlatStyle.Flat;
            btnReset.BackColor = danger; btnReset.ForeColor = Color.White;
            btnReset.Font = new Font("Segoe UI Semibold", 9.5f); btnReset.Cursor = Cursors.Hand;
            btnReset.FlatAppearance.BorderSize = 0;
            // The reset runs in strict order: Yes/No confirmation, then the password prompt, then
            // Accounts.ResetSecret. Declining or cancelling at either of the first two steps
            // returns before any account call.
            btnReset.Click += delegate
            {
                if (MessageBox.Show(dlg, "Authenticator sıfırlanacak ve YENİ bir anahtar oluşturulacak; eski anahtar geçersiz olacaktır.\r\n\r\nDevam edilsin mi?",
                    "Authenticator Sıfırla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                string curPw = PromptAccountPassword("Authenticator Sıfırla", u.Email);
                // A null password is treated as cancel, and the flow ends silently.
                if (curPw == null) return;
                AuthUser fresh = Accounts.ResetSecret(u.Email, curPw);
                // A null result counts as failure: Accounts.LastError is appended to the message,
                // and neither authedUser nor the dialog is touched.
                if (fresh == null)
                {
                    MessageBox.Show(dlg, "Sıfırlama yapılamadı. " + Accounts.LastError, "Authenticator Sıfırla", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // authedUser takes the returned user, while u, still captured by this dialog's
                // handlers, keeps the earlier data; only fresh is passed on to the setup dialog.
                authedUser = fresh;
                Log("Google Authenticator sıfırlandı: " + fresh.Email + ".");
                // Close is requested before the setup dialog opens. Because ShowTotpSetup blocks
                // in ShowDialog, the final information box appears only after the user dismisses
                // the dialog showing the new key.
                dlg.Close();
                ShowTotpSetup(fresh, false);
                MessageBox.Show(this, "Authenticator sıfırlandı. Yeni anahtarı/QR'ı telefonunuza ekleyin; bir sonraki girişte yeni kod istenecektir.",
                    "Authenticator Sıfırlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Top docking is applied from the last added control to the first. This Add order
            // therefore gives, top to bottom: caption, key box, button row, separator, spacer,
            // reset caption, explanation, reset button.
            d.Controls.Add(btnReset); d.Controls.Add(lblRi); d.Controls.Add(lblR); d.Controls.Add(spacer); d.Controls.Add(sep);
            d.Controls.Add(row); d.Controls.Add(keyBox); d.Controls.Add(lblK);

            Panel foot = new Panel(); foot.Dock = DockStyle.Bottom; foot.Height = 52; foot.BackColor = Color.FromArgb(247, 245, 240);
            Button btnOk = new Button(); btnOk.Text = "Kapat"; btnOk.Size = new Size(110, 32); btnOk.Location = new Point(340, 10);
            btnOk.FlatStyle = FlatStyle.Flat; btnOk.BackColor = accent; btnOk.ForeColor = Color.White;
            btnOk.Font = new Font("Segoe UI Semibold", 10f); btnOk.Cursor = Cursors.Hand;
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += delegate { dlg.Close(); };
            foot.Controls.Add(btnOk);

            // d is added before foot and head, so the header and footer dock first and d fills
            // only the space left between them. AcceptButton makes Enter close the dialog.
            dlg.AcceptButton = btnOk; dlg.Controls.Add(d); dlg.Controls.Add(foot); dlg.Controls.Add(head);
            using (dlg) dlg.ShowDialog(this);
        }

        // Aktivasyon başarılı pop-up'ı (yeşil onay ikonu, ortalı, Tamam butonu)
        private void ShowActivationSuccess()
        {
            Color brand = Color.FromArgb(28, 48, 74), ok = Color.FromArgb(22, 160, 100), muted = Color.FromArgb(124, 126, 132);
            // The using block disposes the form after ShowDialog returns, because a modally shown
            // form is not disposed when it closes.
            using (Form dlg = new Form())
            {
                // With no border, ClientSize equals Width and Height, so the Paint handler can
                // frame the form using dlg.Width and dlg.Height.
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(380, 300);
                dlg.BackColor = Color.White;
                dlg.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                    // DrawRectangle covers width plus one pixel, so Width - 1 and Height - 1 keep
                    // the 1-pixel frame inside the 380 by 300 surface. The 5-pixel strip is then
                    // painted over the frame's top edge.
                    using (Pen p = new Pen(Color.FromArgb(225, 230, 236))) g.DrawRectangle(p, 0, 0, dlg.Width - 1, dlg.Height - 1);
                    using (SolidBrush sb = new SolidBrush(ok)) g.FillRectangle(sb, 0, 0, dlg.Width, 5);
                };
                // x 142 centres the 96-pixel panel in the 380-pixel form: (380 - 96) / 2 = 142.
                Panel icon = new Panel(); icon.Size = new Size(96, 96); icon.Location = new Point(142, 40); icon.BackColor = Color.White;
                icon.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                    // Draws two concentric discs: the pale one fills the panel, and the inner one
                    // is inset 14 pixels, giving 96 - 2 × 14 = 68 pixels across. The glyph is
                    // centred in the same 14,14,68,68 rectangle.
                    using (SolidBrush lb = new SolidBrush(Color.FromArgb(230, 247, 238))) g.FillEllipse(lb, 0, 0, 96, 96);
                    using (SolidBrush okBrush = new SolidBrush(ok)) g.FillEllipse(okBrush, 14, 14, 68, 68);
                    using (Font fm = new Font("Segoe MDL2 Assets", 34f, GraphicsUnit.Pixel))
                    using (SolidBrush wb = new SolidBrush(Color.White))
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("\uE73E", fm, wb, new RectangleF(14, 14, 68, 68), sf);
                };

                Label title = new Label(); title.Location = new Point(20, 150); title.Size = new Size(340, 28);
                title.Text = "Aktivasyon Başarılı"; title.Font = new Font("Segoe UI Semibold", 14f);
                title.ForeColor = brand; title.TextAlign = ContentAlignment.MiddleCenter; title.BackColor = Color.White;

                Label msg = new Label(); msg.Location = new Point(28, 182); msg.Size = new Size(324, 44);
                msg.Text = "Google Authenticator aktivasyonunuz başarıyla sağlanmıştır. Bundan sonra girişte uygulamadaki 6 haneli kodu kullanabilirsiniz.";
                msg.Font = new Font("Segoe UI", 9.5f); msg.ForeColor = muted; msg.TextAlign = ContentAlignment.TopCenter; msg.BackColor = Color.White;

                // x 120 centres the 140-pixel button: (380 - 140) / 2 = 120. The title (20 to 360)
                // and the message (28 to 352) are centred the same way.
                Button btnOk = new Button(); btnOk.Text = "Tamam"; btnOk.Size = new Size(140, 38); btnOk.Location = new Point(120, 242);
                btnOk.FlatStyle = FlatStyle.Flat; btnOk.BackColor = ok; btnOk.ForeColor = Color.White;
                btnOk.Font = new Font("Segoe UI Semibold", 10.5f); btnOk.Cursor = Cursors.Hand;
                btnOk.FlatAppearance.BorderSize = 0;
                btnOk.Click += delegate { dlg.Close(); };

                // With no title bar, the button, or Enter through AcceptButton, closes the pop-up.
                dlg.AcceptButton = btnOk;
                dlg.Controls.Add(icon); dlg.Controls.Add(title); dlg.Controls.Add(msg); dlg.Controls.Add(btnOk);
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// One builder serves two cases: pending true adds the approval banner, and the account
        /// dialog's calls pass pending false.
        /// </summary>
        private void ShowTotpSetup(AuthUser u, bool pending)
        {
            Color brand = Color.FromArgb(28, 48, 74), accent = Color.FromArgb(182, 136, 48),
                  muted = Color.FromArgb(124, 126, 132), border = Color.FromArgb(221, 215, 204),
                  ok = Color.FromArgb(22, 150, 90);

            Form dlg = new Form();
            dlg.Text = "Google Authenticator Kurulumu"; dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.CenterParent; dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.ShowInTaskbar = false;
            // The pending case is 32 pixels taller to make room for the 34-pixel banner at the
            // top.
            dlg.ClientSize = new Size(480, pending ? 600 : 568);
            dlg.BackColor = Color.White; dlg.Font = new Font("Segoe UI", 9.5f);
            try { dlg.Icon = this.Icon; } catch { }

            // ÜST ŞERİT
            Panel head = new Panel(); head.Dock = DockStyle.Top; head.Height = 62; head.BackColor = brand;
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush ab = new SolidBrush(accent)) g.FillRectangle(ab, 0, head.Height - 3, head.Width, 3);
                using (Font fB = new Font("Segoe UI Semibold", 13.5f))
                    TextRenderer.DrawText(g, "Google Authenticator Kurulumu", fB, new Point(20, 10), Color.White, TextFormatFlags.NoPadding);
                using (Font fS = new Font("Segoe UI", 8.5f))
                    TextRenderer.DrawText(g, AuthRoles.Display(u.Role) + "  •  " + u.Email, fS, new Point(20, 36), Color.FromArgb(200, 214, 236), TextFormatFlags.NoPadding);
            };

            Panel d = new Panel(); d.Dock = DockStyle.Fill; d.BackColor = Color.White; d.Padding = new Padding(22, 14, 22, 10);

            // pend stays null unless pending is true, and it is added to the panel only under that
            // same condition.
            Label pend = null;
            if (pending)
            {
                pend = new Label(); pend.Dock = DockStyle.Top; pend.Height = 34; pend.BackColor = Color.FromArgb(255, 248, 225);
                pend.ForeColor = Color.FromArgb(140, 100, 20); pend.Font = new Font("Segoe UI Semibold", 9f);
                pend.TextAlign = ContentAlignment.MiddleLeft; pend.Padding = new Padding(8, 0, 0, 0);
                pend.Text = "Talebiniz yetkiliye iletildi. Onaydan sonra giriş yapabilirsiniz.";
            }

            Bitmap qr = null;
            // Rendering uses the provisioning URI built from AuthIssuer, the email and the secret.
            // Any exception leaves qr null and the whole QR section is omitted, so the user can
            // only type the key in by hand.
            try { qr = Qr.Render(Totp.ProvisionUri(AuthIssuer, u.Email, u.Secret), 5, 2, brand, Color.White); } catch { qr = null; }
            Panel qrHost = null; Label lblQr = null;
            if (qr != null)
            {
                qrHost = new Panel(); qrHost.Dock = DockStyle.Top; qrHost.Height = 206; qrHost.BackColor = Color.White;
                PictureBox pic = new PictureBox(); pic.Size = new Size(196, 196); pic.SizeMode = PictureBoxSizeMode.Zoom;
                pic.BackColor = Color.White; pic.BorderStyle = BorderStyle.FixedSingle; pic.Image = qr;
                // The initial x of 120 equals the centred value for the 436-pixel inner width (480
                // minus 2 × 22 padding): (436 - 196) / 2 = 120.
                pic.Location = new Point(120, 6);
                qrHost.Controls.Add(pic);
                // Re-centres the picture on every resize. Math.Max keeps it at x 0 rather than a
                // negative x when the host is narrower than 196 pixels.
                qrHost.Resize += delegate { pic.Location = new Point(Math.Max(0, (qrHost.Width - 196) / 2), 6); };
                lblQr = new Label(); lblQr.Dock = DockStyle.Top; lblQr.Height = 22; lblQr.Text = "Google Authenticator ile bu QR kodu okutun";
                lblQr.ForeColor = brand; lblQr.Font = new Font("Segoe UI Semibold", 9f); lblQr.TextAlign = ContentAlignment.MiddleCenter; lblQr.BackColor = Color.White;
            }

            Label lblSteps = new Label(); lblSteps.Dock = DockStyle.Top; lblSteps.Height = 96; lblSteps.BackColor = Color.White;
            lblSteps.ForeColor = brand; lblSteps.Font = new Font("Segoe UI", 9.25f);
            // The email is embedded so the user knows which account entry to create when typing
            // the key by hand.
            lblSteps.Text = "1. Telefonunuzda Google Authenticator'ı açın.\r\n2. QR'ı okutun — veya (+) → \"Kurulum anahtarı girin\" ile\r\n    aşağıdaki anahtarı elle ekleyin (Hesap: " + u.Email + ").\r\n3. Oluşan 6 haneli kodu giriş ekranında girin.";

            Label lblKey = new Label(); lblKey.Dock = DockStyle.Top; lblKey.Height = 20; lblKey.Text = "KURULUM ANAHTARI (elle giriş için)";
            lblKey.ForeColor = accent; lblKey.Font = new Font("Segoe UI Semibold", 8.5f); lblKey.BackColor = Color.White;

            TextBox keyBox = new TextBox(); keyBox.Dock = DockStyle.Top; keyBox.ReadOnly = true;
            keyBox.Text = Totp.Pretty(u.Secret); keyBox.Font = new Font("Consolas", 12f);
            keyBox.TextAlign = HorizontalAlignment.Center; keyBox.BorderStyle = BorderStyle.FixedSingle;
            keyBox.BackColor = Color.FromArgb(248, 246, 241); keyBox.ForeColor = brand;
            keyBox.GotFocus += delegate { keyBox.SelectAll(); };

            Panel spacer = new Panel(); spacer.Dock = DockStyle.Top; spacer.Height = 8; spacer.BackColor = Color.White;

            Label lbl2fa = new Label(); lbl2fa.Dock = DockStyle.Top; lbl2fa.Height = 32;
            lbl2fa.Text = "Bu anahtar hesaba özeldir; güvenli saklayın.";
            lbl2fa.ForeColor = muted; lbl2fa.Font = new Font("Segoe UI", 8.5f); lbl2fa.BackColor = Color.White;

            // Controls are added bottom-up for Top docking, so the final order top to bottom is:
            // pending banner, QR image, QR caption, steps, key caption, key box, spacer, note.
            d.Controls.Add(lbl2fa); d.Controls.Add(spacer); d.Controls.Add(keyBox); d.Controls.Add(lblKey); d.Controls.Add(lblSteps);
            if (qrHost != null) { d.Controls.Add(lblQr); d.Controls.Add(qrHost); }
            if (pending) d.Controls.Add(pend);

            Panel foot = new Panel(); foot.Dock = DockStyle.Bottom; foot.Height = 56; foot.BackColor = Color.FromArgb(247, 245, 240);
            Button btnCopy = new Button(); btnCopy.Text = "Anahtarı Kopyala"; btnCopy.Size = new Size(150, 34); btnCopy.Location = new Point(20, 11);
            btnCopy.FlatStyle = FlatStyle.Flat; btnCopy.BackColor = Color.White; btnCopy.ForeColor = brand;
            btnCopy.Font = new Font("Segoe UI", 10f); btnCopy.Cursor = Cursors.Hand;
            btnCopy.FlatAppearance.BorderColor = border;
            // Copies the raw secret rather than the grouped text shown in the box. Exceptions are
            // swallowed and leave the caption unchanged.
            btnCopy.Click += delegate { try { Clipboard.SetText(u.Secret); btnCopy.Text = "Kopyalandı ✓"; } catch { } };
            Button btnOk = new Button(); btnOk.Text = "Tamam"; btnOk.Size = new Size(120, 34); btnOk.Location = new Point(340, 11);
            btnOk.FlatStyle = FlatStyle.Flat; btnOk.BackColor = accent; btnOk.ForeColor = Color.White;
            btnOk.Font = new Font("Segoe UI Semibold", 10f); btnOk.Cursor = Cursors.Hand;
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += delegate { dlg.Close(); };
            foot.Controls.Add(btnCopy); foot.Controls.Add(btnOk);
            dlg.AcceptButton = btnOk;

            // d is added first, so head and foot dock before it fills the remaining space between
            // them.
            dlg.Controls.Add(d); dlg.Controls.Add(foot); dlg.Controls.Add(head);
            // The QR bitmap is not the PictureBox's to dispose, so it goes after the form.
            using (qr) using (dlg) dlg.ShowDialog(this);
        }
    }
}
