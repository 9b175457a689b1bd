/*
 * Builds the sign-in page as a tree of Windows Forms controls, plus several modal dialogs used
 * around it. Paint, click and input handlers are closures that share local state: the current
 * step, the user of the accepted login, and that login's result, each held in a one-element
 * array so every delegate sees the same value. The action button and the code boxes are handled by
 * SignInHandlers (MainForm.SignInHandlers.cs): Accounts.Login with the e-mail and password, then Accounts.Verify with the
 * six-digit authenticator code, which opens the session. The other dialogs each
 * build their own controls, run modally, and return a result after closing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Returns the root panel of the sign-in page. The card, the form panel and every row are
        /// built in this one method. Layout comes from Dock = Top stacking and from Resize
        /// handlers, so most positions are only known after the first layout pass.
        /// </summary>
        private Control MakeAuthPage()
        {
            Color navy = Color.FromArgb(28, 48, 74), gold = Color.FromArgb(182, 136, 48), goldDark = Color.FromArgb(150, 110, 40);
            Color cream = Color.FromArgb(246, 241, 232), bord = Color.FromArgb(221, 215, 204);
            Color mutedC = Color.FromArgb(124, 126, 132), okGreen = Color.FromArgb(22, 150, 90), errRed = Color.FromArgb(200, 60, 60);
            Image bgImg = null;
            // The embedded resource stream is disposed when the using block ends, but
            // Image.FromStream needs its stream to stay open for the image's lifetime, so the
            // bytes from ReadAll are wrapped in a MemoryStream that outlives it. Any failure is
            // swallowed and bgImg stays null, and then Paint skips the background.
            try { using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("ElmeZo.bg_welretor.png")) { if (s != null) bgImg = Image.FromStream(new MemoryStream(ReadAll(s))); } } catch { }

            // Declared as null first so the Paint delegate below can capture it. It is assigned
            // further down and only invoked when painting or mouse events run, which happens after
            // this method returns.
            Func<Rectangle> gearRect = null;
            // Remembers the last hover state so MouseMove changes the cursor and repaints only
            // when the pointer crosses the gear's edge, not on every move.
            bool gearHover = false;
            Panel page = new Panel { BackColor = Color.FromArgb(250, 247, 242) };
            page.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (bgImg != null)
                {
                    RectangleF dr = FitCover(bgImg.Width, bgImg.Height, page.ClientRectangle);
                    // Drawing is skipped when FitCover yields a rectangle under one pixel wide or
                    // high, for example while the page is collapsed to zero size.
                    if (dr.Width > 1 && dr.Height > 1) g.DrawImage(bgImg, dr.X, dr.Y, dr.Width, dr.Height);
                }
                // A white fill at alpha 28 of 255 over the whole client area slightly lightens the
                // background image before the gear and lines are drawn on top.
                using (SolidBrush veil = new SolidBrush(Color.FromArgb(28, 255, 255, 255))) g.FillRectangle(veil, page.ClientRectangle);
                DrawGear(g, gearRect(), 176, gold);
                {
                    const int HeadLabelW = 132, LineGap = 22, LineT = 3;
                    float mid = gearRect().Top + gearRect().Height / 2f;
                    // The header line ends 22 px left of a 132 px label centred under the gear.
                    // With the gear at Left 700 and Width 176, inLeft = 700 + (176 - 132) / 2 - 22
                    // = 700, so the line runs from x 56 to 700 at the gear's vertical middle.
                    float inLeft = gearRect().Left + (gearRect().Width - HeadLabelW) / 2f - LineGap;
                    using (Pen penHead = new Pen(gold) { Width = LineT, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(penHead, 56, mid, inLeft, mid);
                    }
                }
                {
                    const int DevedorLabelW = 136, LineGap = 22, LineT = 3;
                    // The footer line sits 48 px above the bottom edge.
                    float mid = page.ClientRectangle.Bottom - 36 - 12;
                    // Starts 22 px right of a 136 px label centred on the gear's horizontal
                    // centre. With Left 700 and Width 176: 700 + (176 + 136) / 2 + 22 = 878, and
                    // the line then runs to 56 px short of the right edge.
                    float inRight = gearRect().Left + (gearRect().Width + DevedorLabelW) / 2f + LineGap;
                    using (Pen penFoot = new Pen(gold) { Width = LineT, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(penFoot, inRight, mid, page.ClientRectangle.Right - 56, mid);
                    }
                }
            };
            // Recomputed from the current client size on every call, so the gear follows resizes
            // without stored state. On a 1200x800 client it gives X = 1200 - 308 = 892, Y =
            // max(28, (800 - 588) / 2 - 34) + 8 = 80, width 176, and height = min(136, max(112,
            // 1200 / 6)) = 136. The 588 matches the card height.
            gearRect = delegate { return new Rectangle(page.ClientRectangle.Right - 88 - 220, Math.Max(28, (page.ClientRectangle.Height - 588) / 2 - 34) + 8, 176, Math.Min(136, Math.Max(112, page.ClientRectangle.Width / 6))); };
            page.MouseMove += delegate (object s, MouseEventArgs e)
            {
                bool hot = gearRect().Contains(e.Location);
                // Only the gear rectangle is invalidated, so a hover change does not repaint the
                // whole background image.
                if (hot != gearHover) { gearHover = hot; page.Cursor = hot ? Cursors.Hand : Cursors.Default; page.Invalidate(gearRect()); }
            };
            // A click anywhere inside the gear's rectangle opens ShowAdminTempMenu. Clicks
            // elsewhere on the page are ignored.
            page.MouseClick += delegate (object s, MouseEventArgs e) { if (gearRect().Contains(e.Location)) ShowAdminTempMenu(); };

            CardPanel card = new CardPanel { Width = 520, Height = 588, Radius = 18, Fill = Color.White, Border = bord };
            // The card's position is set only in this handler, so it stays at its default location
            // until the page first resizes. It is centred horizontally and placed vertically at
            // max(28, (H - 588) / 2) + 18, so on very short pages it never rises above y 46.
            page.Resize += delegate { card.Left = (page.ClientRectangle.Width - card.Width) / 2; card.Top = Math.Max(28, (page.ClientRectangle.Height - card.Height) / 2) + 18; };

            Panel deco = new Panel { Dock = DockStyle.Right, Width = 346, BackColor = cream };
            deco.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                int cx = deco.Width / 2, cy = deco.Height / 2;
                // Draws faint rings at radii 72, 128, 184, 240 and 296, stepping by 56 up to 300,
                // all around the panel centre. A stronger ring of radius 300 is drawn next.
                using (Pen r1 = new Pen(Color.FromArgb(48, 176, 136, 48), 1f)) for (int rr = 72; rr <= 300; rr += 56) g.DrawEllipse(r1, cx - rr, cy - rr, rr * 2, rr * 2);
                using (Pen r2 = new Pen(Color.FromArgb(170, 182, 136, 48), 1.8f)) g.DrawEllipse(r2, cx - 300, cy - 300, 600, 600);
                Rectangle cardR = new Rectangle(cx - 176, cy - 126, 352, 252);
                using (GraphicsPath path = RR(cardR, 16)) { using (Brush b = new SolidBrush(Color.White)) g.FillPath(b, path); using (Pen p = new Pen(bord)) g.DrawPath(p, path); }
                using (Font f = new Font("Segoe UI", 26f, FontStyle.Bold)) using (SolidBrush b = new SolidBrush(navy)) g.DrawString("WELRETOR", f, b, cardR.Left, cy - 74);
                using (Font f = new Font("Segoe UI", 12f)) using (SolidBrush b = new SolidBrush(gold)) g.DrawString("SECURITY", f, b, cardR.Left + 3, cy - 24);
                using (Pen p = new Pen(gold, 1.2f)) g.DrawLine(p, cardR.Left, cy + 16, cardR.Left + 132, cy + 16);
                Font f1 = new Font("Segoe UI", 10f); SolidBrush tb1 = new SolidBrush(Color.FromArgb(60, 68, 82));
                g.DrawString("Endüstri Otomasyonu", f1, tb1, cardR.Left, cy + 30);
                g.DrawString("Servis ve Tamir Uygulamaları", f1, tb1, cardR.Left, cy + 54);
                Rectangle badgeR = new Rectangle(cx - 158, cy + 92, 316, 46);
                using (GraphicsPath path = RR(badgeR, 10)) { using (Brush b = new SolidBrush(Color.White)) g.FillPath(b, path); using (Pen p = new Pen(Color.FromArgb(190, 200, 212))) g.DrawPath(p, path); }
                Font f2 = new Font("Segoe UI Semibold", 8.6f);
                // The first line's width is measured so the gold phrase on the same line starts
                // exactly where the navy text ends.
                SizeF sz1 = g.MeasureString("Beyaz eşya, AC ve", f2);
                SolidBrush tNavy = new SolidBrush(navy), tGold = new SolidBrush(gold);
                float bx = badgeR.Left + 10;
                g.DrawString("Beyaz eşya, AC ve", f2, tNavy, bx, badgeR.Top + 3);
                g.DrawString("dikey servisler", f2, tGold, bx + sz1.Width, badgeR.Top + 3);
                g.DrawString("ve zahmetleri beraber çekeriz", f2, tNavy, bx, badgeR.Top + 24);
                f1.Dispose(); tb1.Dispose(); f2.Dispose(); tNavy.Dispose(); tGold.Dispose();
            };

            Panel form = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(44, 26, 44, 18) };

            PictureBox logo = new PictureBox { Dock = DockStyle.Top, Height = 92, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            // Loads the logo with the same copy-to-memory pattern as the background. On failure
            // the PictureBox is simply left empty.
            try { using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("ElmeZo.logo_welretor.png")) { if (s != null) logo.Image = Image.FromStream(new MemoryStream(ReadAll(s))); } } catch { }
            Label t1 = new Label { Dock = DockStyle.Top, Height = 34, Text = "Yetkili Giriş", Font = new Font("Segoe UI Semibold", 17f), ForeColor = navy, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            Label t2 = new Label { Dock = DockStyle.Top, Height = 22, Text = "Hesabınıza güvenli şekilde erişin.", Font = new Font("Segoe UI", 9.5f), ForeColor = mutedC, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };

            // Holds the current step number, 1 to 3. The stepper's Paint reads step[0] every time,
            // so a change to the step only shows after the stepper repaints.
            int[] step = { 1 };
            Panel steps = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 10) };
            steps.Paint += delegate (object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // Three circles spaced 92 px apart are centred in the panel: the span is 184, so
                // left = cx - 92. On a 432 px wide panel the centres fall at x 124, 216 and 308.
                Panel p = (Panel)s; int total = 3, cx = p.Width / 2, cy = 22, gap = 92, width = (total - 1) * gap, left = cx - width / 2;
                // A connector turns gold once the step after it has been reached (i + 1 < step).
                // Each segment stops 15 px short of both centres so it does not overlap the 30 px
                // circles.
                for (int i = 0; i < total; i++) { int x = left + gap * i; if (i < total - 1) using (Pen pl = new Pen(i + 1 < step[0] ? gold : Color.FromArgb(210, 214, 222), 2f)) g.DrawLine(pl, x + 15, cy, x + gap - 15, cy); }
                for (int i = 0; i < total; i++)
                {
                    // Steps before the current one count as done and the current one as active.
                    // Both are filled gold with white numbers, while later steps get a white fill,
                    // a grey outline and grey numbers.
                    int n = i + 1, x = left + gap * i; bool done = n < step[0], active = n == step[0];
                    using (SolidBrush br = new SolidBrush(done || active ? gold : Color.White)) g.FillEllipse(br, x - 15, cy - 15, 30, 30);
                    if (!(done || active)) using (Pen pe = new Pen(Color.FromArgb(205, 209, 218), 1.6f)) g.DrawEllipse(pe, x - 15, cy - 15, 30, 30);
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        using (SolidBrush tc = new SolidBrush(done || active ? Color.White : Color.FromArgb(150, 156, 166)))
                        using (Font nf = new Font("Segoe UI Semibold", 10f)) g.DrawString(n.ToString(), nf, tc, new RectangleF(x - 15, cy - 15, 30, 30), sf);
                }
            };

            TextBox emailBox, passBox;
            // Builds one 44 px input row: an icon glyph at x 12, a borderless text box at x 52
            // that is 338 px wide, and a 2 px underline below it. The text box is handed back
            // through outBox[0] so the caller can wire it after the row is built.
            Control RowPair(char icon, bool secret, string val, TextBox[] outBox)
            {
                Panel row = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(0, 3, 0, 3), BackColor = Color.Transparent };
                Panel box = new RoundSurface { Dock = DockStyle.Fill, Fill = Color.White, Border = Color.FromArgb(205, 211, 220), Radius = 11 };
                Label ic = new Label { Text = new string(icon, 1), Font = new Font("Segoe MDL2 Assets", 9.5f), Size = new Size(36, 36), Location = new Point(12, 8), ForeColor = gold, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
                RoundedTextBox tb2 = new RoundedTextBox { Location = new Point(52, 11), Width = 338, Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.None, UseSystemPasswordChar = secret, Text = val, BackColor = Color.White };
                Panel underline = new Panel { Location = new Point(52, 36), Width = 338, Height = 2, BackColor = Color.FromArgb(200, 210, 226) };
                // The underline and the text box's own focus mark turn gold on focus and return to
                // grey on blur. This is what shows which field is active.
                tb2.Enter += delegate { tb2.MarkFocus(gold); underline.BackColor = gold; };
                tb2.Leave += delegate { tb2.MarkBlur(); underline.BackColor = Color.FromArgb(200, 210, 226); };
                box.Controls.Add(underline); box.Controls.Add(tb2); box.Controls.Add(ic);
                // Only password rows get the eye button. Each click flips UseSystemPasswordChar,
                // so the text alternates between masked and plain.
                if (secret)
                {
                    Button eye = new Button { Size = new Size(28, 24), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = Color.Transparent, Font = new Font("Segoe MDL2 Assets", 9f), ForeColor = Color.FromArgb(100, 108, 120), Text = "" };
                    eye.FlatAppearance.BorderSize = 0; eye.FlatAppearance.MouseOverBackColor = Color.Transparent; eye.FlatAppearance.MouseDownBackColor = Color.Transparent;
                    eye.Click += delegate { tb2.UseSystemPasswordChar = !tb2.UseSystemPasswordChar; eye.Text = tb2.UseSystemPasswordChar ? "" : ""; };
                    box.Controls.Add(eye);
                    // The box is docked to fill, so its width is only known after layout. The eye
                    // button is therefore re-anchored 46 px from the right edge on every resize.
                    box.Resize += delegate { eye.Location = new Point(box.Width - 46, 11); };
                }
                row.Controls.Add(box);
                outBox[0] = tb2;
                return row;
            }

            Panel actBtn = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.Transparent, Cursor = Cursors.Hand, Margin = new Padding(0, 6, 0, 0) };
            // The caption is read from actText[0] each time the button paints. The button is a
            // Panel painted with a rounded horizontal gradient rather than a real Button.
            string[] actText = new string[] { "Devam Et   →" };
            actBtn.Paint += delegate (object s, PaintEventArgs e)
            {
                Panel p = (Panel)s; Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath gp = RR(new Rectangle(0, 0, p.Width - 1, p.Height - 1), 10)) using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, p.Width, p.Height), Color.FromArgb(136, 180, 216), Color.FromArgb(93, 143, 196), LinearGradientMode.Horizontal)) g.FillPath(b, gp);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (Font af = new Font("Segoe UI Semibold", 10.8f))
                    g.DrawString(actText[0], af, Brushes.White, new RectangleF(0, 0, p.Width, p.Height), sf);
            };

            // A shared status line for the whole page: validation and login errors are shown in
            // red, neutral notices in the muted colour, and every attempt clears it first.
            Label msg = new Label { Dock = DockStyle.Top, Height = 22, Text = "", Font = new Font("Segoe UI Semibold", 9f), ForeColor = errRed, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };

            LinkLabel showAuthKey = new LinkLabel
            {
                Dock = DockStyle.Top,
                Height = 24,
                Text = "Google Authenticator anahtarını göster / kur",
                Font = new Font("Segoe UI", 8.75f),
                LinkColor = gold,
                ActiveLinkColor = goldDark,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            showAuthKey.Click += delegate { ShowAuthKeyFlow(); };

            // The step 1 container is 168 px tall. It grows to 192 px when the row for clearing a
            // saved session is visible.
            Panel s1 = new Panel { Dock = DockStyle.Top, Height = 168, BackColor = Color.Transparent };
            TextBox[] emailBoxOut = new TextBox[1], passBoxOut = new TextBox[1];

            Label lbE = new Label { Dock = DockStyle.Top, Height = 20, Text = "E-posta Adresi", Font = new Font("Segoe UI Semibold", 9f), ForeColor = navy, BackColor = Color.Transparent };
            Control rowE = RowPair('\uE715', false, "", emailBoxOut);
            Panel lpadE = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = Color.Transparent };
            Label lbP = new Label { Dock = DockStyle.Top, Height = 20, Text = "Şifre", Font = new Font("Segoe UI Semibold", 9f), ForeColor = navy, BackColor = Color.Transparent };
            Control rowP = RowPair('\uE72E', true, "", passBoxOut);

            Panel remRow = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 0) };
            CheckBox chk = new CheckBox { Text = "Bu cihazı hatırla", AutoSize = true, Location = new Point(0, 4), ForeColor = navy, BackColor = Color.Transparent, Font = new Font("Segoe UI", 9f), Checked = true };
            LinkLabel createUserLink = new LinkLabel { Text = "Kullanıcı Oluştur", AutoSize = true, Font = new Font("Segoe UI Semibold", 9f), LinkColor = gold, ActiveLinkColor = goldDark, BackColor = Color.Transparent, LinkBehavior = LinkBehavior.HoverUnderline };
            // The dialog opens once the link's click is over: registering rebuilds this page, link included.
            createUserLink.Click += delegate { BeginInvoke(new Action(ShowCreateUserDialog)); };
            remRow.Resize += delegate { createUserLink.Left = remRow.Width - createUserLink.Width; };
            remRow.Controls.Add(chk); remRow.Controls.Add(createUserLink);

            // The clear row is shown only when HasRemember reports saved sign-in data at the
            // moment the page is built.
            Panel clearRow = new Panel { Dock = DockStyle.Top, Height = 22, BackColor = Color.Transparent, Visible = HasRemember() };
            LinkLabel clearLink = new LinkLabel { Text = "Kayıtlı oturum bilgisini sil", AutoSize = true, Location = new Point(0, 2), Font = new Font("Segoe UI", 8.5f), LinkColor = Color.FromArgb(185, 70, 70), ActiveLinkColor = Color.FromArgb(150, 40, 40), BackColor = Color.Transparent, LinkBehavior = LinkBehavior.HoverUnderline };
            clearRow.Controls.Add(clearLink);

            // Controls docked to the top stack in reverse order of adding, so the one added last
            // ends up highest. Adding clearRow first and lbE last therefore shows the e-mail label
            // at the top and the clear link at the bottom.
            s1.Controls.Add(clearRow); s1.Controls.Add(remRow); s1.Controls.Add(rowP); s1.Controls.Add(lbP); s1.Controls.Add(lpadE);
            s1.Controls.Add(rowE); s1.Controls.Add(lbE);
            rowE.TabIndex = 0; rowP.TabIndex = 1; remRow.TabIndex = 2; clearRow.TabIndex = 3;
            lbE.TabStop = false; lbP.TabStop = false;

            // The text boxes are read back only after RowPair has filled the out arrays. Either
            // one may be null, which is why later code checks them before use.
            emailBox = emailBoxOut[0]; passBox = passBoxOut[0];
            // Enter in the e-mail box moves focus to the password box. SuppressKeyPress stops the
            // key from also reaching the text box.
            if (emailBox != null) emailBox.KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter && passBox != null) { passBox.Focus(); e.SuppressKeyPress = true; } };
            // When saved credentials load, both boxes are prefilled and the remember option is
            // forced on.
            if (LoadRemember(out string rEmail, out string rPass))
            { if (emailBox != null) emailBox.Text = rEmail; if (passBox != null) passBox.Text = rPass; chk.Checked = true; }
            s1.Height = HasRemember() ? 192 : 168;

            // The authenticator-code step starts hidden and is laid out in the same stack just
            // below step 1.
            Panel s2 = new Panel { Dock = DockStyle.Top, Height = 168, BackColor = Color.Transparent, Visible = false };
            Label lbO = new Label { Dock = DockStyle.Top, Height = 20, Text = "Google Authenticator Kodu", Font = new Font("Segoe UI Semibold", 9f), ForeColor = navy, BackColor = Color.Transparent };
            // CodeBoxes raises Completed with the entered code string. The handler further down
            // treats that event as the submit action for step 2.
            CodeBoxes otp = new CodeBoxes { Dock = DockStyle.Top, Height = 64, Accent = gold };
            LinkLabel openAppLink = new LinkLabel { Dock = DockStyle.Top, Height = 24, Text = "Google Authenticator'ı açın ve kodu girin", Font = new Font("Segoe UI", 9f), LinkColor = gold, ActiveLinkColor = goldDark, BackColor = Color.Transparent, Padding = new Padding(2, 4, 0, 0), LinkBehavior = LinkBehavior.NeverUnderline };
            Label lbHint = new Label { Dock = DockStyle.Top, Height = 40, Text = "Google Authenticator uygulamanızda WELRETOR Security hesabı için görünen 6 haneli kodu girin.", Font = new Font("Segoe UI", 8.75f), ForeColor = mutedC, BackColor = Color.Transparent };
            s2.Controls.Add(openAppLink); s2.Controls.Add(otp); s2.Controls.Add(lbO); s2.Controls.Add(lbHint);

            // Shared with SignInHandlers: the user of the accepted login, that login's result
            // (Verify needs it), and whether the code completed the first authenticator activation.
            AuthUser[] cur = { null };
            LoginResult[] curLogin = { null };
            bool[] firstAct = { false };

            // SignInHandlers handles the action button and the code boxes; a server session that ends logs out.
            SignInHandlers h = new SignInHandlers { mainForm = this, navy = navy, gold = gold, goldDark = goldDark, mutedC = mutedC, errRed = errRed, okGreen = okGreen, fbord = bord,
                step = step, cur = cur, curLogin = curLogin, firstAct = firstAct, actText = actText, emailBoxOut = emailBoxOut, passBoxOut = passBoxOut,
                msg = msg, actBtn = actBtn, createUserLink = createUserLink, remRow = remRow, chk = chk, clearRow = clearRow, s1 = s1, s2 = s2, steps = steps, otp = otp };
            h.act = h.OnAction;
            actBtn.Click += h.act;
            otp.Completed += h.OnCodeComplete;
            // Deleting the saved data also empties both boxes, unticks the option, hides the row
            // and shrinks the step 1 panel back to 168 px.
            clearLink.Click += h.ClearRemembered;
            Accounts.SessionRevoked = OnSessionRevoked;

            // Bekleyen Talepler butonunu oluştur
            pendingBtn = new Button
            {
                Dock = DockStyle.Top,
                Height = 40,
                Text = "Bekleyen Talepler (0)",
                Visible = false,
                FlatStyle = FlatStyle.Flat,
                BackColor = navy,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10f),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 8, 0, 0)
            };
            // pendingBtn is assigned here, after the action and code handlers that use it. That
            // order works because those handlers only run on user input, after this method has
            // returned.
            pendingBtn.FlatAppearance.BorderSize = 0;
            pendingBtn.Click += delegate
            {
                ShowPendingDialog();
                // Once the pending dialog closes, UpdatePendingButton refreshes the button so
                // handled requests no longer count.
                UpdatePendingButton();
            };

            // Because of reverse dock stacking, the logo, added last, sits at the top of the card
            // and pendingBtn, added first, at the bottom. Between them the order from top to
            // bottom is title, subtitle, stepper, step 1, step 2, action button, authenticator
            // link and status line.
            form.Controls.Add(pendingBtn); form.Controls.Add(msg); form.Controls.Add(showAuthKey); form.Controls.Add(actBtn); form.Controls.Add(s2); form.Controls.Add(s1); form.Controls.Add(steps); form.Controls.Add(t2); form.Controls.Add(t1); form.Controls.Add(logo);
            card.Controls.Add(form);
            page.Controls.Add(card);
            return page;
        }

        // Süper Admin hesabını, sunucudaki kurulum kodu girilince merkezi sunucuya taşır.
        private bool ShowServerSetupDialog(AuthUser local, string pw)
        {
            // Becomes true only after Bootstrap succeeds. It is returned once the modal has
            // closed, so the caller can tell a completed move from a cancel or a closed window.
            bool done = false;
            Form dlg = FolderDialogShell("Sunucu kurulumu", "Süper Admin hesabınız merkezi sunucuya taşınacak", new Size(500, 330));
            Panel f = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            // BringToFront makes the fill panel the last control to dock, so it takes only the
            // space left after the bottom footer added further down.
            dlg.Controls.Add(f); f.BringToFront();
            f.Controls.Add(new Label
            {
                Text = "Sunucu henüz kurulmamış. " + local.Email + " hesabınızı taşımak için sunucudaki data\\bootstrap.txt dosyasında yazan kurulum kodunu girin.",
                Location = new Point(26, 14), Size = new Size(450, 58),
                Font = new Font("Segoe UI", 9.25f), ForeColor = Color.FromArgb(60, 70, 86), BackColor = Color.White
            });
            // RoundInput adds a non-secret 448x44 input to f at (26, 78) and returns the text box
            // inside it.
            TextBox tb = RoundInput(f, 26, 78, 448, 44, false, 14);
            Label msg = new Label
            {
                Location = new Point(26, 128), Size = new Size(448, 36),
                Font = new Font("Segoe UI", 8.75f), ForeColor = Color.FromArgb(110, 118, 130), BackColor = Color.White,
                Text = "Şifreniz ve Google Authenticator'ınız aynı kalır. Kod tek kullanımlıktır."
            };
            f.Controls.Add(msg);

            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.FromArgb(248, 250, 253) };
            Button move = new Button { Size = new Size(170, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10f) };
            MakeFlatRoundButton(move, 10, Color.FromArgb(248, 250, 253), FlBlue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), FlBlue, 0f, Color.White, "Hesabı Taşı", '\uE898', 14);
            Button cancel = new Button { Size = new Size(110, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(cancel, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Vazgeç", '\uE711', 12);
            // The buttons are right-aligned in the footer: move sits at x 476 - 170 = 306, and
            // cancel at 306 - 10 - 110 = 186.
            move.Location = new Point(476 - move.Width, 12);
            cancel.Location = new Point(move.Left - 10 - cancel.Width, 12);
            move.Click += delegate
            {
                // Input with fewer than 6 non-blank characters is rejected without contacting the
                // server.
                if (tb.Text.Trim().Length < 6) { msg.ForeColor = FlRed; msg.Text = "Kurulum kodunu girin."; return; }
                // Refresh paints the "sending" text right away, because Bootstrap blocks the UI
                // thread and no repaint would happen until it returns.
                msg.ForeColor = Color.FromArgb(110, 118, 130); msg.Text = "Sunucuya gönderiliyor…"; msg.Refresh();

                bool ok = Accounts.Bootstrap(tb.Text, local, pw);
                if (!ok)
                {
                    msg.ForeColor = FlRed;
                    // When LastError equals the "badcode" message a short wrong-code text is
                    // shown. Any other error is shown exactly as Accounts reports it.
                    msg.Text = Accounts.LastError == Accounts.Message("badcode")
                        ? "Kurulum kodu hatalı."
                        : Accounts.LastError;
                    return;
                }
                Log("Süper Admin hesabı merkezi sunucuya taşındı: " + local.Email + ".");
                // done must be set before Close, since ShowDialog returns as soon as the form
                // closes and the method then returns done.
                done = true; dlg.Close();
            };
            cancel.Click += delegate { dlg.Close(); };
            foot.Controls.Add(move); foot.Controls.Add(cancel); dlg.Controls.Add(foot);
            dlg.AcceptButton = move;
            dlg.Shown += delegate { tb.Focus(); };
            dlg.ShowDialog(this);
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // explicitly.
            dlg.Dispose();
            return done;
        }

        // Hesap şifresini isteyen modal; vazgeçilirse null döner.
        private string PromptAccountPassword(string title, string email)
        {
            // Stays null on cancel or when the window is closed. It is set only by the confirm
            // handler.
            string result = null;
            Form dlg = FolderDialogShell(title, email, new Size(460, 250));
            Panel f = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            dlg.Controls.Add(f); f.BringToFront();
            f.Controls.Add(new Label
            {
                Text = "Devam etmek için hesap şifrenizi girin.",
                Location = new Point(26, 16), Size = new Size(408, 20),
                Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(60, 70, 86), BackColor = Color.White
            });
            TextBox tb = RoundInput(f, 26, 42, 408, 44, true, 14);

            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Color.FromArgb(248, 250, 253) };
            Button confirm = new Button { Size = new Size(150, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10f) };
            MakeFlatRoundButton(confirm, 10, Color.FromArgb(248, 250, 253), FlBlue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), FlBlue, 0f, Color.White, "Devam", '\uE72A', 14);
            Button cancel = new Button { Size = new Size(110, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10f) };
            MakeFlatRoundButton(cancel, 10, Color.FromArgb(248, 250, 253), Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Vazgeç", '\uE711', 12);
            // Right-aligned footer: confirm at x 436 - 150 = 286, and cancel at 286 - 10 - 110 =
            // 166.
            confirm.Location = new Point(436 - confirm.Width, 12);
            cancel.Location = new Point(confirm.Left - 10 - cancel.Width, 12);
            // An empty password is ignored and the dialog stays open. Only non-empty text is
            // returned.
            confirm.Click += delegate { if (tb.Text.Length == 0) return; result = tb.Text; dlg.Close(); };
            cancel.Click += delegate { dlg.Close(); };
            foot.Controls.Add(confirm); foot.Controls.Add(cancel); dlg.Controls.Add(foot);
            dlg.AcceptButton = confirm;
            dlg.Shown += delegate { tb.Focus(); };
            dlg.ShowDialog(this);
            dlg.Dispose();
            return result;
        }

        // Giriş yapılmış hesabın şifresi doğrulanınca Google Authenticator kurulumunu gösterir.
        private void ShowAuthKeyFlow()
        {
            Color navy = Color.FromArgb(28, 48, 74), gold = Color.FromArgb(182, 136, 48), bord = Color.FromArgb(221, 215, 204);
            Color errRed = Color.FromArgb(200, 60, 60), mutedC = Color.FromArgb(124, 126, 132);
            // The using block disposes the dialog once ShowDialog returns. The controls inside it
            // belong to it and are disposed with it.
            using (Form dlg = new Form { Text = "Authenticator Anahtarı", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(420, 236), BackColor = Color.White, Font = new Font("Segoe UI", 9.5f) })
            {
                // Copying this form's icon is allowed to fail without affecting the dialog.
                try { dlg.Icon = Icon; } catch { }
                Label info = new Label { Location = new Point(20, 16), AutoSize = false, Size = new Size(380, 36), ForeColor = mutedC, Font = new Font("Segoe UI", 9f), Text = "Hesabınızın e-posta ve şifresini girin; Google Authenticator kurulum anahtarınız gösterilsin." };
                Label lE = new Label { Text = "E-posta", Location = new Point(20, 58), AutoSize = true, ForeColor = navy, Font = new Font("Segoe UI Semibold", 9f) };
                // The e-mail is prefilled with SeedAdminEmail, which is why focus goes to the
                // password box when the dialog is shown.
                TextBox tbE = new TextBox { Location = new Point(20, 78), Width = 380, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle, Text = SeedAdminEmail };
                Label lP = new Label { Text = "Şifre", Location = new Point(20, 112), AutoSize = true, ForeColor = navy, Font = new Font("Segoe UI Semibold", 9f) };
                TextBox tbP = new TextBox { Location = new Point(20, 132), Width = 380, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
                Label err = new Label { Location = new Point(20, 166), AutoSize = false, Size = new Size(380, 16), ForeColor = errRed, Font = new Font("Segoe UI Semibold", 8.5f) };
                Button show = new Button { Text = "Anahtarı Göster", Size = new Size(150, 32), Location = new Point(250, 190), FlatStyle = FlatStyle.Flat, BackColor = gold, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f), Cursor = Cursors.Hand };
                show.FlatAppearance.BorderSize = 0;
                Button cancel = new Button { Text = "Kapat", Size = new Size(90, 32), Location = new Point(150, 190), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = navy, Font = new Font("Segoe UI", 10f), Cursor = Cursors.Hand };
                cancel.FlatAppearance.BorderColor = bord;
                cancel.Click += delegate { dlg.Close(); };
                show.Click += delegate
                {
                    // The key is refused unless a user is signed in, the typed e-mail matches that
                    // user ignoring case, and the user has a non-empty Secret. This check runs
                    // before any password check.
                    if (authedUser == null || !string.Equals(authedUser.Email, tbE.Text.Trim(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(authedUser.Secret))
                    {
                        err.Text = "Güvenlik için anahtar yalnızca bu hesapla giriş yapılmışken gösterilir."; return;
                    }
                    // The password is checked again through Accounts.Login, separately from the
                    // server client used on the sign-in page. Any code other than "ok" keeps the
                    // dialog open.
                    LoginResult lr = Accounts.Login(tbE.Text.Trim(), tbP.Text);
                    if (lr.Code != "ok")
                    {
                        // The generic wrong-credentials text is used only when Accounts.LastError
                        // is empty.
                        err.Text = Accounts.LastError.Length > 0 ? Accounts.LastError : "E-posta veya şifre hatalı.";
                        tbP.SelectAll(); tbP.Focus(); return;
                    }
                    // This dialog closes before ShowTotpSetup opens for the signed-in user, so two
                    // modals are never stacked.
                    dlg.Close();
                    ShowTotpSetup(authedUser, false);
                };
                dlg.AcceptButton = show;
                dlg.CancelButton = cancel;
                dlg.Controls.Add(info); dlg.Controls.Add(lE); dlg.Controls.Add(tbE); dlg.Controls.Add(lP); dlg.Controls.Add(tbP);
                dlg.Controls.Add(err); dlg.Controls.Add(show); dlg.Controls.Add(cancel);
                dlg.Shown += delegate { tbP.Focus(); };
                dlg.ShowDialog(this);
            }
        }
        private void ShowCreateUserDialog()
        {
            // Opens the register dialog with nothing prefilled.
            ShowRegisterDialog(AuthStore.NeedsBootstrap());
        }
        /// <summary>
        /// _regForcePreview is set to 1 for a first-user preview and 0 otherwise, only for the
        /// duration of this call. The finally block puts it back to -1 even if the dialog throws.
        /// </summary>
        internal void PreviewRegister(bool asFirst) { _regForcePreview = asFirst ? 1 : 0; try { ShowRegisterDialog(asFirst); } finally { _regForcePreview = -1; } }
        /// <summary>
        /// Clips the form to a rounded rectangle of the given radius that covers its full size. Any
        /// failure is swallowed and the form keeps its normal rectangular shape.
        /// </summary>
        private static void RoundForm(Form f, int rad)
        {
            try { using (GraphicsPath p = RR(new Rectangle(0, 0, f.Width, f.Height), rad)) f.Region = new Region(p); }
            catch { }
        }

    }
}
