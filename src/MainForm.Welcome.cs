/*
 * Builds the main window's sign-in prompt, its welcome page, and the password and profile-photo
 * dialogs, all from code-built WinForms controls with hand-painted parts. Each dialog is a modal
 * Form created in a using block and shown with ShowDialog(this). Its DialogResult decides what
 * happens next, usually a NavigateTo call with a page title. The shared authedUser field gates
 * most of this: the dialogs refuse to open without it, the welcome title and avatar read from it,
 * and the users tile appears only for its SuperAdmin role. EnterAfterLogin is the step after a
 * successful sign-in, and the welcome page re-fits its header strip and mascot whenever it is
 * resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Net.Security;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace ElmeZo
{
internal partial class MainForm : Form
{
    /// <summary>Oturum gerektiren özellikler için giriş uyarısı.</summary>
    private void ShowLoginRequired()
    {
        // navy and blue are the two ends of the header gradient, and blue is also the fill colour
        // of the primary button further down.
        Color navy = Color.FromArgb(21, 58, 102), blue = Color.FromArgb(21, 101, 192);
        using (Form dlg = new Form())
        {
            // The dialog has no system border or title bar, so the Paint handler below draws its
            // outline, and closing is left to the header ✕ button, the Kapat button and Escape.
            dlg.FormBorderStyle = FormBorderStyle.None;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ClientSize = new Size(524, 372); dlg.BackColor = Color.White; dlg.ShowInTaskbar = false;
            int W = dlg.ClientSize.Width;
            // The outline uses Width - 1 and Height - 1 because a one-pixel GDI+ rectangle covers
            // one pixel past the given size, which would push the right and bottom edges outside
            // the client area.
            dlg.Paint += delegate(object s, PaintEventArgs e)
            { using (Pen bp = new Pen(Color.FromArgb(214, 220, 229), 1f))
                e.Graphics.DrawRectangle(bp, 0, 0, dlg.ClientSize.Width - 1, dlg.ClientSize.Height - 1); };

            Panel header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.Transparent };
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // Angle 0 makes the gradient run left to right from navy to blue. The brush is
                // rebuilt on every paint from the header's current size, so the gradient always
                // spans the full strip.
                using (LinearGradientBrush gb = new LinearGradientBrush(new Rectangle(0, 0, header.Width, header.Height), navy, blue, 0f))
                    g.FillRectangle(gb, 0, 0, header.Width, header.Height);
                DrawBrandLockup(g, 22, header.Height / 2);
                // A thin semi-transparent white divider at x = 232, inset 16 px top and bottom,
                // separates the brand lockup from the title text drawn from x = 250.
                using (Pen sep = new Pen(Color.FromArgb(90, 255, 255, 255))) g.DrawLine(sep, 232, 16, 232, header.Height - 16);
                using (Font tf = new Font("Segoe UI Semibold", 15f))
                    TextRenderer.DrawText(g, "Oturum Gerekli", tf, new Rectangle(250, 0, header.Width - 300, header.Height), Color.White, TextFormatFlags.VerticalCenter);
            };
            // Docked right, this button takes the full 68 px header height at 50 px wide. Its
            // Cancel result closes the dialog without navigating.
            Button btnHeaderClose = new Button { Text = "✕", Dock = DockStyle.Right, Width = 50, FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent, ForeColor = Color.White, Font = new Font("Segoe UI", 11f), Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel };
            btnHeaderClose.FlatAppearance.BorderSize = 0; btnHeaderClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 255, 255, 255);
            header.Controls.Add(btnHeaderClose);

            // icon: soft circles + glossy lock
            Panel iconPan = new Panel { Size = new Size(134, 134), Location = new Point((W - 134) / 2, 84), BackColor = Color.Transparent };
            // The panel is centred horizontally, e.g. (524 - 134) / 2 = 195. It paints two
            // concentric filled circles, outlines the inner 107 px one and draws the lock inside
            // it.
            iconPan.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // The 133 px diameter keeps the outer circle inside the 134 px panel so its
                // anti-aliased edge is not clipped.
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(242, 247, 253))) g.FillEllipse(sb, 0, 0, 133, 133);
                using (SolidBrush sb2 = new SolidBrush(Color.FromArgb(228, 238, 251))) g.FillEllipse(sb2, 13, 13, 107, 107);
                using (Pen rp = new Pen(Color.FromArgb(206, 223, 246), 1.4f)) g.DrawEllipse(rp, 13, 13, 107, 107);
                DrawGlossyLock(g, new Rectangle(38, 34, 58, 64));
            };

            // The title label spans the full dialog width so MiddleCenter alignment centres the
            // text on the dialog.
            Label lb = new Label { Text = "Oturum Gerekli", Location = new Point(0, 224), Size = new Size(W, 30),
                Font = new Font("Segoe UI Semibold", 16f), ForeColor = navy, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
            // The message is inset 44 px on each side, giving a 524 - 88 = 436 px width and 44 px
            // of height for two wrapped lines.
            Label lb2 = new Label { Text = "Program özelliklerini kullanabilmek için lütfen oturum açınız.",
                Location = new Point(44, 256), Size = new Size(W - 88, 44),
                Font = new Font("Segoe UI", 10.5f), ForeColor = Color.FromArgb(96, 104, 118),
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };

            // Buttons
            Button btnGo = new Button { Size = new Size(230, 48), Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK, Font = new Font("Segoe UI Semibold", 11f) };
            // Primary action: blue fill with a lighter and a darker blue passed alongside and a
            // border width of 0. Its DialogResult OK is what leads to the sign-in page below.
            MakeFlatRoundButton(btnGo, 11, Color.White, blue,
                Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), blue, 0f,
                Color.White, "Yetkili Girişe Git  ›", (char)0xE77B, 17);

            Button btnClose = new Button { Size = new Size(132, 48), Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel, Font = new Font("Segoe UI", 10.5f) };
            // Secondary action: white fill with pale greys passed alongside, a 1.3 px grey border
            // and dark grey text. Its DialogResult is Cancel.
            MakeFlatRoundButton(btnClose, 11, Color.White, Color.White,
                Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245),
                Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103),
                "Kapat", (char)0xE711, 14);

            // The two buttons are centred as a pair. With 230 + 14 + 132 = 376 px in total, btnGo
            // starts at (524 - 376) / 2 = 74 and btnClose at 74 + 230 + 14 = 318.
            int spacing = 14, total = btnGo.Width + spacing + btnClose.Width;
            btnGo.Location    = new Point((W - total) / 2, 310);
            btnClose.Location = new Point(btnGo.Right + spacing, 310);

            // The header is docked to the top and takes the first 68 px, while every other control
            // is placed absolutely below it, from y = 84 down.
            dlg.Controls.AddRange(new Control[] { iconPan, lb, lb2, btnGo, btnClose, header });
            // Enter presses btnGo and Escape presses btnClose, so the keyboard gives the same
            // results as the two buttons.
            dlg.AcceptButton = btnGo; dlg.CancelButton = btnClose;

            // Only the OK result opens the sign-in page. ✕, Kapat and Escape all return Cancel and
            // just close the prompt.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                NavigateTo("Yetkili Giriş");
        }
    }

        // first name for the welcome title
        private string FirstNameOf()
        {
            // Without a signed-in user the name is empty, so the welcome title still builds, just
            // without a name.
            if (authedUser == null) return "";
            string fn = (authedUser.FirstName ?? "").Trim();
            if (fn.Length > 0) return fn;
            // Falls back to the first word of MyName, e.g. "First Last" gives "First". Because sp
            // must be above 0, a name with no space or with a leading space is returned whole.
            string nm = MyName();
            int sp = nm.IndexOf(' ');
            return sp > 0 ? nm.Substring(0, sp) : nm;
        }

        /// <summary>
        /// Runs after a successful sign-in. It re-enables the cloud sync timer if one exists,
        /// writes a "login" audit entry, then picks the first page. await Task.Delay(0) completes
        /// at once, so the rest runs straight on.
        /// </summary>
        private async void EnterAfterLogin()
        {
            // silent post-login auto-sync
            if (syncTimer != null) syncTimer.Enabled = true;     // re-enable cloud refresh after login
            await Task.Delay(0);
            LogAudit("login");
            // The exact, case-sensitive user name "Admin" goes to the admin page instead of the
            // welcome page. A failure there is swallowed, and the method returns either way.
            if (Accounts.CurrentUserName() == "Admin") { try { NavigateTo("Yönetici Girişi"); } catch { } return; }
            NavigateTo("Hoş Geldiniz");
        }

        // Welcome page: avatar + name, then quick-action tiles
        private Control MakeWelcomePage()
        {
            Color bg = Theme.Background;
            // W is the reference column width shared by the tiles, the action row, the subtitle
            // wrap and the mascot's left offset.
            int W = 720;                                                // layout width (tiles + header)
            // AutoScroll lets the stacked column scroll when it is taller than the page area.
            Panel root = new Panel { Dock = DockStyle.Fill, BackColor = bg, AutoScroll = true, Padding = new Padding(28, 22, 28, 22) };
            // A top-down, non-wrapping, auto-sizing flow panel stacks every section in one column
            // that grows with its contents.
            FlowLayoutPanel col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Margin = new Padding(0) };

            // ---- header: avatar | title + subtitle ----------------------
            int HWmin = 920;                                              // info strip min width (fills wide)
            // The header starts at HWmin = 920, wider than the 720 px tile column, and fitWide
            // widens it further on large windows.
            Panel header = new Panel { Width = HWmin, Height = 76, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 6) };
            Panel av = new Panel { Left = 0, Top = 8, Width = 60, Height = 60, BackColor = Color.Transparent };
            // The avatar photo is read from AvatarStore on every paint, so a saved or deleted
            // photo shows on the next repaint. With no user, null is passed for the photo.
            av.Paint += delegate(object s, PaintEventArgs e)
            { DrawAvatar(e.Graphics, 0, 0, 59, MyName(), MyPhone(), true, authedUser != null ? AvatarStore.Load(authedUser.Email) : null); };
            Label title = new Label { Left = 74, Top = 8, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 17f), ForeColor = Theme.Text, BackColor = Color.Transparent,
                Text = "Hoş geldin, " + FirstNameOf() + " 👋" };
            Label sub = new Label { Left = 76, Top = 44, AutoSize = true, MaximumSize = new Size(W - 90, 0),
                Font = new Font("Segoe UI", 10f), ForeColor = Theme.MutedText, BackColor = Color.Transparent,
                Text = "WELRETOR Security'nin tüm modüllerini aktif olarak kullanabilirsiniz." };
            // This second MaximumSize is the one in effect: 920 - 90 - 380 = 450 px. That keeps
            // the subtitle to one or two lines, clear of the right-hand side of the header.
            sub.MaximumSize = new Size(HWmin - 90 - 380, 0);               // wrap to 1–2 lines inside header
            Control sbar = MakeSessionButtons();
            // The session buttons are placed against the header's right edge at its initial 920 px
            // width. The right anchor keeps them there as fitWide widens the header.
            sbar.Location = new Point(header.Width - sbar.Width, 0);     // header is wider than content
            sbar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(av); header.Controls.Add(title); header.Controls.Add(sub); header.Controls.Add(sbar);

            col.Controls.Add(header);

            Panel sep = new Panel { Width = HWmin, Height = 1, BackColor = Theme.CardBorder, Margin = new Padding(0, 4, 0, 12) };
            col.Controls.Add(sep);

            // session info strip between header and quick access
            Control infoS = MakeSessionInfoStrip(HWmin);
            col.Controls.Add(infoS);

            // mascot, top-right (shown only when there's space; otherwise hidden)
            Control mascot = (RobotImage() != null) ? MakeMascot() : null;
            // The mascot is a direct child of root, not of the flowing column, so fitWide can
            // place it freely. BringToFront keeps it above the column.
            if (mascot != null) { root.Controls.Add(mascot); mascot.BringToFront(); }

            // fitWide stretches the header, separator and info strip to the visible width and
            // decides whether the mascot fits to the right of the tile column.
            Action fitWide = delegate
            {
                // The stretched width never goes below 920. For example, a 1200 px client area
                // minus 56 px of horizontal padding gives wd = 1144, while a 900 px area stays at
                // 920.
                int wd = Math.Max(HWmin, root.ClientSize.Width - root.Padding.Horizontal);
                header.Width = wd; sep.Width = wd; infoS.Width = wd; infoS.Invalidate();
                if (mascot != null)
                {
                    // The mascot starts 28 px to the right of the 720 px reference column. If
                    // col.Left is 0 and wd = 1144, then mLeft = 748 and avail = 396.
                    int mLeft = col.Left + W + 28;   // to the right of the reference column width
                    int avail = (col.Left + wd) - mLeft;
                    // At least 260 px of free space is needed. With avail = 396 the width is
                    // capped at 360 and centred, so Left = 748 + 18 = 766. With wd = 920, avail is
                    // 172 and the mascot is hidden.
                    if (avail >= 260)
                    {
                        mascot.Width = Math.Min(avail, 360);
                        mascot.Left = mLeft + (avail - mascot.Width) / 2;
                        // The mascot sits 4 px below the session info strip, offset by the
                        // column's own top position.
                        mascot.Top = col.Top + infoS.Bottom + 4;
                        mascot.Visible = true;
                    }
                    else mascot.Visible = false;
                }
            };
            // Layout is refreshed both when the handle is created and on every resize, so the
            // first display is already fitted before any resize happens.
            root.Resize += delegate { fitWide(); };
            root.HandleCreated += delegate { fitWide(); };

            // ---- quick access -------------------------------------------
            Label qLabel = new Label { AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Theme.MutedText,
                BackColor = Color.Transparent, Text = "NELER YAPABİLİRSİNİZ", Margin = new Padding(2, 0, 0, 10) };
            col.Controls.Add(qLabel);

            // Each tile passes a numbered icon. The glyph is only drawn when that icon is missing.
            col.Controls.Add(WelcomeCard(W, (char)0xE896, "Kurulum ve Güncelleme", "Cynotix Hızlı Teklif'i güncelleyin, temiz kurun ve Android uygulamasını indirin.",
                delegate { NavigateTo("Kurulum ve Güncelleme"); }, 2));
            col.Controls.Add(WelcomeCard(W, (char)0xE713, "Bakım ve Optimizasyon", "Sistem bakımı, hız, disk ve performans kontrollerini tek yerden yapın.",
                delegate { NavigateTo("Bakım ve Optimizasyon"); }, 5));
            col.Controls.Add(WelcomeCard(W, (char)0xE83D, "Sistem Kontrolleri", "Güvenlik, ağ, port ve kaynak kullanımı durumunu denetleyin.",
                delegate { NavigateTo("Sistem Kontrolleri"); }, 4));
            col.Controls.Add(WelcomeCard(W, (char)0xE8BD, "Sohbet", "Kayıtlı kullanıcılarla uçtan uca şifreli, sunucuda saklanmayan mesajlaşma.",
                delegate { NavigateTo("Sohbet"); }, 13));
            // The users tile is added only when the signed-in user's role is SuperAdmin, checked
            // at the moment the page is built.
            if (authedUser != null && authedUser.Role == AuthRole.SuperAdmin)
                col.Controls.Add(WelcomeCard(W, (char)0xE716, "Kullanıcılar", "Süper Admin olarak kullanıcı ekleyin, düzenleyin ve talepleri onaylayın.",
                    delegate { NavigateTo("Kullanıcılar"); }, 7));
            // The remaining account tiles open dialogs directly instead of navigating to another
            // page.
            col.Controls.Add(WelcomeCard(W, (char)0xE77B, "Kullanıcı Bilgileri", "İsim, soyisim ve telefon bilgilerinizi görüntüleyin ve düzenleyin.",
                delegate { ShowUserInfo(); }, 9));
            // Without a signed-in user this tile does nothing when clicked.
            col.Controls.Add(WelcomeCard(W, (char)0xE8D7, "Google Authenticator İşlemleri", "Authenticator anahtarınızı görüntüleyin veya sıfırlayın.",
                delegate { if (authedUser != null) ShowAccountSettings(authedUser); }, 16));
            col.Controls.Add(WelcomeCard(W, (char)0xE72E, "Şifre İşlemleri", "Giriş şifrenizi güvenli şekilde değiştirin.",
                delegate { ShowChangePassword(); }, 8));
            col.Controls.Add(WelcomeCard(W, (char)0xE722, "Profil Fotoğrafı", "Profil fotoğrafı yükleyin, değiştirin veya silin.",
                delegate { ShowProfilePhoto(); }, 24));
            col.Controls.Add(WelcomeCard(W, (char)0xE72D, "Arkadaşına Öner", "WELRETOR Security'yi bir arkadaşınıza önerin.",
                delegate { ShowRecommend(); }, 10));

            // ---- kolaylık butonları --------------------------------------
            Panel actRow = new Panel { Width = W, Height = 52, BackColor = Color.Transparent, Margin = new Padding(0, 12, 0, 6) };
            // TabStop is off for both convenience buttons, so keyboard focus skips them.
            Button goHome = new Button { Text = "Ana Sayfaya Git", Left = 0, Top = 6, Width = 160, Height = 40,
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Primary, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10.5f), Cursor = Cursors.Hand, TabStop = false };
            goHome.FlatAppearance.BorderSize = 0; goHome.Click += delegate { NavigateTo("Ana Sayfa"); };
            Button openChat = new Button { Text = "Sohbeti Aç", Left = 170, Top = 6, Width = 140, Height = 40,
                FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10.5f), Cursor = Cursors.Hand, TabStop = false };
            openChat.FlatAppearance.BorderColor = Theme.CardBorder; openChat.Click += delegate { NavigateTo("Sohbet"); };
            actRow.Controls.Add(goHome); actRow.Controls.Add(openChat);
            col.Controls.Add(actRow);

            root.Controls.Add(col);
            // The scroll reset is queued with BeginInvoke so it runs after the work of handle
            // creation, and the page opens scrolled to the top. Any failure there is swallowed.
            root.HandleCreated += delegate(object s, EventArgs e) { root.BeginInvoke((Action)delegate { try { root.AutoScrollPosition = Point.Empty; } catch { } }); };
            return root;
        }

        /// <summary>
        /// Builds one clickable rounded tile. It is painted by hand with a hover highlight, shows
        /// an icon image or a font glyph, and has a title and a wrapped description.
        /// </summary>
        private Panel WelcomeCard(int w, char glyph, string title, string desc, Action onClick, int iconNum = 0)
        {
            Panel p = new Panel { Width = w, Height = 64, Margin = new Padding(0, 0, 0, 10),
                BackColor = Color.Transparent, Cursor = Cursors.Hand };
            // The hover background mixes 10% of the primary colour into the card colour.
            Color hoverBg = Theme.Mix(Theme.Card, Theme.Primary, 0.10f);
            Image icn = iconNum > 0 ? TileIconRes(iconNum) : null;
            // A one-element array holds the hover flag shared by the paint handler and the mouse
            // handlers.
            bool[] hov = { false };
            p.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // The rounded rectangle is built from four 10 px corner arcs. The right and bottom
                // arcs are pulled in by 1 px so the border stays inside the panel.
                int rad = 10;
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddArc(0, 0, rad, rad, 180, 90);
                    path.AddArc(p.Width - rad - 1, 0, rad, rad, 270, 90);
                    path.AddArc(p.Width - rad - 1, p.Height - rad - 1, rad, rad, 0, 90);
                    path.AddArc(0, p.Height - rad - 1, rad, rad, 90, 90);
                    path.CloseFigure();
                    using (SolidBrush br = new SolidBrush(hov[0] ? hoverBg : Theme.Card))
                        g.FillPath(br, path);
                    using (Pen pen = new Pen(Theme.CardBorder, 1f))
                        g.DrawPath(pen, path);
                }
                // The icon is centred vertically at (64 - 32) / 2 = 16. Without an icon image, a
                // glyph from the Segoe MDL2 Assets font is drawn at a fixed position.
                if (icn != null) { int ix = 14, iy = (p.Height - 32) / 2; g.DrawImage(icn, new Rectangle(ix, iy, 32, 32)); }
                else
                    using (Font f = new Font("Segoe MDL2 Assets", 14f))
                    using (SolidBrush b = new SolidBrush(Theme.Primary))
                        g.DrawString(glyph.ToString(), f, b, 16, 19);
            };

            Label t = new Label { Left = 54, Top = 12, AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Theme.Text, BackColor = Color.Transparent,
                Text = title };
            // The description wraps at w - 100, which is 620 px for a 720 px tile.
            Label dsc = new Label { Left = 54, Top = 33, AutoSize = true, MaximumSize = new Size(w - 100, 0),
                Font = new Font("Segoe UI", 8.7f), ForeColor = Theme.MutedText, BackColor = Color.Transparent,
                Text = desc };
            p.Controls.Add(t); p.Controls.Add(dsc);

            EventHandler enter = delegate { hov[0] = true; p.Invalidate(); };
            EventHandler leave = delegate { hov[0] = false; p.Invalidate(); };
            EventHandler click = delegate { if (onClick != null) onClick(); };
            Control[] all = { p, t, dsc };
            // Hover and click handlers go on the panel and both labels, so the tile highlights and
            // responds even when the pointer is over the text.
            foreach (Control c in all) { c.MouseEnter += enter; c.MouseLeave += leave; c.Click += click; }
            return p;
        }

        // ------- account / profile features ---------------------------
        private void ShowChangePassword()
        {
            // Without a signed-in user, an information box is shown and no dialog opens.
            if (authedUser == null) { MessageBox.Show(this, "Önce Yetkili Giriş yapmalısınız.", "Şifre İşlemleri", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (Form dlg = new Form())
            {
                dlg.Text = "Şifre İşlemleri"; dlg.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.ClientSize = new Size(400, 262); dlg.BackColor = Color.White;
                Label lb = new Label { Text = "Giriş şifrenizi değiştirin", Location = new Point(18, 16), AutoSize = true,
                    Font = new Font("Segoe UI Semibold", 11f), ForeColor = Color.FromArgb(30, 38, 55) };
                // mk adds a caption label at y and a masked text box 20 px below it, then returns
                // the box. The fields are stacked 52 px apart.
                Func<string, int, TextBox> mk = delegate(string cap, int y)
                {
                    Label l = new Label { Text = cap, Location = new Point(20, y), AutoSize = true, Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(90, 95, 105) };
                    TextBox t = new TextBox { Location = new Point(20, y + 20), Width = 360, Font = new Font("Segoe UI", 10.5f), UseSystemPasswordChar = true };
                    dlg.Controls.Add(l); dlg.Controls.Add(t); return t;
                };
                TextBox tbOld = mk("Mevcut şifre", 48), tbNew = mk("Yeni şifre", 100), tbNew2 = mk("Yeni şifre (tekrar)", 152);
                Label msg = new Label { Location = new Point(20, 204), Size = new Size(360, 18), Font = new Font("Segoe UI", 8.5f), ForeColor = Color.FromArgb(200, 60, 60) };
                Button btnOk = new Button { Text = "Kaydet", Location = new Point(212, 224), Size = new Size(84, 30), FlatStyle = FlatStyle.Flat, BackColor = Theme.Primary, ForeColor = Color.White };
                btnOk.FlatAppearance.BorderSize = 0;
                Button btnCancel = new Button { Text = "İptal", DialogResult = DialogResult.Cancel, Location = new Point(304, 224), Size = new Size(76, 30), FlatStyle = FlatStyle.Flat };
                // btnOk has no DialogResult, so the dialog stays open until every check passes and
                // the handler sets DialogResult itself.
                btnOk.Click += delegate
                {
                    msg.Text = "";
                    // Checks run in order: new password of at least 8 characters, then both new
                    // entries equal, and only then the current password through
                    // Accounts.ChangePassword.
                    if (tbNew.Text.Length < 8) { msg.Text = "Yeni şifre en az 8 karakter olmalı."; return; }
                    if (tbNew.Text != tbNew2.Text) { msg.Text = "Yeni şifreler eşleşmiyor."; return; }
                    if (!Accounts.ChangePassword(authedUser.Email, tbOld.Text, tbNew.Text))
                    {
                        // If Accounts.LastError matches the "badpw" message, a fixed Turkish
                        // wrong-password text is shown. Any other error is shown as it comes. The
                        // current-password box is then selected for retyping.
                        msg.Text = Accounts.LastError == Accounts.Message("badpw") ? "Mevcut şifre hatalı." : Accounts.LastError;
                        tbOld.SelectAll(); tbOld.Focus(); return;
                    }
                    // Setting DialogResult closes the modal dialog with OK, which leads to the log
                    // entry and the success message below.
                    dlg.DialogResult = DialogResult.OK;
                };
                dlg.Controls.AddRange(new Control[] { lb, msg, btnOk, btnCancel });
                dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
                // The theme is applied only after every control has been added to the dialog.
                Theme.AutoTheme(dlg);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Log("Giriş şifresi değiştirildi: " + authedUser.Email + ".");
                    MessageBox.Show(this, "Şifreniz başarıyla güncellendi.", "Şifre İşlemleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Shows the current avatar in a dialog with upload and delete actions. Afterwards the
        /// welcome page is rebuilt so its header avatar matches the stored photo.
        /// </summary>
        private void ShowProfilePhoto()
        {
            if (authedUser == null) { MessageBox.Show(this, "Önce Yetkili Giriş yapmalısınız.", "Profil Fotoğrafı", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using (Form dlg = new Form())
            {
                dlg.Text = "Profil Fotoğrafı"; dlg.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent; dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.ClientSize = new Size(340, 300); dlg.BackColor = Color.White;

                Panel preview = new Panel { Location = new Point(110, 24), Size = new Size(120, 120), BackColor = Color.Transparent };
                // The preview reloads the photo from AvatarStore on every paint, so invalidating
                // it is enough to show a new or deleted image.
                preview.Paint += delegate(object s, PaintEventArgs e)
                { DrawAvatar(e.Graphics, 0, 0, 118, MyName(), MyPhone(), false, AvatarStore.Load(authedUser.Email)); };

                Label lb = new Label { Text = "JPG / PNG bir görsel seçin. Görsel kare olarak kırpılır.",
                    Location = new Point(20, 158), Size = new Size(300, 34), Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(120, 125, 135), TextAlign = ContentAlignment.TopCenter };

                Button btnUp = new Button { Text = "Yükle / Değiştir", Location = new Point(20, 200), Size = new Size(300, 34),
                    FlatStyle = FlatStyle.Flat, BackColor = Theme.Primary, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand };
                btnUp.FlatAppearance.BorderSize = 0;
                btnUp.Click += delegate
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        // The filter limits the list to common image types by default, but the
                        // "all files" entry lets any file through, so success depends on
                        // AvatarStore.Save returning true.
                        ofd.Title = "Profil fotoğrafı seçin"; ofd.Filter = "Görseller|*.jpg;*.jpeg;*.png;*.bmp|Tüm dosyalar|*.*";
                        if (ofd.ShowDialog(dlg) == DialogResult.OK)
                        {
                            // The preview is repainted and a log entry is written only when the
                            // save succeeds. Otherwise a warning is shown and the old photo stays.
                            if (AvatarStore.Save(authedUser.Email, ofd.FileName)) { preview.Invalidate(); Log("Profil fotoğrafı güncellendi: " + authedUser.Email + "."); }
                            else MessageBox.Show(dlg, "Görsel kaydedilemedi.", "Profil Fotoğrafı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                };
                Button btnDel = new Button { Text = "Fotoğrafı Sil", Location = new Point(20, 240), Size = new Size(146, 32),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(170, 60, 60), Font = new Font("Segoe UI", 9.5f), Cursor = Cursors.Hand };
                btnDel.FlatAppearance.BorderColor = Color.FromArgb(220, 190, 190);
                // Delete is not checked for success; the preview simply repaints from whatever the
                // store now holds.
                btnDel.Click += delegate { AvatarStore.Delete(authedUser.Email); preview.Invalidate(); };
                // Kapat returns OK, but the result is not read, so every way of closing leads to
                // the same refresh.
                Button btnClose = new Button { Text = "Kapat", DialogResult = DialogResult.OK, Location = new Point(174, 240), Size = new Size(146, 32), FlatStyle = FlatStyle.Flat };

                dlg.Controls.AddRange(new Control[] { preview, lb, btnUp, btnDel, btnClose });
                dlg.AcceptButton = btnClose;
                Theme.AutoTheme(dlg);
                dlg.ShowDialog(this);
            }
            // This runs after the dialog closes, however it was closed, and always lands on the
            // welcome page.
            try { NavigateTo("Hoş Geldiniz"); } catch { }   // refresh avatar on current page
        }
    }
}
