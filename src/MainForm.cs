/*
 * Builds the user-management rows and the add/edit modal for the main form. MakeUserRow turns one
 * AuthUser into a bordered panel. Its buttons open ShowUserEditDialog or call Accounts.Delete and
 * Accounts.Approve, and after any successful change they invoke the caller's reload callback so
 * the list is rebuilt. ShowUserEditDialog runs modally, validates its fields, calls
 * Accounts.AdminCreate or AdminUpdate, logs the action and returns whether anything was saved.
 * Failures from Accounts are shown to the user through Accounts.LastError.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Kullanıcı satırı: kart, isim/e-posta/rol, Düzenle + Sil düğmeleri (+ bekleyene Onayla).
        /// Sağa yaslı düğmeler formla birlikte yeniden hizalanır.
        /// </summary>
        Control MakeUserRow(AuthUser u, Action reload)
        {
            Color muted  = Color.FromArgb(124, 126, 132);
            Color border = Theme.CardBorder;
            Color colOk  = Color.FromArgb(22, 150, 90);
            Color danger = Color.FromArgb(200, 60, 60);

            // The address is captured once, so the delete and approve handlers act on the account
            // the row was built for.
            string email = u.Email;

            Panel row = new Panel();
            row.Width = 700; row.Height = 64; row.Margin = new Padding(0, 0, 0, 8);
            row.BackColor = Theme.Background;
            // The rectangle is drawn to Width - 1 and Height - 1 so the right and bottom edges
            // fall inside the panel. It reads the row's size at paint time, so it follows resizes.
            row.Paint += delegate(object rs, PaintEventArgs re) {
                using (Pen rp = new Pen(border))
                    re.Graphics.DrawRectangle(rp, 0, 0, row.Width - 1, row.Height - 1);
            };

            Label lName = new Label();
            lName.Location = new Point(14, 9); lName.AutoSize = true;
            lName.Text = u.DisplayName;
            lName.Font = new Font("Segoe UI Semibold", 10.5f); lName.ForeColor = Theme.Text; lName.BackColor = Color.Transparent;

            // Only "Active" and "Pending" have their own text; every other status, including null,
            // displays as Pasif.
            string stDisp = u.Status == "Active" ? "Aktif" : u.Status == "Pending" ? "Beklemede" : "Pasif";
            Label lMail = new Label();
            lMail.Location = new Point(14, 35); lMail.AutoSize = true;
            // A null or empty phone is shown as "telefon yok", so the line always has four parts.
            lMail.Text = u.Email + "   •   " + (string.IsNullOrEmpty(u.Phone) ? "telefon yok" : u.Phone) + "   •   " + AuthRoles.Display(u.Role) + "   •   " + stDisp;
            lMail.Font = new Font("Segoe UI", 8.75f); lMail.ForeColor = muted; lMail.BackColor = Color.Transparent;

            row.Controls.Add(lName);
            row.Controls.Add(lMail);

            Button btnDel = new Button();
            btnDel.Text = "Sil"; btnDel.Size = new Size(58, 30);
            btnDel.FlatStyle = FlatStyle.Flat; btnDel.FlatAppearance.BorderColor = border;
            btnDel.BackColor = Color.White; btnDel.ForeColor = danger;
            btnDel.Font = new Font("Segoe UI", 9f); btnDel.Cursor = Cursors.Hand;

            Button btnEdit = new Button();
            btnEdit.Text = "Düzenle"; btnEdit.Size = new Size(80, 30);
            btnEdit.FlatStyle = FlatStyle.Flat; btnEdit.FlatAppearance.BorderColor = border;
            btnEdit.BackColor = Color.White; btnEdit.ForeColor = Color.FromArgb(28, 48, 74);
            btnEdit.Font = new Font("Segoe UI", 9f); btnEdit.Cursor = Cursors.Hand;

            // Onayla exists only for Pending accounts; it stays null otherwise, and each later use
            // checks for null first.
            Button btnApp = null;
            if (u.Status == "Pending")
            {
                btnApp = new Button();
                btnApp.Text = "Onayla"; btnApp.Size = new Size(76, 30);
                btnApp.FlatStyle = FlatStyle.Flat; btnApp.FlatAppearance.BorderSize = 0;
                btnApp.BackColor = colOk; btnApp.ForeColor = Color.White;
                btnApp.Font = new Font("Segoe UI Semibold", 9f); btnApp.Cursor = Cursors.Hand;
            }

            row.Controls.Add(btnDel);
            row.Controls.Add(btnEdit);
            if (btnApp != null) row.Controls.Add(btnApp);

            // Buttons are placed right to left with a 14 px right margin and 8 px gaps. For a 700
            // px row: Sil at 700 - 14 - 58 = 628, Düzenle at 628 - 8 - 80 = 540, Onayla at 540 - 8
            // - 76 = 456.
            row.Resize += delegate {
                int rx = row.Width - 14 - btnDel.Width;
                btnDel.Location = new Point(rx, 17);
                rx -= (8 + btnEdit.Width);
                btnEdit.Location = new Point(rx, 17);
                if (btnApp != null) { rx -= (8 + btnApp.Width); btnApp.Location = new Point(rx, 17); }
            };

            btnEdit.Click += delegate {
                // The list is reloaded only when the dialog reports a successful save; cancelling
                // or closing leaves it untouched.
                if (ShowUserEditDialog(u)) reload();
            };

            btnDel.Click += delegate {
                // Blocks deleting the signed-in account by a case-insensitive address match. When
                // authedUser is null the check is skipped.
                if (authedUser != null && email.Equals(authedUser.Email, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "Oturum açtığınız kendi hesabınızı silemezsiniz.",
                        "Kullanıcı Sil", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult r = MessageBox.Show(this, u.DisplayName + " (" + email + ") kullanıcısı silinecek. Emin misiniz?",
                    "Kullanıcı Sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
                // On failure the row stays and no log entry is written; logging and reload happen
                // only after Delete returns true.
                if (!Accounts.Delete(email)) { MessageBox.Show(this, Accounts.LastError, "Kullanıcı Sil", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                Log("Kullanıcı silindi: " + email + ".");
                reload();
            };

            if (btnApp != null)
            {
                btnApp.Click += delegate {
                    // Approve must succeed before anything is logged, mailed or reloaded; a
                    // failure stops at the warning box.
                    if (!Accounts.Approve(email)) { MessageBox.Show(this, Accounts.LastError, "Onayla", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    Log("Kullanıcı onaylandı: " + email + ".");
                    SendApprovalMail(this, email);   // kullanıcıya "hesabın onaylandı" maili
                    reload();
                };
            }

            return row;
        }

        /// <summary>
        /// Kullanıcı ekle/düzenle modali.
        /// isNew ise e-posta + şifre alanı açılır; düzenlemede e-posta salt okunur kalır.
        /// </summary>
        bool ShowUserEditDialog(AuthUser existing)
        {
            Color navy = Color.FromArgb(28, 48, 74), gold = Color.FromArgb(182, 136, 48), inputBorder = Color.FromArgb(221, 215, 204), danger = Color.FromArgb(200, 60, 60);
            // A null existing user means create mode. This switches the title, the dialog height,
            // the password field, the email field's editability and the save call.
            bool isNew = (existing == null);
            // Set to true only after a successful create or update. It is read after ShowDialog
            // returns, so closing by Cancel or the title bar yields false.
            bool saved = false;
            Form dlg = new Form();
            dlg.Text = isNew ? "Yeni Kullanıcı" : "Kullanıcıyı Düzenle";
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.ShowInTaskbar = false; dlg.ClientSize = new Size(470, isNew ? 462 : 416);
            dlg.BackColor = Color.White; dlg.Font = new Font("Segoe UI", 9.5f);
            // Any exception from copying the form icon is ignored, so the dialog opens with the
            // default icon.
            try { dlg.Icon = this.Icon; } catch { }

            Panel head = new Panel();
            head.Dock = DockStyle.Top; head.Height = 58; head.BackColor = navy;
            // Paints a 3 px gold strip along the header's bottom edge. In edit mode it also shows
            // the account's email under the title.
            head.Paint += delegate(object hs, PaintEventArgs he) {
                Graphics g = he.Graphics; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush b = new SolidBrush(gold)) g.FillRectangle(b, 0, head.Height - 3, head.Width, 3);
                using (Font f = new Font("Segoe UI Semibold", 13f)) TextRenderer.DrawText(g, isNew ? "Yeni Kullanıcı" : "Kullanıcıyı Düzenle", f, new Point(20, 9), Color.White, TextFormatFlags.NoPadding);
                if (!isNew) using (Font f2 = new Font("Segoe UI", 8.5f)) TextRenderer.DrawText(g, existing.Email, f2, new Point(20, 34), Color.FromArgb(200, 214, 236), TextFormatFlags.NoPadding);
            };
            Panel body = new Panel();
            body.Dock = DockStyle.Fill; body.BackColor = Color.White;

            int x = 22, w = 426, wHalf = 207, xRight = 241, yy = 14;
            // The helper places its label at the shared yy and its text box 19 px lower. Callers
            // must advance yy between rows; İsim and Soyisim share one row because yy is not
            // changed between them.
            Func<string, bool, int, int, string, TextBox> field = delegate(string caption, bool pw, int fx, int fw, string val) {
                Label l = new Label(); l.Text = caption; l.AutoSize = true; l.Location = new Point(fx, yy); l.ForeColor = navy; l.Font = new Font("Segoe UI Semibold", 9f); l.BackColor = Color.White; body.Controls.Add(l);
                TextBox t = new TextBox(); t.Location = new Point(fx, yy + 19); t.Width = fw; t.Font = new Font("Segoe UI", 10.5f); t.BorderStyle = BorderStyle.FixedSingle; t.UseSystemPasswordChar = pw; t.Text = (val ?? ""); body.Controls.Add(t);
                return t;
            };

            TextBox tbFirst = field("İsim",   false, x, wHalf, isNew ? "" : existing.FirstName);
            TextBox tbLast  = field("Soyisim", false, xRight, wHalf, isNew ? "" : existing.LastName);
            // Rows are 52 px apart. In create mode fields start at yy 14, 66, 118 and 170, and
            // Rol/Durum at 222; in edit mode Rol/Durum sit at 170.
            yy += 52;
            TextBox tbPhone = field("GSM (Cep Telefonu)", false, x, w, isNew ? "" : existing.Phone);
            yy += 52;
            TextBox tbEmail = field("E-posta Adresi", false, x, w, isNew ? "" : existing.Email);
            // When editing, the email is shown read-only and greyed, and the save handler takes it
            // from existing, never from this box.
            if (!isNew) { tbEmail.ReadOnly = true; tbEmail.BackColor = Color.FromArgb(244, 244, 244); }
            yy += 52;
            TextBox tbPass = null;
            // tbPass stays null when editing; the save validation guards its use with isNew.
            if (isNew) { tbPass = field("Şifre", true, x, w, ""); yy += 52; }

            Label lRole = new Label(); lRole.Text = "Rol"; lRole.AutoSize = true; lRole.Location = new Point(x, yy); lRole.ForeColor = navy; lRole.Font = new Font("Segoe UI Semibold", 9f); lRole.BackColor = Color.White; body.Controls.Add(lRole);
            ComboBox cmbRole = new ComboBox(); cmbRole.Location = new Point(x, yy + 19); cmbRole.Width = wHalf; cmbRole.DropDownStyle = ComboBoxStyle.DropDownList; cmbRole.Font = new Font("Segoe UI", 10.5f); cmbRole.FlatStyle = FlatStyle.Flat;
            cmbRole.Items.AddRange(new object[] { "Kullanıcı", "Yetkili", "Süper Admin" });
            // Edit mode preselects the combo entry matching AuthRoles.Display of the stored role;
            // new users default to Kullanıcı.
            cmbRole.SelectedItem = isNew ? "Kullanıcı" : AuthRoles.Display(existing.Role);
            body.Controls.Add(cmbRole);

            Label lStat = new Label(); lStat.Text = "Durum"; lStat.AutoSize = true; lStat.Location = new Point(xRight, yy); lStat.ForeColor = navy; lStat.Font = new Font("Segoe UI Semibold", 9f); lStat.BackColor = Color.White; body.Controls.Add(lStat);
            ComboBox cmbStat = new ComboBox(); cmbStat.Location = new Point(xRight, yy + 19); cmbStat.Width = wHalf; cmbStat.DropDownStyle = ComboBoxStyle.DropDownList; cmbStat.Font = new Font("Segoe UI", 10.5f); cmbStat.FlatStyle = FlatStyle.Flat;
            cmbStat.Items.AddRange(new object[] { "Aktif", "Beklemede", "Pasif" });
            // Uses the same mapping as the row label, so any status other than Active or Pending
            // preselects Pasif.
            cmbStat.SelectedItem = isNew ? "Aktif" : (existing.Status == "Active" ? "Aktif" : existing.Status == "Pending" ? "Beklemede" : "Pasif");
            body.Controls.Add(cmbStat);
            yy += 54;

            Label lMsg = new Label(); lMsg.AutoSize = false; lMsg.Location = new Point(x, yy); lMsg.Size = new Size(w, 18);
            lMsg.ForeColor = danger; lMsg.Font = new Font("Segoe UI Semibold", 8.75f); lMsg.BackColor = Color.White;
            body.Controls.Add(lMsg);

            Panel foot = new Panel();
            foot.Dock = DockStyle.Bottom; foot.Height = 54; foot.BackColor = Color.FromArgb(247, 245, 240);
            Button btnSave = new Button(); btnSave.Text = isNew ? "Oluştur" : "Kaydet"; btnSave.Size = new Size(130, 34); btnSave.Location = new Point(320, 10); btnSave.FlatStyle = FlatStyle.Flat; btnSave.FlatAppearance.BorderSize = 0; btnSave.BackColor = gold; btnSave.ForeColor = Color.White; btnSave.Font = new Font("Segoe UI Semibold", 10f); btnSave.Cursor = Cursors.Hand;
            Button btnCancel = new Button(); btnCancel.Text = "İptal"; btnCancel.Size = new Size(90, 34); btnCancel.Location = new Point(220, 10); btnCancel.FlatStyle = FlatStyle.Flat; btnCancel.FlatAppearance.BorderColor = inputBorder; btnCancel.BackColor = Color.White; btnCancel.ForeColor = navy; btnCancel.Font = new Font("Segoe UI", 10f); btnCancel.Cursor = Cursors.Hand;
            btnCancel.Click += delegate { dlg.Close(); };
            foot.Controls.Add(btnSave); foot.Controls.Add(btnCancel);

            // Turns the displayed Turkish status back into the stored value. Pasif, like anything
            // unmatched, becomes "Rejected".
            Func<string, string> statusFromDisplay = delegate(string d) {
                if (d == "Aktif") return "Active"; if (d == "Beklemede") return "Pending"; return "Rejected";
            };

            btnSave.Click += delegate {
                string fn = tbFirst.Text.Trim(), ln = tbLast.Text.Trim();
                // The phone is normalised by AuthStore.NormPhone before its length check, so the
                // 10-character minimum applies to the normalised form.
                string gsm = AuthStore.NormPhone(tbPhone.Text);
                string em = isNew ? tbEmail.Text.Trim() : existing.Email;
                // Checks run in order and stop at the first failure. Each failure writes its text
                // to lMsg and focuses the offending box, leaving the dialog open.
                if (fn.Length < 2) { lMsg.Text = "İsim girin."; tbFirst.Focus(); return; }
                if (ln.Length < 2) { lMsg.Text = "Soyisim girin."; tbLast.Focus(); return; }
                if (gsm.Length < 10) { lMsg.Text = "Geçerli bir GSM numarası girin."; tbPhone.Focus(); return; }
                if (isNew && !LooksLikeEmail(em)) { lMsg.Text = "Geçerli bir e-posta girin."; tbEmail.Focus(); return; }
                // Because of the && short-circuit, the null tbPass is never read in edit mode.
                if (isNew && tbPass.Text.Length < 8) { lMsg.Text = "Şifre en az 8 karakter olmalı."; tbPass.Focus(); return; }

                AuthRole role = AuthRoles.Parse((string)cmbRole.SelectedItem);
                string stat = statusFromDisplay((string)cmbStat.SelectedItem);

                if (isNew)
                {
                    AuthUser nu = new AuthUser();
                    nu.Email = em; nu.Role = role; nu.FirstName = fn; nu.LastName = ln; nu.Phone = gsm;
                    // Kvkk is set to true on every account created from this dialog.
                    nu.Kvkk = true;
                    // On failure, LastError goes into lMsg and the dialog stays open so the input
                    // can be corrected.
                    if (!Accounts.AdminCreate(nu, tbPass.Text, stat)) { lMsg.Text = Accounts.LastError; return; }
                    Log("Kullanıcı eklendi (admin): " + em + " (" + AuthRoles.Display(role) + ")."); saved = true;
                    dlg.Close();
                }
                else
                {
                    // The stored Gender is passed through unchanged, since the dialog has no field
                    // for it.
                    if (!Accounts.AdminUpdate(em, fn, ln, gsm, existing.Gender, role, stat)) { lMsg.Text = Accounts.LastError; return; }
                    Log("Kullanıcı güncellendi (admin): " + em + "."); saved = true;
                    dlg.Close();
                }
            };

            // Enter triggers save and Esc triggers cancel, the same as clicking the buttons.
            dlg.AcceptButton = btnSave; dlg.CancelButton = btnCancel;
            // The Fill panel is added first, so the Top and Bottom panels added after it claim
            // their edges before the body fills the space left.
            dlg.Controls.Add(body); dlg.Controls.Add(foot); dlg.Controls.Add(head);
            using (dlg) dlg.ShowDialog(this);
            return saved;
        }

        static void SetCue(TextBox tb, string cue)
        {
            // Any exception from the call is swallowed, so a failed cue never affects the form.
            Action apply = delegate { try { SendMessageCue(tb.Handle, 0x1501, 1, cue); } catch { } };
            // If the box has no handle yet, the call waits for HandleCreated instead of running
            // now.
            if (tb.IsHandleCreated) apply();
            else tb.HandleCreated += delegate { apply(); };
        }
    }
}
