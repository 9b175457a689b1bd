/*
 * Drives the two-step sign-in panel: e-mail and password first, then a six-digit code. Handlers
 * and lambdas share state through arrays read and written at index 0 (step, cur, curLogin,
 * firstAct, actText, emailBoxOut, passBoxOut), so a value set in one handler is seen by the
 * others. OnAction is the one action-button handler. In step 1 it calls Accounts.Login and then
 * sends the user to server setup or registration, shows an error, or switches the panels to step
 * 2. In step 2 it passes VerifyCode, CompleteLogin, ShowVerifyError and ShowVerifySuccess as
 * callbacks to mainForm.RunCodeCheck. PaintActionButton redraws the label from actText[0], so every
 * step change also invalidates actBtn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace ElmeZo
{
    partial class MainForm : Form
    {
        // ------------------------------------------------------------------
        //  Giriş ekranı — e-posta/şifre (adım 1) → doğrulama kodu (adım 2)
        // ------------------------------------------------------------------
        private sealed partial class SignInHandlers
        {
            // Simgeli, yuvarlak köşeli giriş kutusu; şifre kutusunda göster/gizle düğmesi bulunur
            public Control BuildInputBox(char glyph, bool pw, string cue, TextBox[] outBox)
            {
                // The text box drawn on this panel has no border of its own; the panel's Paint
                // handler draws the rounded white frame and the icon behind it.
                var boxWrap = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 0) };
                boxWrap.Paint += (s, e) =>
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    // The frame runs from y 2.5 to Height - 2.5 (41.5 for the 44 px panel). Width
                    // - 1 keeps the 1.2 px stroke on the right inside the panel.
                    var r = new RectangleF(0.5f, 2.5f, boxWrap.Width - 1, boxWrap.Height - 5);
                    using (GraphicsPath path = Theme.RoundedRect(r, 8f))
                    {
                        using (var br = new SolidBrush(Color.White)) g.FillPath(br, path);
                        using (var pen = new Pen(fbord, 1.2f)) g.DrawPath(pen, path);
                    }
                    // The icon is centred in a 24 px column from x 10 to 34, which is why the text
                    // box starts at x 40.
                    using (var f = new Font("Segoe MDL2 Assets", 15f, GraphicsUnit.Pixel))
                    using (var br = new SolidBrush(mutedC))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(glyph.ToString(), f, br, new RectangleF(10f, 2f, 24f, boxWrap.Height - 4), sf);
                };

                var tb = new TextBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 11f), BackColor = Color.White, ForeColor = navy, UseSystemPasswordChar = pw };
                MainForm.SetCue(tb, cue);
                // The text box width is set only in the Resize handlers below, so it keeps its
                // default width until the panel is first resized.
                tb.Location = new Point(40, 14);
                boxWrap.Controls.Add(tb);

                if (pw)
                {
                    // TabStop is false, so Tab moves from the password field to the next input and
                    // skips this button.
                    var eye = new Button { Size = new Size(34, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand, TabStop = false, Image = MainForm.GlyphImage('\uE7B3', 16, mutedC) };
                    eye.FlatAppearance.BorderSize = 0;
                    eye.Click += (s, e) =>
                    {
                        tb.UseSystemPasswordChar = !tb.UseSystemPasswordChar;
                        // The icon is picked from the new masking state, so it always matches what
                        // the box is showing.
                        eye.Image = MainForm.GlyphImage(tb.UseSystemPasswordChar ? '\uE7B3' : '\uED1A', 16, mutedC);
                    };
                    boxWrap.Controls.Add(eye);
                    eye.BringToFront();
                    // The button sits 40 px from the right edge, and the text box gets Width - 84
                    // (40 on the left, 44 for the button). Example: a 300 px panel gives a 216 px
                    // box ending at x 256, before the button at x 260.
                    boxWrap.Resize += (s, e) =>
                    {
                        eye.Location = new Point(boxWrap.Width - 40, 7);
                        tb.Width = boxWrap.Width - 40 - 44;
                    };
                }
                else
                {
                    // With no button the box ends 12 px before the right edge. Example: 300 px
                    // gives 248 px.
                    boxWrap.Resize += (s, e) => { tb.Width = boxWrap.Width - 52; };
                }

                // outBox hands the inner TextBox back to the caller. If it is null or empty, the
                // caller only gets the panel and cannot read the text.
                if (outBox != null && outBox.Length > 0) outBox[0] = tb;
                return boxWrap;
            }

            // Altın degrade eylem düğmesi
            public void PaintActionButton(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The button face is inset 4 px at the top and bottom. The gradient brush spans
                // the full button, so the colour ramp does not depend on that inset.
                var r = new RectangleF(0.5f, 4f, actBtn.Width - 1, actBtn.Height - 8);
                using (GraphicsPath path = Theme.RoundedRect(r, 9f))
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, actBtn.Width, actBtn.Height), goldDark, gold, LinearGradientMode.Horizontal))
                    g.FillPath(br, path);
                using (var f = new Font("Segoe UI Semibold", 11.5f))
                using (var br = new SolidBrush(Color.White))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(actText[0], f, br, r, sf);
            }

            /// <summary>
            /// Keeps the link right-aligned in remRow. It must run again whenever remRow or the
            /// link changes size.
            /// </summary>
            public void PlaceCreateUserLink(object s, EventArgs e)
            {
                createUserLink.Location = new Point(remRow.Width - createUserLink.Width, 5);
            }

            // E-posta kutusunda Enter → şifre kutusuna geç
            public void EmailKeyDown(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && passBoxOut[0] != null)
                {
                    // Setting SuppressKeyPress stops the Enter key from reaching the e-mail box,
                    // so it is not handled there as a key press.
                    e.SuppressKeyPress = true;
                    passBoxOut[0].Focus();
                }
            }

            // Hatırlanan bilgileri temizle
            public void ClearRemembered(object s, EventArgs e)
            {
                mainForm.ClearRemember();
                if (emailBoxOut[0] != null) emailBoxOut[0].Clear();
                if (passBoxOut[0] != null) passBoxOut[0].Clear();
                chk.Checked = false;
                clearRow.Visible = false;
                // With the remember row hidden, step 1 goes back to a fixed 168 px height.
                s1.Height = 168;
                if (emailBoxOut[0] != null) emailBoxOut[0].Focus();
            }

            public void OnAction(object s, EventArgs e)
            {
                // step[0] is 1 for credentials; any other value falls through to the code step.
                if (step[0] == 1)
                {
                    // The e-mail is trimmed but the password is not, so spaces around the password
                    // are kept. A missing box gives an empty string, which then fails the e-mail
                    // check.
                    string email = emailBoxOut[0] == null ? "" : emailBoxOut[0].Text.Trim();
                    string pass = passBoxOut[0] == null ? "" : passBoxOut[0].Text;
                    if (!MainForm.LooksLikeEmail(email))
                    {
                        msg.ForeColor = errRed;
                        msg.Text = "Geçerli bir e-posta adresi girin.";
                        if (emailBoxOut[0] != null) emailBoxOut[0].Focus();
                        return;
                    }
                    msg.ForeColor = mutedC;
                    msg.Text = "Sunucuya bağlanılıyor…";
                    // Refresh repaints the message immediately, because Accounts.Login is called
                    // directly in this handler and the form cannot repaint until it returns.
                    msg.Refresh();

                    LoginResult res = Accounts.Login(email, pass);
                    if (res.Code == "notfound")
                    {
                        AuthUser local = AuthStore.Find(email);
                        // The server-setup path needs all four conditions: the server reports it
                        // is empty, a local account exists, that account is SuperAdmin, and the
                        // local password check succeeds. Any other unknown e-mail opens the
                        // registration dialog with what was typed.
                        if (res.ServerEmpty && local != null && local.Role == AuthRole.SuperAdmin && AuthStore.CheckPassword(email, pass) != null)
                        {
                            msg.Text = "";
                            if (mainForm.ShowServerSetupDialog(local, pass))
                            {
                                msg.ForeColor = okGreen;
                                msg.Text = "Hesabınız sunucuya taşındı. Şimdi \"Devam Et\" ile giriş yapın.";
                            }
                            // Both outcomes return while still on step 1, so the user has to press
                            // the button again to log in.
                            return;
                        }
                        msg.ForeColor = mutedC;
                        msg.Text = "Bu e-posta kayıtlı değil, kayıt formu açılıyor…";
                        mainForm.ShowRegisterDialog(AuthStore.NeedsBootstrap(), email, pass);
                        msg.Text = "";
                        return;
                    }
                    if (res.Code != "ok")
                    {
                        msg.ForeColor = errRed;
                        // A non-empty Accounts.LastError takes priority over the generic message
                        // for the result code. On a wrong password the text is selected so typing
                        // replaces it.
                        msg.Text = Accounts.LastError.Length > 0 ? Accounts.LastError : Accounts.Message(res.Code);
                        if (res.Code == "badpw" && passBoxOut[0] != null)
                        {
                            passBoxOut[0].SelectAll();
                            passBoxOut[0].Focus();
                        }
                        return;
                    }

                    AuthUser user = res.User;
                    // curLogin[0] must be set here, because VerifyCode refuses to verify without
                    // it.
                    cur[0] = user;
                    curLogin[0] = res;
                    if (res.Offline)
                        mainForm.Log("Sunucuya ulaşılamadı; bu bilgisayardaki önbellekle çevrimdışı giriş: " + user.Email + ".");
                    if (res.ApprovedAt != null)
                        mainForm.ShowApprovedNotice(user, res.ApprovedAt);
                    if (!user.Activated && !string.IsNullOrEmpty(user.Secret))
                        mainForm.ShowTotpSetup(user, false);

                    // Moving to step 2 swaps the panels, changes the button label and invalidates
                    // both the step indicator and the button so they repaint with the new state.
                    // otp is reset before it takes focus.
                    step[0] = 2;
                    s1.Visible = false;
                    s2.Visible = true;
                    actText[0] = "Giriş Yap   →";
                    msg.Text = "";
                    steps.Invalidate();
                    actBtn.Invalidate();
                    otp.Reset();
                    otp.Focus();
                    return;
                }

                // Any otp.State other than Idle ends the click silently, with no message.
                if (otp.State != CodeBoxes.CodeState.Idle) return;
                if (otp.Code.Length < 6)
                {
                    msg.ForeColor = errRed;
                    msg.Text = "Lütfen 6 haneli kodu girin.";
                    otp.Focus();
                    return;
                }
                msg.ForeColor = mutedC;
                msg.Text = "Kod doğrulanıyor…";
                // mainForm.RunCodeCheck decides which of the three callbacks runs after VerifyCode.
                mainForm.RunCodeCheck(otp, VerifyCode, CompleteLogin, ShowVerifyError, ShowVerifySuccess);
            }

            // Kod kutuları dolunca adım 2'de eylemi tetikler
            public void OnCodeComplete(string c)
            {
                // Filling the code boxes triggers the same path as clicking the button, but only
                // while on step 2.
                if (step[0] == 2) act.Invoke(otp, EventArgs.Empty);
            }

            public bool VerifyCode(string c)
            {
                // Verification returns false when step 1 has not produced a login result or when
                // Accounts.Verify returns null. On success, cur[0] is replaced with the returned
                // user and the first-activation flag is stored for CompleteLogin.
                if (curLogin[0] == null) return false;
                bool first;
                AuthUser u = Accounts.Verify(curLogin[0], c, out first);
                if (u == null) return false;
                cur[0] = u;
                firstAct[0] = first;
                return true;
            }

            public void CompleteLogin()
            {
                // firstAct[0] is the value recorded by the last successful VerifyCode.
                bool first = firstAct[0];
                if (first)
                    mainForm.Log("Google Authenticator aktivasyonu tamamlandı: " + cur[0].Email + ".");
                mainForm.authedUser = cur[0];
                // The login time comes from the local clock, and the public IP is reset so it is
                // not carried over from an earlier login.
                mainForm.authedAt = DateTime.Now;
                mainForm.loginPublicIp = null;
                // Leaving the box unchecked also wipes any credentials saved earlier. When it is
                // checked, the password is saved exactly as typed.
                if (chk.Checked)
                    mainForm.SaveRemember(cur[0].Email, passBoxOut[0] == null ? "" : passBoxOut[0].Text);
                else
                    mainForm.ClearRemember();

                msg.ForeColor = okGreen;
                msg.Text = "Giriş başarılı — " + AuthRoles.Display(cur[0].Role) + ".";
                actText[0] = "Giriş Yapıldı";
                // Disabling the button stops a second submit after a successful login.
                actBtn.Enabled = false;
                actBtn.Cursor = Cursors.Default;
                actBtn.Invalidate();
                mainForm.Log("Yetkili giriş: " + cur[0].Email + " (" + AuthRoles.Display(cur[0].Role) + ").");

                // The pending button and the users entry are shown only to SuperAdmin, while chat
                // is shown for every role. The null checks skip controls that were never created.
                if (cur[0].Role == AuthRole.SuperAdmin && mainForm.pendingBtn != null)
                {
                    mainForm.UpdatePendingButton();
                    mainForm.pendingBtn.Visible = true;
                }
                if (cur[0].Role == AuthRole.SuperAdmin && mainForm.navUsers != null)
                    mainForm.navUsers.Visible = true;
                if (mainForm.navChat != null)
                    mainForm.navChat.Visible = true;
                // Chat starts before the activation notice, and EnterAfterLogin always runs last.
                mainForm.StartChat();
                if (first) mainForm.ShowActivationSuccess();
                mainForm.EnterAfterLogin();
            }

            public void ShowVerifyError()
            {
                msg.ForeColor = errRed;
                msg.Text = Accounts.LastError.Length > 0 ? Accounts.LastError : "Doğrulama kodu hatalı veya süresi geçti.";
                // An expired code sends the user back to step 1 to enter credentials again; the
                // error message stays visible. For any other failure, focus returns to the code
                // boxes.
                if (Accounts.LastError == Accounts.Message("expired"))
                {
                    step[0] = 1;
                    s2.Visible = false;
                    s1.Visible = true;
                    actText[0] = "Devam Et   →";
                    steps.Invalidate();
                    actBtn.Invalidate();
                    return;
                }
                otp.Focus();
            }

            public void ShowVerifySuccess()
            {
                msg.ForeColor = okGreen;
                msg.Text = "✓ Kod doğrulandı — giriş yapılıyor…";
            }
        }
    }
}
