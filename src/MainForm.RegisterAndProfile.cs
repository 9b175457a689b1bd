/*
 * Builds two modal dialogs in code, with no designer, and wires their validation and server calls
 * through closures over local controls. ShowRegisterDialog collects name, mobile number, e-mail,
 * password, optional gender and KVKK consent, checks them in a fixed order, then calls
 * Accounts.Register. On success it closes the dialog, queues navigation to the sign-in page, sends
 * notices and opens two-factor setup. ShowProfileDialog edits the signed-in user's first name,
 * last name and mobile number through Accounts.UpdateProfile. It then copies the saved values back
 * into authedUser so the rest of the form sees them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElmeZo
{
    // ====================================================================
    //  MainForm (partial) — Yetkili Kayıt · Kullanıcı Bilgileri
    // ====================================================================
    internal partial class MainForm : Form
    {
        // ---------- KAYIT FORMU (ilk Süper Admin veya yeni kullanıcı talebi) ----------
        void ShowRegisterDialog(bool first, string prefillEmail = null, string prefillPw = null)
        {
            // The dialog is shown with ShowDialog at the end of this method, so the method blocks
            // until it closes; every handler below is a closure over these locals.
            Form dlg = new Form();
            dlg.Text = first ? "İlk Süper Admin Hesabı Oluştur" : "Yeni Kullanıcı Oluştur";
            dlg.Font = new Font("Calibri", 9.75f); dlg.AutoScaleMode = AutoScaleMode.Dpi;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
            dlg.StartPosition = FormStartPosition.CenterParent;
            Color iconBlue = Color.FromArgb(30, 100, 200);
            Color capNavy  = Color.FromArgb(30, 50, 90);
            Color okGreen  = Color.FromArgb(31, 191, 114);
            Color ruleGray = Color.FromArgb(176, 182, 192);
            Color errRed = Color.FromArgb(200, 60, 60), mutedC = Color.FromArgb(95, 100, 112);
            // FH is passed as the height argument to every AddField call and to the gender box's
            // sizing neighbours, so changing it resizes all text fields together.
            int FH = 44;                     // Ad/Soyad, GSM, E-posta, Şifre ortak alan yüksekliği
            // y is a running top coordinate; each block places itself at y and then advances it by
            // its own height plus spacing, so inserting a block shifts everything below it.
            int cw = 428, y = 0;             // içerik genişliği + akış y imleci

            // body is docked to fill the dialog, while head and footer are placed at fixed
            // coordinates and sized for a 561-pixel-wide client area.
            Panel body = new Panel(); body.BackColor = Color.White; body.Dock = DockStyle.Fill;
            // The content runs past the footer, so the body scrolls; the margin lets its last line
            // clear the 80-pixel footer.
            body.AutoScroll = true; body.AutoScrollMargin = new Size(0, 96);

            // ---------- Üst bant ----------
            Panel head = new Panel();
            head.Location = new Point(0, 0); head.Size = new Size(561, 98);
            // The header is fully owner-drawn on each paint: a horizontal gradient, a 2-pixel
            // accent line at the bottom edge, the brand lockup and the title, which depends on
            // first.
            PaintDoubleBuffered(head, delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, head.Width, head.Height), Color.FromArgb(13, 71, 161), Color.FromArgb(21, 101, 192), 0f))
                    g.FillRectangle(br, 0, 0, head.Width, head.Height);
                // Drawn at head.Height - 2 so it hugs the bottom edge at any header height.
                using (SolidBrush acc = new SolidBrush(Color.FromArgb(198, 154, 46))) g.FillRectangle(acc, 0, head.Height - 2, head.Width, 2);
                // The vertical centre is written as 98 / 2 = 49, a constant, so it no longer
                // tracks head.Height if the header is resized.
                DrawBrandLockup(g, 28, 98 / 2);
                using (Font ft = new Font("Calibri", 16f, FontStyle.Bold))
                    TextRenderer.DrawText(g, first ? "İlk Süper Admin Hesabı" : "Yeni Kullanıcı Oluştur", ft, new Rectangle(268, 33, head.Width - 280, 30), Color.White, TextFormatFlags.NoPadding);
            });

            // ---------- Rol etiketi (küçük) ----------
            Label capRole = new Label(); capRole.Text = "Yetki Seviyesi"; capRole.AutoSize = true;
            capRole.Location = new Point(28, 116); capRole.ForeColor = capNavy; capRole.Font = new Font("Calibri", 9f, FontStyle.Bold); body.Controls.Add(capRole);
            // The role box is only a painted label with no input; the role actually registered is
            // decided later from first, not from anything shown here.
            Panel rolePanel = new Panel(); rolePanel.Size = new Size(cw, 38); rolePanel.Location = new Point(28, 138); rolePanel.BackColor = Color.White; rolePanel.Cursor = Cursors.Default;
            PaintDoubleBuffered(rolePanel, delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (GraphicsPath p = RR(new Rectangle(0, 0, rolePanel.Width - 1, rolePanel.Height - 1), 9))
                {
                    using (var br = new SolidBrush(Color.FromArgb(244, 246, 249))) g.FillPath(br, p);
                    using (var pen = new Pen(Color.FromArgb(214, 219, 226))) g.DrawPath(pen, p);
                }
                // The text is painted in grey to read as a fixed value: "Süper Admin" for the
                // first account, "Kullanıcı" otherwise.
                using (Font f = new Font("Segoe UI", 11f)) TextRenderer.DrawText(g, first ? "Süper Admin" : "Kullanıcı", f, new Rectangle(14, 0, rolePanel.Width - 20, rolePanel.Height), Color.FromArgb(150, 156, 166), TextFormatFlags.VerticalCenter);
            });
            body.Controls.Add(rolePanel);
            // Fixed restart point just below the role box, which spans 138 to 176, leaving a
            // 10-pixel gap.
            y = 186;

            // ---------- Ad + Soyad (yan yana) ----------
            TextBox tbFirst = AddField(body, "Ad", 28, y, 30, 'M', 500, FH, 230);
            // Sits to the right of the first-name field at x = 36 + 230 = 266; the last two
            // arguments evaluate to 190 (cw - 230 - 8) and 238.
            TextBox tbLast  = AddField(body, "Soyad", 36 + 230, y, 30, 'M', 500, FH, cw - 230 - 8, (230+8) + 36 - 36);
            // First and last name share one row, so y advances by a single row height for both.
            y += OB_ROW_H;

            // ---------- GSM Numarası ----------
            TextBox tbPhone = AddField(body, "GSM Numarası", 28, y, 24, 'E', 15, FH);
            y += OB_ROW_H;

            // ---------- E-posta ----------
            TextBox email = AddField(body, "E-posta", 28, y, 30, 'P', 120, FH);
            // Clears the sample address on first focus so the user does not have to delete it; any
            // other text is left alone.
            email.Enter += delegate(object s, EventArgs e) { if (email.Text == "örnek@ornek.com") email.Text = ""; };
            y += OB_ROW_H;

            // ---------- Şifre ----------
            TextBox pass = AddField(body, "Şifre", 28, y, 31, 'L', 64, FH);
            // Masks the input only; the strength rules below still read the real text through
            // pass.Text.
            pass.PasswordChar = '*';
            y += OB_ROW_H;

            // ---------- Şifre güvenlik barı ----------
            int[] score = new int[] { 0 };
            Panel bar = new Panel(); bar.Location = new Point(28, y); bar.Size = new Size(cw - 130, 5); bar.BackColor = Color.FromArgb(230, 234, 240);
            body.Controls.Add(bar);
            bar.Paint += new RequestFormPainter { score = score, bar = bar, okGreen = okGreen }.PaintStrengthBar;
            // The strength label sits 120 pixels from the right of the content area and 12 pixels
            // above the bar, so it lines up beside the bar rather than under it.
            Label strength = new Label(); strength.Text = ""; strength.AutoSize = true; strength.Location = new Point(28 + cw - 120, y - 12);
            strength.Font = new Font("Calibri", 9f, FontStyle.Bold); strength.Size = new Size(118, 16); body.Controls.Add(strength);
            y += OB_NOTE_H;

            // ---------- Şifre Kuralları ----------
            bool[] met = new bool[5];
            string[] ruleTexts = new string[] { "En az 8 karakter", "Büyük harf içermeli (A-Z)", "Küçük harf içermeli (a-z)", "Rakam içermeli (0-9)", "Özel karakter içermeli (!@#$…)" };
            Panel rules = new Panel(); rules.Location = new Point(28, y); rules.Size = new Size(cw, 154); rules.BackColor = Color.White;
            PaintDoubleBuffered(rules, delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (GraphicsPath p = RR(new Rectangle(0, 0, rules.Width - 1, rules.Height - 1), 12))
                {
                    using (var br = new SolidBrush(Color.FromArgb(238, 245, 253))) g.FillPath(br, p);
                    using (var pen = new Pen(Color.FromArgb(203, 221, 244))) g.DrawPath(pen, p);
                }
                using (Font f = new Font("Segoe MDL2 Assets", 13f)) TextRenderer.DrawText(g, "\uE72E", f, new Rectangle(14, 13, 22, 22), iconBlue, TextFormatFlags.NoPadding);
                using (Font f = new Font("Segoe UI Semibold", 10f)) TextRenderer.DrawText(g, "Şifre Kuralları", f, new Rectangle(38, 14, rules.Width - 44, 22), capNavy, TextFormatFlags.NoPadding);
                // Five rows at 23-pixel spacing starting at 48: the last row starts at 48 + 4 × 23
                // = 140, and its 18-pixel height ends at 158.
                for (int i = 0; i < 5; i++)
                {
                    int ry = 48 + i * 23;
                    // The glyph and its colour switch on met[i]: green when the rule is satisfied,
                    // grey when not; the text colour darkens the same way.
                    using (Font f = new Font("Segoe MDL2 Assets", 11f)) TextRenderer.DrawText(g, met[i] ? "\uEC61" : "\uECCA", f, new Rectangle(14, ry, 18, 18), met[i] ? okGreen : ruleGray, TextFormatFlags.NoPadding);
                    using (Font f = new Font("Segoe UI", 9f)) TextRenderer.DrawText(g, ruleTexts[i], f, new Rectangle(36, ry, rules.Width - 44, 18), met[i] ? Color.FromArgb(50, 60, 80) : Color.FromArgb(120, 126, 135), TextFormatFlags.NoPadding);
                }
            });
            body.Controls.Add(rules);
            y += OB_RULES_H;

            // Runs on every edit, recomputes all five flags from scratch and repaints, so deleting
            // characters can also turn rules back off.
            pass.TextChanged += delegate(object s, EventArgs e)
            {
                string p = pass.Text;
                // char.IsUpper and char.IsLower are Unicode-aware, so Turkish letters such as Ş or
                // ı count toward the upper- and lower-case rules.
                met[0] = p.Length >= 8; met[1] = p.Any(char.IsUpper); met[2] = p.Any(char.IsLower); met[3] = p.Any(char.IsDigit);
                // Anything that is not a letter or digit counts as special, including spaces.
                met[4] = p.Any(delegate(char ch) { return !char.IsLetterOrDigit(ch); });
                int sc = 0; for (int i = 0; i < 5; i++) if (met[i]) sc++;
                score[0] = sc;
                // Score to label: 0–2 weak, 3–4 medium, 5 strong. For example "Abc12345" meets
                // length, upper, lower and digit but not special, so sc = 4 and it shows "Orta
                // şifre"; empty input shows no text.
                strength.Text = p.Length == 0 ? "" : (sc <= 2 ? "Zayıf şifre" : (sc <= 4 ? "Orta şifre" : "Güçlü şifre"));
                // The colour is set even for empty input, where sc = 0 gives red, but the empty
                // text makes it invisible.
                strength.ForeColor = sc <= 2 ? Color.FromArgb(200, 60, 60) : (sc <= 4 ? Color.FromArgb(190, 120, 20) : Color.FromArgb(34, 150, 80));
                bar.Invalidate(); rules.Invalidate();
            };
            // Giriş sayfasında yazılanlar (varsa) forma taşınır.
            if (!string.IsNullOrEmpty(prefillEmail)) email.Text = prefillEmail;
            if (!string.IsNullOrEmpty(prefillPw)) pass.Text = prefillPw;
            // Extra gap after the rules panel before the gender block.
            y += 28;

            // ---------- Cinsiyet (opsiyonel) ----------
            Label capG = new Label(); capG.Text = "Cinsiyet"; capG.AutoSize = true;
            capG.Location = new Point(28, y); capG.ForeColor = capNavy; capG.Font = new Font("Calibri", 9f, FontStyle.Bold); body.Controls.Add(capG);
            ComboBox cmbGender = new ComboBox(); cmbGender.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 means not specified; on save, SelectedIndex <= 0 becomes an empty gender
            // string.
            cmbGender.Items.AddRange(new object[] { "Belirtilmedi", "Erkek", "Kadın" }); cmbGender.SelectedIndex = 0;
            cmbGender.Font = new Font("Calibri", 10.5f); cmbGender.Size = new Size(cw, 44);
            cmbGender.Location = new Point(28, y + 22); body.Controls.Add(cmbGender);
            // Caption offset 22, combo box height 44 and 16 pixels of spacing before the consent
            // box.
            y += 22 + 44 + 16;

            // ---------- KVKK onayı ----------
            Panel kv = new Panel(); kv.Size = new Size(cw, 120); kv.Location = new Point(28, y); kv.BackColor = Color.White;
            // Only draws the rounded background; the checkbox and labels are separate controls
            // placed over it at y + 14 to y + 64.
            PaintDoubleBuffered(kv, delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath p = RR(new Rectangle(0, 0, kv.Width - 1, kv.Height - 1), 11))
                {
                    using (var br = new SolidBrush(Color.FromArgb(240, 246, 252))) g.FillPath(br, p);
                    using (var pen = new Pen(Color.FromArgb(208, 223, 242))) g.DrawPath(pen, p);
                }
            });
            body.Controls.Add(kv);

            // Consent starts unchecked and must be given for every registration; the Create
            // handler refuses to continue without it.
            CheckBox chkKvkk = new CheckBox(); chkKvkk.Checked = false; chkKvkk.AutoCheck = false;
            chkKvkk.BackColor = Color.Transparent; chkKvkk.Size = new Size(22, 22); chkKvkk.Location = new Point(40, y + 18); chkKvkk.Cursor = Cursors.Hand;
            // Consent can only be given through ShowKvkkDialog: clicking the box never leaves it
            // checked unless that dialog returns true.
            chkKvkk.Click += delegate(object s, EventArgs e)
            {
                // If the box reports checked when clicked, it is cleared and the consent dialog is
                // not shown.
                if (chkKvkk.Checked) { chkKvkk.Checked = false; return; }
                // The box is set only when ShowKvkkDialog(true) returns true; any other result
                // leaves it as it is.
                if (ShowKvkkDialog(true)) chkKvkk.Checked = true;
            };
            body.Controls.Add(chkKvkk);
            Label laC = new Label(); laC.AutoSize = false; laC.Size = new Size(355, 46); laC.Location = new Point(68, y + 14); laC.BackColor = Color.Transparent;
            laC.Text = "KVKK Aydınlatma Metni'ni okudum. Kişisel verilerimin KVKK Kanunu'na uygun şekilde işlenmesini kabul ediyorum.";
            laC.Font = new Font("Calibri", 9.75f); laC.ForeColor = Color.FromArgb(24, 50, 92);
            body.Controls.Add(laC);
            LinkLabel laR = new LinkLabel(); laR.Text = "Metni oku"; laR.AutoSize = true; laR.BackColor = Color.Transparent;
            laR.Location = new Point(68, y + 64); laR.LinkColor = Color.FromArgb(30, 100, 200); laR.Font = new Font("Calibri", 9.75f, FontStyle.Bold);
            // The "read the text" link opens the same consent dialog and checks the box on
            // acceptance, but never unchecks it.
            laR.Click += delegate(object s, EventArgs e) { if (ShowKvkkDialog(true)) chkKvkk.Checked = true; };
            body.Controls.Add(laR);
            // The panel goes behind the checkbox and labels over it, which were added after it.
            kv.SendToBack();
            // The consent panel is 120 pixels tall, plus 22 pixels of spacing before the message
            // line.
            y += 120 + 22;

            // ---------- Hata gösterimi ----------
            Label msg = new Label(); msg.Text = ""; msg.AutoSize = false; msg.Size = new Size(cw, 22); msg.Location = new Point(28, y);
            // One shared message line: validation errors set it red, and the sending notice sets
            // it to the muted colour before the server call.
            msg.ForeColor = errRed; msg.Font = new Font("Calibri", 10f, FontStyle.Bold); msg.TextAlign = ContentAlignment.MiddleCenter; msg.BackColor = Color.White;
            body.Controls.Add(msg);

            // ---------- Alt bant düğmeleri ----------
            Panel footer = new Panel();
            // 592 + 80 = 672, the client height set below, so the footer occupies the bottom 80
            // pixels.
            footer.Location = new Point(0, 592);
            footer.Size = new Size(561, 80);
            footer.BackColor = Color.White;
            footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Color.FromArgb(228, 231, 236))) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            Button btnOk = new Button(); btnOk.Text = "✚  Oluştur..."; btnOk.Font = new Font("Calibri", 11f, FontStyle.Bold);
            PlaceDialogControl(btnOk, 24, 17, 248, 46); btnOk.ForeColor = Color.White;
            // The button is fully owner-painted; its gradient reflects state, checked in priority
            // order: disabled, then pressed (mouse captured), then hovered, then normal.
            PaintDoubleBuffered(btnOk, delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                Color c1, c2;
                // Hover is tested against the current mouse position at paint time, not tracked by
                // events, so the look changes only when the button is repainted.
                if (!btnOk.Enabled) { c1 = Color.FromArgb(165, 175, 196); c2 = Color.FromArgb(145, 155, 176); }
                else if (btnOk.Capture) { c1 = Color.FromArgb(12, 62, 140); c2 = Color.FromArgb(19, 96, 172); }
                else if (btnOk.ClientRectangle.Contains(btnOk.PointToClient(Control.MousePosition))) { c1 = Color.FromArgb(32, 112, 225); c2 = Color.FromArgb(34, 176, 232); }
                else { c1 = Color.FromArgb(26, 98, 212); c2 = Color.FromArgb(26, 152, 222); }
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, btnOk.Width, btnOk.Height), c1, c2, 0f))
                { g.FillRectangle(br, 0, 0, btnOk.Width, btnOk.Height); }
                // The thin light line along the top edge is drawn only while enabled, which keeps
                // the disabled look flat.
                if (btnOk.Enabled) { using (Pen tp = new Pen(Color.FromArgb(170, 92, 214, 247))) g.DrawLine(tp, 8, 1, btnOk.Width - 8, 1); }
                TextRenderer.DrawText(g, btnOk.Text, btnOk.Font, new Rectangle(0, 0, btnOk.Width, btnOk.Height), btnOk.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            });

            Button btnCxl = new Button(); btnCxl.Text = "İptal"; btnCxl.Font = new Font("Calibri", 11f, FontStyle.Bold);
            PlaceDialogControl(btnCxl, 282, 17, 254, 46); btnCxl.ForeColor = Color.FromArgb(95, 100, 112);
            PaintDoubleBuffered(btnCxl, delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // The Cancel button follows the same state order as Create but with light greys
                // and a border, so it reads as secondary.
                bool hov = btnCxl.ClientRectangle.Contains(btnCxl.PointToClient(Control.MousePosition));
                Color c1, c2;
                if (!btnCxl.Enabled) { c1 = Color.FromArgb(240, 243, 247); c2 = Color.FromArgb(240, 243, 247); }
                else if (btnCxl.Capture) { c1 = Color.FromArgb(197, 205, 217); c2 = Color.FromArgb(230, 235, 242); }
                else if (hov) { c1 = Color.FromArgb(238, 242, 249); c2 = Color.FromArgb(252, 252, 253); }
                else { c1 = Color.White; c2 = Color.FromArgb(248, 249, 251); }
                using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, btnCxl.Width, btnCxl.Height), c1, c2, 0f))
                    g.FillRectangle(br, 0, 0, btnCxl.Width, btnCxl.Height);
                using (Pen bp = new Pen(Color.FromArgb(214, 219, 226))) g.DrawRectangle(bp, 0, 0, btnCxl.Width - 1, btnCxl.Height - 1);
                TextRenderer.DrawText(g, btnCxl.Text, btnCxl.Font, new Rectangle(0, 0, btnCxl.Width, btnCxl.Height), btnCxl.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            });

            footer.Controls.Add(btnOk);
            footer.Controls.Add(btnCxl);

            // Enter triggers Create and Escape triggers Cancel from any field.
            dlg.AcceptButton = btnOk;
            dlg.CancelButton = btnCxl;

            dlg.BackColor = Color.White;
            // 98 header + body content + 80 footer; the body scrolls to content placed below y = 592.
            dlg.ClientSize = new Size(561, 672);
            // head and footer are added before body so they stay in front of it.
            dlg.Controls.Add(head);
            dlg.Controls.Add(footer);
            dlg.Controls.Add(body);
            // Focus is set on Shown rather than before ShowDialog, because the controls are not
            // yet visible before then.
            dlg.Shown += delegate(object s, EventArgs e) { tbFirst.Focus(); };

            // Closing without creating anything leaves no state behind; all values live only in
            // this method's locals.
            btnCxl.Click += delegate { dlg.Close(); };

            btnOk.Click += delegate
            {
                // Names, phone and e-mail are trimmed, but the password is taken exactly as typed,
                // spaces included.
                string fn   = tbFirst.Text.Trim();
                string ln   = tbLast.Text.Trim();
                string phone = tbPhone.Text.Trim();
                string em  = email.Text.Trim();
                string pw  = pass.Text;

                // Checks run in field order and stop at the first failure, focusing that field so
                // the user fixes one problem at a time.
                if (fn.Length < 2)           { msg.ForeColor = errRed; msg.Text = "İsim girin.";                            tbFirst.Focus();   return; }
                if (ln.Length < 2)           { msg.ForeColor = errRed; msg.Text = "Soyisim girin.";                         tbLast.Focus();    return; }
                // Keeps only the digits, so "0 (532) 123 45 67" becomes "05321234567" (11 digits);
                // this digit string is what gets registered.
                string pdigits = new string(phone.Where(char.IsDigit).ToArray());
                // Only a minimum of 10 digits is required here, with no upper limit and no check
                // on the leading digit.
                if (pdigits.Length < 10)     { msg.ForeColor = errRed; msg.Text = "Geçerli bir GSM numarası girin."; tbPhone.Focus();   return; }
                // The e-mail check is delegated to LooksLikeEmail, which reads the trimmed text.
                if (!LooksLikeEmail(em))     { msg.ForeColor = errRed; msg.Text = "Geçerli bir e-posta adresi girin.";    email.Focus();     return; }
                if (pw.Length < 8)           { msg.ForeColor = errRed; msg.Text = "Şifre en az 8 karakter olmalı.";        pass.Focus();      return; }
                // No field is focused here because the fix is to tick the consent box or use the
                // link.
                if (!chkKvkk.Checked)        { msg.ForeColor = errRed; msg.Text = "Devam etmek için KVKK metnini onaylamalısınız."; return; }
                if (!VerifyEmailOwnership(dlg, em)) { msg.ForeColor = errRed; msg.Text = "E-posta adresi doğrulanmadı."; email.Focus(); return; }

                AuthRole role = first ? AuthRole.SuperAdmin : AuthRole.User;
                // Stores an empty string for "not specified" so the admin notice can omit the
                // gender line.
                string gender = cmbGender.SelectedIndex <= 0 ? "" : (string)cmbGender.SelectedItem;
                AuthUser fresh = new AuthUser { Email = em, Role = role, FirstName = fn, LastName = ln, Phone = pdigits, Gender = gender, Kvkk = true };
                // Refresh forces the message to paint now, because Register below runs on the UI
                // thread and blocks message processing until it returns.
                msg.ForeColor = mutedC; msg.Text = "Talep sunucuya gönderiliyor…"; msg.Refresh();
                // A null result means failure, with the reason left in Accounts.LastError; the
                // dialog stays open so the user can correct and retry.
                AuthUser made = Accounts.Register(fresh, pw);
                if (made == null)
                {
                    msg.ForeColor = errRed;
                    // A LastError equal to the "pending" message is replaced with a clearer text
                    // saying a request for this e-mail already exists; other errors are shown as
                    // returned.
                    msg.Text = Accounts.LastError == Accounts.Message("pending") ? "Bu e-posta için zaten bekleyen bir talep var." : Accounts.LastError;
                    return;
                }
                // Remembered credentials are saved only when none exist yet, so an earlier
                // remembered login is not overwritten.
                if (!HasRemember()) SaveRemember(made.Email, pw);
                // Navigation is queued with BeginInvoke so it runs after this click handler and
                // the dialog close finish, and it only happens if no user is signed in by then.
                BeginInvoke(new Action(delegate()
                {
                    if (authedUser == null)
                        NavigateTo("Yetkili Giriş");
                }));
                // The dialog is closed before the notices and two-factor setup, so those run after
                // it has disappeared.
                dlg.Close();

                // The first Super Admin is logged and sent straight to two-factor setup with no
                // e-mail notices; a normal user request also notifies the admin and the requester.
                if (first)
                {
                    Log("İlk Süper Admin oluşturuldu: " + made.DisplayName + " (" + made.Email + ").");
                    // The second argument differs by path: false for the first Super Admin, true
                    // for a user request.
                    ShowTotpSetup(made, false);
                }
                else
                {
                    Log("Kullanıcı talebi alındı (onay bekliyor): " + made.DisplayName + " (" + made.Email + ", " + AuthRoles.Display(made.Role) + ").");
                    // Talep bilgisi yöneticiye gönderilir.
                    string serr;
                    // The admin notice lists the request details and the current local time; its
                    // return value is ignored, and only a non-empty error string is logged.
                    Mailer.Send(Mailer.AdminEmail, "Yeni Kullanıcı Talebi — WELRETOR Security",
                        "Yeni bir kullanıcı oluşturma talebi alındı.\r\n\r\nAd Soyad: " + made.DisplayName + "\r\nGSM: " + made.Phone + "\r\nE-posta: " + made.Email + (string.IsNullOrEmpty(made.Gender) ? "" : "\r\nCinsiyet: " + made.Gender) + "\r\nRol: " + AuthRoles.Display(made.Role) + "\r\nTarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\r\n\r\nOnaylamak için: İhsan Güncelleme > Yetkili Giriş > (Süper Admin girişi) > Bekleyen Talepler.",
                        out serr);
                    // A failed admin notice is only logged; the registration has already succeeded
                    // and is not rolled back.
                    if (serr.Length > 0) Log("Yetkiliye talep e-postası gönderilemedi: " + serr);
                    // Talep alındı bilgisi kullanıcıya da gönderilir.
                    string kerr;
                    // The requester's confirmation is logged on both success and failure; like the
                    // admin notice, a failure here does not stop the flow.
                    if (Mailer.Send(made.Email,
                            "Kullanıcı Oluşturma Talebiniz Alındı — WELRETOR Security",
                            "Sayın " + made.DisplayName + ",\r\n\r\nKullanıcı Oluşturma talebiniz Yetkili kişi/kuruma iletilmiştir.\r\nOnay işleminden sonra bilgilendirileceksiniz ve giriş yapabileceksiniz.",
                            out kerr))
                        Log("Talep alındı e-postası gönderildi: " + made.Email + ".");
                    else
                        Log("Talep alındı e-postası gönderilemedi (" + made.Email + "): " + kerr);
                    // Two-factor setup follows for a user request even if either e-mail failed.
                    ShowTotpSetup(made, true);
                }
            };

            // Owned by this form, so the dialog centres on it (CenterParent) and blocks input to
            // it until closed; it is disposed once it closes.
            using (dlg) dlg.ShowDialog(this);
        }
        // ---------- KULLANICI BİLGİLERİ ----------
        void ShowProfileDialog()
        {
            // The user is read once; the dialog summary draws from me, and the save handler
            // updates both me and authedUser.
            AuthUser me = authedUser;
            // Opens nothing unless someone is signed in with one of the three listed roles.
            if (me == null || (me.Role != AuthRole.Admin && me.Role != AuthRole.SuperAdmin && me.Role != AuthRole.User)) return;
            // Like the register dialog, this one is disposed when ShowDialog returns, here because
            // of the using block.
            using (var dlg = new Form())
            {
                dlg.Text = "Kullanıcı Bilgileri";
                dlg.Font = new Font("Calibri", 9.75f); dlg.AutoScaleMode = AutoScaleMode.Dpi;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent; dlg.BackColor = Color.White;

                Color navy = Color.FromArgb(13, 71, 161), gold = Color.FromArgb(198, 154, 46);
                Color iconBlue = Color.FromArgb(30, 100, 200), capNavy = Color.FromArgb(30, 50, 90);
                Color errRed = Color.FromArgb(200, 60, 60), okGreen = Color.FromArgb(31, 191, 114), mutedC = Color.FromArgb(95, 100, 112);
                int FH = 44;

                Panel body = new Panel(); body.BackColor = Color.White; body.Dock = DockStyle.Fill;

                // ---- alan yerleşimi: başlık satırı + alan aralığı ----
                int y0 = 210, capGap = 26;

                // ---- simgeli alan başlığı ----
                Action<int, int, char, string> addCaption = delegate(int cx, int cy, char glyph, string text)
                {
                    body.Controls.Add(new Label { Text = glyph.ToString(), Location = new Point(cx, cy), Size = new Size(22, 20), Font = new Font("Segoe MDL2 Assets", 11.5f), ForeColor = iconBlue, BackColor = Color.White, TextAlign = ContentAlignment.MiddleCenter });
                    body.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(cx + 26, cy + 1), ForeColor = capNavy, Font = new Font("Segoe UI Semibold", 9.75f), BackColor = Color.White });
                };

                // ---- değiştirilemeyen (kilitli) alan ----
                Func<int, int, string, Panel> addLocked = delegate(int fx, int fwid, string text)
                {
                    Panel rp = new Panel { Location = new Point(fx, y0 + capGap), Size = new Size(fwid, FH), BackColor = Color.White };
                    rp.Paint += delegate(object s, PaintEventArgs e)
                    {
                        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                        using (GraphicsPath p = RR(new Rectangle(0, 0, rp.Width - 1, rp.Height - 1), 9))
                        {
                            using (var br = new SolidBrush(Color.FromArgb(244, 246, 249))) g.FillPath(br, p);
                            using (var pen = new Pen(Color.FromArgb(214, 219, 226))) g.DrawPath(pen, p);
                        }
                        using (Font f = new Font("Segoe UI", 10.5f)) TextRenderer.DrawText(g, text, f, new Rectangle(14, 0, rp.Width - 48, rp.Height), Color.FromArgb(90, 98, 112), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                        using (Font f = new Font("Segoe MDL2 Assets", 11f)) TextRenderer.DrawText(g, "\uE72E", f, new Rectangle(rp.Width - 34, 0, 22, rp.Height), Color.FromArgb(150, 158, 170), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    };
                    body.Controls.Add(rp);
                    return rp;
                };

                // ---- header ----
                Panel head = new Panel();
                // The same header scheme as registration but with a 3-pixel gold strip, a vertical
                // divider at x = 234 and a subtitle line.
                head.Size = new Size(561, 98); head.Location = new Point(0, 0);
                head.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, head.Width, head.Height), navy, Color.FromArgb(21, 101, 192), 0f)) g.FillRectangle(br, 0, 0, head.Width, head.Height);
                    // The strip is drawn at head.Height - 3 so it hugs the bottom edge.
                    using (SolidBrush acc = new SolidBrush(gold)) g.FillRectangle(acc, 0, head.Height - 3, head.Width, 3);
                    DrawBrandLockup(g, 24, head.Height / 2 - 1);
                    using (Pen ln = new Pen(Color.FromArgb(90, 255, 255, 255))) g.DrawLine(ln, 234, 18, 234, head.Height - 18);
                    using (Font ft = new Font("Segoe UI Semibold", 15f)) TextRenderer.DrawText(g, "Kullanıcı Bilgileri", ft, new Rectangle(252, 16, head.Width - 262, 26), Color.White, TextFormatFlags.NoPadding);
                    using (Font fs = new Font("Segoe UI", 9f)) TextRenderer.DrawText(g, "Hesap bilgilerinizi görüntüleyin ve güncelleyin.", fs, new Rectangle(252, 46, head.Width - 262, 18), Color.FromArgb(205, 220, 245), TextFormatFlags.NoPadding);
                };

                // ---- hesap özeti ----
                Panel prof = new Panel();
                prof.Size = new Size(489, 82); prof.Location = new Point(28, 116);
                prof.BackColor = Color.White; prof.Cursor = Cursors.Arrow;
                prof.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using (GraphicsPath p = RR(new Rectangle(0, 0, prof.Width - 1, prof.Height - 1), 12))
                    {
                        using (var br = new SolidBrush(Color.FromArgb(244, 248, 254))) g.FillPath(br, p);
                        using (var pen = new Pen(Color.FromArgb(214, 228, 248))) g.DrawPath(pen, p);
                    }
                    // The summary is repainted from me on every paint, so after a save
                    // prof.Invalidate is enough to show the new name.
                    DrawAvatar(g, 16, 14, 56, me.DisplayName, AuthStore.NormPhone(me.Phone), true, AvatarStore.Load(me.Email));
                    using (Font f1 = new Font("Segoe UI Semibold", 12.5f)) TextRenderer.DrawText(g, me.DisplayName, f1, new Point(86, 16), navy, TextFormatFlags.NoPadding);
                    using (Font f2 = new Font("Segoe UI", 9.25f)) TextRenderer.DrawText(g, me.Email, f2, new Point(87, 44), mutedC, TextFormatFlags.NoPadding);
                    string rl = AuthRoles.Display(me.Role);
                    using (Font f3 = new Font("Segoe UI Semibold", 8.5f))
                    {
                        // The role pill is sized from measured text so longer role names widen it
                        // to the left while its right edge stays fixed.
                        Size rs = TextRenderer.MeasureText(g, rl, f3, Size.Empty, TextFormatFlags.NoPadding);
                        // Right edge = prof.Width - 16 = 473. For example, role text 60 pixels
                        // wide gives a pill at x = 383, width 90.
                        Rectangle pill = new Rectangle(prof.Width - rs.Width - 46, 28, rs.Width + 30, 26);
                        using (GraphicsPath p = RR(pill, 13))
                        {
                            using (var br = new SolidBrush(Color.FromArgb(253, 246, 230))) g.FillPath(br, p);
                            using (var pen = new Pen(Color.FromArgb(232, 206, 150))) g.DrawPath(pen, p);
                        }
                        // The text starts 15 pixels inside the pill, half of the 30 pixels added
                        // to its width, and is centred vertically from the measured height.
                        TextRenderer.DrawText(g, rl, f3, new Point(pill.X + 15, pill.Y + (pill.Height - rs.Height) / 2), Color.FromArgb(150, 104, 24), TextFormatFlags.NoPadding);
                    }
                };
                body.Controls.Add(prof);

                // ---- düzenlenebilir alanlar ----
                // Ulusal önek ve GSM alanı kendi kutusunda.
                Panel cc = new Panel(); cc.Size = new Size(75, FH); cc.Location = new Point(28, 266); cc.BackColor = Color.White;
                // The +90 prefix box is display-only: it is painted, takes no input, and the
                // prefix is never added to the saved number.
                cc.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    using (GraphicsPath p = RR(new Rectangle(0, 0, cc.Width - 1, cc.Height - 1), 9))
                    {
                        using (var br = new SolidBrush(Color.FromArgb(247, 249, 252))) g.FillPath(br, p);
                        using (var pen = new Pen(Color.FromArgb(210, 216, 224))) g.DrawPath(pen, p);
                    }
                    // The emblem rectangle is vertically centred: (44 - 18) / 2 = 13 from the top.
                    Rectangle fl = new Rectangle(11, (cc.Height - 18) / 2, 26, 18);
                    using (var br = new SolidBrush(Color.FromArgb(227, 10, 23))) g.FillRectangle(br, fl);
                    using (var br = new SolidBrush(Color.White)) g.FillEllipse(br, fl.X + 4, fl.Y + 4, 10, 10);
                    using (var br = new SolidBrush(Color.FromArgb(227, 10, 23))) g.FillEllipse(br, fl.X + 7, fl.Y + 4, 9, 9);
                    using (Font f = new Font("Segoe UI", 7.5f)) TextRenderer.DrawText(g, "★", f, new Rectangle(fl.X + 13, fl.Y + 1, 13, 15), Color.White, TextFormatFlags.NoPadding);
                    // The prefix text is drawn from x = 43 into a 40-pixel-wide area, placing it
                    // just right of the emblem.
                    using (Font f = new Font("Segoe UI Semibold", 10.5f)) TextRenderer.DrawText(g, "+90", f, new Rectangle(43, 0, 40, cc.Height), Color.FromArgb(40, 50, 66), TextFormatFlags.VerticalCenter);
                };
                // Added to body before the phone field is created, which starts at x = 103, right
                // after this 75-pixel box.
                body.Controls.Add(cc); PlaceDialogControl(cc, 28, 266, 75, FH);
                // The phone field starts at x = 103, flush against the prefix box.
                TextBox tbPhone = AddField(body, "GSM Numarası", 103, 266, 31, 'E', 15, FH, 354, 355);

                // The name fields are created after the phone field but sit above it at y = 210,
                // so creation order does not follow screen order.
                TextBox tbFirst = AddField(body, "Ad", 28, 210, 30, 'M', 500, FH, 241, 268);
                TextBox tbLast = AddField(body, "Soyad", 280, 210, 30, 'M', 500, FH, 237, 264);
                // The boxes start with the account's current values, before the change handlers below.
                tbFirst.Text = me.FirstName; tbLast.Text = me.LastName; tbPhone.Text = me.Phone;

                // ---- bilgi satırı + mesaj ----
                Label phNote = new Label(); phNote.Text = "";
                phNote.AutoSize = false; phNote.Size = new Size(489, 18); phNote.Location = new Point(28, 316);
                phNote.ForeColor = Color.FromArgb(95, 100, 112); phNote.Font = new Font("Calibri", 9f); phNote.BackColor = Color.White;
                phNote.TextAlign = ContentAlignment.BottomLeft;
                body.Controls.Add(phNote);
                // storedPhone keeps the exact string on record, and origPhone keeps its NormPhone
                // form for comparisons; both are updated after each successful save.
                string storedPhone = me.Phone ?? "", origPhone = AuthStore.NormPhone(me.Phone);

                Label msg = new Label(); msg.Text = ""; msg.AutoSize = false; msg.Size = new Size(489, 22); msg.Location = new Point(28, 344);
                msg.ForeColor = errRed; msg.Font = new Font("Calibri", 10f, FontStyle.Bold); msg.TextAlign = ContentAlignment.MiddleCenter; msg.BackColor = Color.White;

                // A warning appears only when the normalized entry differs from the original and
                // an original number exists; with no number on record it stays empty.
                tbPhone.TextChanged += delegate(object s, EventArgs e)
                {
                    string np = AuthStore.NormPhone(tbPhone.Text);
                    // The note says contacts in Chat will see the user under the new number.
                    phNote.Text = (np != origPhone && origPhone.Length > 0) ? "Numara değişirse Sohbet'teki kişileriniz sizi yeni numaradan görür." : "";
                };

                body.Controls.Add(msg);

                // Any edit clears the message, so a previous error or "saved" notice disappears,
                // and the colour resets to red for the next message.
                Action dirty = delegate(){ msg.ForeColor = errRed; msg.Text = ""; };
                tbFirst.TextChanged += delegate(object s, EventArgs e) { dirty(); };
                tbLast.TextChanged += delegate(object s, EventArgs e) { dirty(); };
                // The phone box has two TextChanged handlers: one for the change warning and one
                // for clearing the message.
                tbPhone.TextChanged += delegate(object s, EventArgs e) { dirty(); };

                // ---- alt bant düğmeleri ----
                Panel footer = new Panel();
                footer.Location = new Point(0, 394);
                footer.Size = new Size(561, 80);
                footer.BackColor = Color.White;
                footer.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (Pen p = new Pen(Color.FromArgb(226, 231, 238))) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
                };

                Button btnApply = new Button(); btnApply.Text = "Değişiklikleri Kaydet"; btnApply.Font = new Font("Calibri", 11f, FontStyle.Bold);
                // Same owner-drawn gradient scheme as the Create button in the register dialog.
                PlaceOwnerDrawnButton(btnApply, 28, 17, 230, 46); btnApply.ForeColor = Color.White;
                btnApply.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    Color c1, c2;
                    // State order: disabled, then pressed (mouse captured), then hovered, then
                    // normal.
                    if (!btnApply.Enabled) { c1 = Color.FromArgb(165, 175, 196); c2 = Color.FromArgb(145, 155, 176); }
                    else if (btnApply.Capture) { c1 = Color.FromArgb(12, 62, 140); c2 = Color.FromArgb(19, 96, 172); }
                    else if (btnApply.ClientRectangle.Contains(btnApply.PointToClient(Control.MousePosition))) { c1 = Color.FromArgb(32, 112, 225); c2 = Color.FromArgb(34, 176, 232); }
                    else { c1 = Color.FromArgb(26, 98, 212); c2 = Color.FromArgb(26, 152, 222); }
                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, btnApply.Width, btnApply.Height), c1, c2, 0f))
                        g.FillRectangle(br, 0, 0, btnApply.Width, btnApply.Height);
                    if (btnApply.Enabled) { using (Pen tp = new Pen(Color.FromArgb(170, 92, 214, 247))) g.DrawLine(tp, 8, 1, btnApply.Width - 8, 1); }
                    TextRenderer.DrawText(g, btnApply.Text, btnApply.Font, new Rectangle(0, 0, btnApply.Width, btnApply.Height), btnApply.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                };

                Button btnClose = new Button(); btnClose.Text = "İptal"; btnClose.Font = new Font("Calibri", 11f, FontStyle.Bold);
                PlaceOwnerDrawnButton(btnClose, 278, 17, 254, 46); btnClose.ForeColor = Color.FromArgb(95, 100, 112);
                btnClose.Paint += delegate(object s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    bool hov = btnClose.ClientRectangle.Contains(btnClose.PointToClient(Control.MousePosition));
                    Color c1, c2;
                    if (!btnClose.Enabled) { c1 = Color.FromArgb(240, 243, 247); c2 = Color.FromArgb(240, 243, 247); }
                    else if (btnClose.Capture) { c1 = Color.FromArgb(197, 205, 217); c2 = Color.FromArgb(230, 235, 242); }
                    else if (hov) { c1 = Color.FromArgb(238, 242, 249); c2 = Color.FromArgb(252, 252, 253); }
                    else { c1 = Color.White; c2 = Color.FromArgb(248, 249, 252); }
                    using (LinearGradientBrush br = new LinearGradientBrush(new Rectangle(0, 0, btnClose.Width, btnClose.Height), c1, c2, 0f))
                        g.FillRectangle(br, 0, 0, btnClose.Width, btnClose.Height);
                    using (Pen bp = new Pen(Color.FromArgb(214, 219, 226))) g.DrawRectangle(bp, 0, 0, btnClose.Width - 1, btnClose.Height - 1);
                    TextRenderer.DrawText(g, btnClose.Text, btnClose.Font, new Rectangle(0, 0, btnClose.Width, btnClose.Height), btnClose.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };

                footer.Controls.Add(btnApply);
                footer.Controls.Add(btnClose);

                // 98 header + content + 80 footer: the footer at 394 ends exactly at 474.
                dlg.ClientSize = new Size(561, 474);
                dlg.Controls.Add(head);
                dlg.Controls.Add(footer);
                dlg.Controls.Add(body);
                dlg.AcceptButton = btnApply;
                dlg.CancelButton = btnClose;

                // ---- Kaydet ----
                btnApply.Click += delegate
                {
                    // All validation runs locally before any server contact, so bad input never
                    // reaches UpdateProfile.
                    string f = tbFirst.Text.Trim();
                    string l = tbLast.Text.Trim();
                    // The entry is normalized through AuthStore.NormPhone before the length and
                    // prefix checks.
                    string p = AuthStore.NormPhone(tbPhone.Text);
                    // An 11-character number with a leading 0 drops it, so "05321234567" becomes
                    // "5321234567"; it must then be exactly 10 characters starting with '5'.
                    if (p.Length == 11 && p.StartsWith("0")) p = p.Substring(1);
                    if (f.Length < 2) { msg.ForeColor = errRed; msg.Text = "İsim en az 2 karakter olmalı."; tbFirst.Focus(); return; }
                    if (l.Length < 2) { msg.ForeColor = errRed; msg.Text = "Soyisim en az 2 karakter olmalı."; tbLast.Focus(); return; }
                    // Telefon boş bırakılamaz — numara sahipleri ve Sohbet bununla tanınır
                    if (p.Length != 10 || p[0] != '5') { msg.ForeColor = errRed; msg.Text = "Geçerli bir GSM numarası girin (5XX XXX XX XX)."; tbPhone.Focus(); return; }

                    // If the number is unchanged, the stored string is sent back as is, so
                    // formatting differences alone never count as a phone change.
                    string newPhone = (p == origPhone) ? storedPhone : p;
                    // Editing requires a live server connection; when offline nothing is changed
                    // locally either.
                    if (!Accounts.Online) { msg.ForeColor = errRed; msg.Text = "Bilgileri değiştirmek için sunucuya bağlı olmalısınız."; return; }
                    // Local fields are updated only after the server accepts the change; on
                    // failure the server's LastError is shown and nothing else changes.
                    if (!Accounts.UpdateProfile(f, l, newPhone)) { msg.ForeColor = errRed; msg.Text = Accounts.LastError; return; }
                    // Computed before storedPhone is overwritten below; afterwards this comparison
                    // would always be false.
                    bool phoneChanged = newPhone != storedPhone;
                    // Both authedUser and the dialog's me are updated, so the summary and the rest
                    // of the form show the same values.
                    authedUser.FirstName = f;
                    authedUser.LastName = l;
                    authedUser.Phone = newPhone;
                    me.FirstName = f;
                    me.LastName = l;
                    me.Phone = newPhone;
                    // Resetting both baselines means a second save in the same session compares
                    // against the just-saved number, and the warning note clears.
                    storedPhone = newPhone;
                    // origPhone takes p, the validated 10-digit form, rather than NormPhone of the
                    // stored string.
                    origPhone = p;
                    phNote.Text = "";
                    // Repaints the summary card so the new name shows at once.
                    prof.Invalidate();
                    Log("Kullanıcı bilgileri güncellendi: " + me.Email + (phoneChanged ? " (telefon değişti)" : "") + ".");
                    // Chat is restarted only when the phone changed.
                    if (phoneChanged) StartChat();        // numara değiştiyse sohbeti yeniden başlat
                    msg.ForeColor = okGreen; msg.Text = "✓ Bilgileriniz kaydedildi.";
                };

                // Places the caret after any existing text in the first-name box instead of
                // selecting it, so typing appends rather than replaces.
                dlg.Shown += delegate(object s, EventArgs e) { tbFirst.Focus(); tbFirst.SelectionStart = tbFirst.Text.Length; };
                // Modal and owned by this form; the using block disposes it once this returns.
                dlg.ShowDialog(this);
            }
        }
    }
}
