/*
 * Builds the main window's session section, the mascot greeting and two modal dialogs, one for
 * account approval and one for forced updates, all drawn by hand with GDI+ in Paint handlers. Each
 * Make* method returns a self-contained panel whose Paint, mouse and click handlers reuse values
 * captured when the panel was built, such as the machine id, IP and sign-in time. One-time codes
 * go through RunCodeCheck, which chains two single-shot timers: it shows a verifying state, then
 * the result, then runs the success callback. The approval and update dialogs keep their animation
 * state in a local timer and in one-element arrays that the Paint, Tick and button handlers share,
 * and both are shown modally over this form. StartLiveUpdateWatch starts one periodic timer that
 * polls for updates every three minutes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        // ---------- Oturum güvenliği alt menüsü ----------
        private Control MakeSessionButtons()
        {
            // The window background colour is passed to both buttons as their surrounding colour,
            // so the rounded corners blend into the window.
            Color windowBack = Theme.Background;

            // The 368 px width is derived from the buttons: the lock button starts at x=2 and is
            // 150 wide, so it ends at 152; a 10 px gap puts logout at 162, and 162+206 = 368, so
            // logout's right edge meets the panel edge.
            var panel = new Panel { Size = new Size(368, 76), BackColor = Color.Transparent };

            var lbl = new SideNavHeader { Text = "OTURUM GÜVENLİĞİ", Location = new Point(-16, 0), Size = new Size(240, 24) };

            // Sol: lacivert (girişi kilitle)
            var btnLock = new Button
            {
                Size = new Size(150, 42),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 10f)
            };
            // Hover is a lighter shade and pressed a darker shade of the same navy fill, so the
            // button keeps one solid colour family in every state.
            Color lockFill = Color.FromArgb(21, 58, 102), lockHover = Color.FromArgb(32, 76, 128), lockPressed = Color.FromArgb(16, 46, 84);
            MakeFlatRoundButton(btnLock, 10, windowBack, lockFill, lockHover, lockPressed, Color.FromArgb(21, 58, 102), 0f, Color.White, "Girişi Kilitle", '\uE72E', 15);
            btnLock.Click += (s, e) => LockSession();

            // Sağ: kırmızı / kenarlık (güvenli çıkış)
            Color rd = Color.FromArgb(205, 50, 50);
            Color logoutFill = Theme.Card;
            var btnLogout = new Button
            {
                Size = new Size(206, 42),
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 10f)
            };
            // Hover and pressed tint the card colour 7% and 14% toward red, and the next colour is
            // a 55% mix. The button therefore starts neutral and reddens as the pointer interacts.
            // In the dark theme the text uses a lighter red so it stays readable on the card.
            MakeFlatRoundButton(btnLogout, 10, windowBack, logoutFill,
                Theme.Mix(logoutFill, rd, 0.07f), Theme.Mix(logoutFill, rd, 0.14f), Theme.Mix(logoutFill, rd, 0.55f), 1.3f,
                Theme.Dark ? Color.FromArgb(255, 125, 125) : rd, "Oturumu Güvenli Kapat", '\uE7E8', 14);
            btnLogout.Click += (s, e) => SecureLogout("");

            // Both buttons sit at y=28, just below the 24 px high header.
            btnLock.Location   = new Point(2, 28);
            btnLogout.Location = new Point(btnLock.Right + 10, 28);

            panel.Controls.Add(lbl); panel.Controls.Add(btnLock); panel.Controls.Add(btnLogout);

            new ToolTip().SetToolTip(btnLock, "Programı kilitler; açmak için Google Authenticator kodu gerekir.");
            new ToolTip().SetToolTip(btnLogout, "Oturumu kapatır; özel menüler gizlenir.");
            return panel;
        }

        // Ana panelin üstünde her zaman görünen kullanıcı şeridi (isim + IP, kim(ler) girmiş)
        private Control MakeSessionInfoStrip(int width)
        {
            var panel = new Panel { Width = width, Height = 66, BackColor = Theme.Background, Margin = new Padding(0, 2, 0, 14), Cursor = Cursors.Default };
            // These values are read once here and captured by the Paint, width and click handlers
            // below, so the strip shows what was true when it was built.
            string sid = MachineId(), ip = LocalIPv4(), pc = Environment.MachineName;
            // A DateTime.MinValue authedAt means no sign-in time is recorded. In that case the
            // session timer counts from the moment this strip was created.
            DateTime at = authedAt == DateTime.MinValue ? DateTime.Now : authedAt;
            bool[] copied = new bool[1];
            // Kim/Cihaz/IP değere göre, Oturum süresi ise değerin hemen yanına (sabit aralık) konur.
            Func<int> colW = () => 56 + Math.Max(64, TextRenderer.MeasureText(DisplayNameForLogin, LabelFont()).Width) + 30
                                  + 46 + Math.Max(52, TextRenderer.MeasureText(pc, LabelFont()).Width) + 28
                                  + 50 + Math.Max(82, TextRenderer.MeasureText(ip, LabelFont()).Width) + 26
                                  + 84 + Math.Max(70, Math.Min(190, Math.Max(1, TextRenderer.MeasureText(sid, MonoFont()).Width))) + 24
                                  + 88 + Math.Max(74, TextRenderer.MeasureText(FmtDur(DateTime.Now - at), LabelFont()).Width);
            panel.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int h = panel.Height;

                // The card is inset 7 px from the top and is h-13 high. The shadow uses the same
                // rounded shape shifted 4 px down, with alpha 70 in the dark theme and 26 in the
                // light one.
                Rectangle card = new Rectangle(0, 7, panel.Width - 1, h - 13);
                using (var shadowBrush = new SolidBrush(Color.FromArgb(Theme.Dark ? 70 : 26, 8, 26, 60)))
                using (GraphicsPath shp = RR(new Rectangle(card.X, card.Y + 4, card.Width, card.Height), 13)) g.FillPath(shadowBrush, shp);
                using (GraphicsPath cp = RR(card, 13))
                {
                    using (SolidBrush cb = new SolidBrush(Theme.Card)) g.FillPath(cb, cp);
                    using (Pen borderPen = new Pen(Theme.CardBorder)) g.DrawPath(borderPen, cp);
                }

                // avatar (ilk harf)
                int avatarTop = (h - 31) / 2;
                Rectangle avR = new Rectangle(card.X + 10, avatarTop, 31, 31);
                using (SolidBrush ab = new SolidBrush(Theme.Blue)) g.FillEllipse(ab, avR);
                using (Font ff = new Font("Segoe UI Semibold", 10.5f))
                {
                    // An empty display name falls back to "?", so Substring(0, 1) never runs on an
                    // empty string.
                    string ini = DisplayNameForLogin.Length > 0 ? DisplayNameForLogin.Substring(0, 1).ToUpperInvariant() : "?";
                    TextRenderer.DrawText(g, ini, ff, avR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }

                // Value columns start 54 px in, past the avatar, which starts 10 px in and is 31
                // px wide.
                int x = card.X + 54;
                int wKim = Math.Max(64, TextRenderer.MeasureText(DisplayNameForLogin, LabelFont()).Width) + 30;     // "Kim ...."
                int wPc = Math.Max(52, TextRenderer.MeasureText(pc, LabelFont()).Width) + 28;                       // "Cihaz ......"
                int wIp = Math.Max(82, TextRenderer.MeasureText(ip, LabelFont()).Width) + 26;                       // "IP ........."
                int wSid = Math.Max(70, Math.Min(190, TextRenderer.MeasureText(sid, MonoFont()).Width));            // "Makine Kimliği"
                int wTim = Math.Max(74, TextRenderer.MeasureText(FmtDur(DateTime.Now - at), LabelFont()).Width); // "Oturum süresi"
                // Her kolon = (etiket başlangıcı + değer genişliği) + sabit aralık.
                Rectangle kSid = new Rectangle(x, 0, wSid + 24, h);
                Rectangle kTim = new Rectangle(x + wSid + 24, 0, wTim + 16, h);
                Rectangle kKim = new Rectangle(kTim.Right, 0, wKim + 14, h);
                Rectangle kPc = new Rectangle(kKim.Right, 0, wPc + 10, h);
                Rectangle kIp = new Rectangle(kPc.Right, 0, wIp + 26, h);

                DrawKV(g, kKim, "Kim", DisplayNameForLogin);
                DrawKV(g, kPc, "Cihaz", pc);
                DrawIpCell(g, kIp, "IP", ip);
                DrawKV(g, kSid, "Makine Kimliği", sid, Theme.MutedText, false, true);
                // The time cell is first drawn with an empty value. Its label and the live
                // duration are then drawn over it, so each repaint shows the current time elapsed
                // since at.
                DrawKV(g, kTim, "Oturum süresi", "", Theme.Text, false, false, h);
                // Kayan zaman etiketi yalnız bu kolonun içinde güncellenir (diğer bilgiler sabit kalır)
                using (Font lf = LabelFont())
                {
                    TextRenderer.DrawText(g, "Oturum süresi", lf, new Rectangle(kTim.X + 11, 11, kTim.Width - 12, 18), Theme.MutedText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, FmtDur(DateTime.Now - at), RefFont(), new Rectangle(kTim.X + 11, 30, kTim.Width - 12, h - 32), Theme.Text);
                }
                // The column total from colW is handed to EnsureWidth as a string on every paint.
                EnsureWidth(colW().ToString());
            };
            // Sağ kenar üzerinde el imleci gösterilir.
            var tip = new ToolTip();
            panel.MouseMove += (s, e) =>
            {
                // The hand cursor shows whenever the pointer is in the 26 px wide vertical strip
                // that ends 16 px from the right edge. xr lies inside that strip, so it adds no
                // further case.
                bool ov = new Rectangle(panel.Width - 42, 0, 26, panel.Height).Contains(e.Location);
                Rectangle xr = new Rectangle(panel.Width - 42, (panel.Height - 26) / 2, 26, 26);
                Cursor want = ov ? Cursors.Hand : (xr.Contains(e.Location) ? Cursors.Hand : Cursors.Default);
                if (panel.Cursor != want) panel.Cursor = want;
            };
            tip.SetToolTip(panel, "Makine kimliğini kopyalamak için tıklayın.");
            // The whole panel is the copy target and only a left click copies. A clipboard
            // failure, such as the clipboard being held by another process, is ignored, and the
            // toast is shown only when the copy succeeded.
            panel.MouseClick += (s, e) =>
            {
                bool copyClick = e.Button == MouseButtons.Left;
                if (!copyClick) return;
                try { Clipboard.SetText(sid); } catch { return; }
                TryShowToast(this, "Makine kimliği kopyalandı.", 2100);
            };
            // The callback repaints the strip. Any exception from Invalidate, for example on an
            // already disposed panel, is swallowed.
            FetchLoginIp(() => { try { panel.Invalidate(); } catch { } });
            // Repaints once a second so the session time moves, for as long as the strip exists.
            var clock = new System.Windows.Forms.Timer { Interval = 1000 };
            clock.Tick += delegate { panel.Invalidate(); };
            panel.Disposed += delegate { clock.Dispose(); };
            clock.Start();
            return panel;
        }

        // ---------- Maskot + karşılama ----------
        private static Image RobotImage()
        {
            // After the first successful load the image is cached in the static _robotImg. A
            // failed load leaves it null, so later calls try again.
            if (_robotImg != null) return _robotImg;
            try
            {
                // Image.FromStream needs its stream to stay open for the image's whole lifetime.
                // Copying the resource into a MemoryStream that is kept alive lets the resource
                // stream close at the end of the using block.
                using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("ElmeZo.robot.png"))
                    if (s != null) _robotImg = Image.FromStream(new MemoryStream(ReadAll(s)));
            }
            catch { }
            return _robotImg;
        }

        private Control MakeMascot()
        {
            Image ri = RobotImage();
            var p = new DoubleBufferedPanel { Size = new Size(320, 456), BackColor = Theme.Background };
            // When there is no image, an invisible panel of the same size is returned, so callers
            // can add it unconditionally.
            if (ri == null) { p.Visible = false; return p; }
            int rh = 300;
            // Scales the image to 300 px high while keeping its aspect ratio: a 600×800 source
            // becomes round(600·300/800) = 225 px wide.
            int rw = (int)Math.Round(ri.Width * ((double)rh / ri.Height));
            // The robot is pre-scaled once into premultiplied ARGB, so each Paint only draws it
            // unscaled with no resampling. The bitmap is disposed together with the panel.
            var robot = new Bitmap(rw, rh, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(robot))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(ri, new Rectangle(0, 0, rw, rh));
            }
            string name = FirstNameOf();
            p.Disposed += (s, e) => { try { robot.Dispose(); } catch { } };
            p.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                int w = p.Width, cx = w / 2;
                bool dk = Theme.Dark;

                // Baloncuk (altına ok)
                Rectangle bb = new Rectangle(14, 6, w - 28, 74);
                using (GraphicsPath shp = RR(new Rectangle(bb.X, bb.Y + 3, bb.Width, bb.Height), 16))
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(dk ? 60 : 22, 10, 30, 70))) g.FillPath(sb, shp);
                using (GraphicsPath gp = RR(bb, 16))
                {
                    using (SolidBrush bf = new SolidBrush(Theme.Card)) g.FillPath(bf, gp);
                    using (Pen pn = new Pen(Theme.CardBorder)) g.DrawPath(pn, gp);
                }
                // The tail triangle hangs below the bubble, with its apex 14 px down near the
                // centre. Its fill covers the bubble's bottom border between the base points, and
                // the two lines redraw the border along the slanted edges.
                PointF[] tri = { new PointF(cx - 10, bb.Bottom - 1), new PointF(cx + 14, bb.Bottom - 1), new PointF(cx - 2, bb.Bottom + 14) };
                using (SolidBrush tb = new SolidBrush(Theme.Card)) g.FillPolygon(tb, tri);
                using (Pen pn = new Pen(Theme.CardBorder))
                {
                    g.DrawLine(pn, tri[0], tri[2]);
                    g.DrawLine(pn, tri[1], tri[2]);
                }
                using (Font nf = new Font("Segoe UI Semibold", 11f))
                    TextRenderer.DrawText(g, "Merhaba, " + name + "!", nf, new Rectangle(bb.X + 16, bb.Y + 12, bb.Width - 32, 22), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                using (Font sf = new Font("Segoe UI", 9f))
                    TextRenderer.DrawText(g, "Hesabın güvende. Bugün ne yapmak istersin?", sf, new Rectangle(bb.X + 16, bb.Y + 38, bb.Width - 32, 32), Theme.MutedText, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);

                int top = 88;
                // For the 320 px panel this is min(300, 290) = 290.
                int circleD = Math.Min(w - 20, 290);
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse(cx - circleD / 2, top + 20, circleD, circleD);
                    using (PathGradientBrush pb = new PathGradientBrush(path))
                    {
                        pb.CenterColor = dk ? Color.FromArgb(90, 40, 110, 220) : Color.FromArgb(150, 196, 222, 255);
                        // The radial gradient fades to a fully transparent background colour,
                        // which gives a soft glow behind the robot.
                        pb.SurroundColors = new[] { Color.FromArgb(0, Theme.Background) };
                        g.FillPath(pb, path);
                    }
                }
                float shw = 150f;
                // The floor shadow sits below the robot: 88+300+22 = 410. The caption goes at 436,
                // still inside the panel's 456 px height.
                float shy = top + rh + 22;
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse(cx - shw / 2f, shy, shw, 18f);
                    using (PathGradientBrush pb = new PathGradientBrush(path))
                    {
                        pb.CenterColor = Color.FromArgb(dk ? 120 : 70, 10, 25, 55);
                        pb.SurroundColors = new[] { Color.FromArgb(0, 10, 25, 55) };
                        g.FillPath(pb, path);
                    }
                }
                // The robot is drawn at top+18, centred horizontally with a 6 px shift to the
                // right.
                g.DrawImageUnscaled(robot, cx - rw / 2 + 6, (int)(top + 18f));

                using (Font cpf = new Font("Segoe UI Semibold", 8.5f))
                {
                    string cp = "WELRETOR Asistan";
                    Size csz = TextRenderer.MeasureText(g, cp, cpf, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, cp, cpf, new Point(cx - csz.Width / 2, (int)(shy + 26)), Theme.MutedText, TextFormatFlags.NoPadding);
                }
            };
            return p;
        }

        // Kod kutucukları dolunca kodu kısa bir gecikmeyle doğrular; sonuca göre başarı veya hata gösterir.
        private void RunCodeCheck(CodeBoxes cb, Func<string, bool> verify, Action onOk, Action onFail, Action onOkStart)
        {
            // A State other than Idle means a check is running or a result is showing. New input is
            // ignored until CodeBoxes returns to Idle.
            if (cb.State != CodeBoxes.CodeState.Idle) return; // (doğrulanıyor/doğru/yanlış) tekrar girmesin
            // The code is read before the delay, so edits made during the delay do not change what
            // gets verified.
            string code = cb.Code;
            cb.ShowVerifying();
            // A WinForms Timer ticks on the UI thread, so verify and all callbacks run there and
            // may touch controls.
            var wt = new Timer { Interval = 520 };
            wt.Tick += (s, e) =>
            {
                // The timer stops and disposes itself in its first tick, so it fires only once. t2
                // below works the same way.
                wt.Stop();
                wt.Dispose();
                bool ok = false;
                // An exception thrown by verify is treated as a wrong code.
                try { ok = verify(code); } catch { ok = false; }
                // If the boxes were disposed during the delay, no result is shown and no callback
                // runs.
                if (cb.IsDisposed) return;
                if (ok)
                {
                    cb.ShowSuccess();
                    // onOkStart runs together with the success state; onOk runs 780 ms later,
                    // about 1.3 s after verifying began. Each callback may be null.
                    if (onOkStart != null) onOkStart();
                    var t2 = new Timer { Interval = 780 };
                    t2.Tick += (s2, e2) =>
                    {
                        t2.Stop();
                        t2.Dispose();
                        if (onOk != null) onOk();
                    };
                    t2.Start();
                }
                else
                {
                    cb.ShowError();
                    if (onFail != null) onFail();
                }
            };
            wt.Start();
        }

        // Onay sonrasında kullanıcıya e-posta gönderir; gönderilemezse nedenini bir uyarıyla gösterir.
        private void SendApprovalMail(IWin32Window owner, string email)
        {
            // When sending is not configured, the only result is a log entry, with no message to
            // the user.
            if (!Mailer.Configured) { Log("Onay e-postası gönderilmedi (e-posta gönderimi yapılandırılmamış): " + email + "."); return; }
            string mailErr;
            bool sent = Mailer.Send(email, "Kullanıcı Kaydınız Onaylandı — WELRETOR Security",
                "Kullanıcı kayıt işleminiz onaylanmıştır.\r\nGoogle Authenticator kodunuz ve şifrenizle giriş yapabilirsiniz.", out mailErr);
            if (sent) { Log("Onay e-postası gönderildi: " + email + "."); return; }
            Log("Onay e-postası gönderilemedi (" + email + "): " + mailErr);
            // Scans the error text for authentication markers: "5.7.0", "5.5.1", "Authentication"
            // or "kimlik". A null error counts as empty. Any match adds the app-password hint to
            // the dialog.
            bool gmailAuth = (mailErr ?? "").IndexOf("5.7.0", StringComparison.Ordinal) >= 0
                          || (mailErr ?? "").IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0
                          || (mailErr ?? "").IndexOf("kimlik", StringComparison.OrdinalIgnoreCase) >= 0
                          || (mailErr ?? "").IndexOf("5.5.1", StringComparison.Ordinal) >= 0;
            string fix = gmailAuth ? "\r\n\r\nGmail hesap şifresiyle gönderimi kabul etmez; 16 haneli \"uygulama şifresi\" gerekir (Google Hesabı > Güvenlik > 2 Adımlı Doğrulama > Uygulama şifreleri)." : "";
            // The user approval already stands. This box only reports the mail failure, its reason
            // and any hint.
            MessageBox.Show(owner, "Kullanıcı onaylandı, ancak bilgilendirme e-postası gönderilemedi.\r\n\r\nNeden: " + mailErr + fix + "\r\n\r\nKullanıcı bu bilgisayarda bir sonraki girişinde \"Kullanıcınız onaylanmıştır\" bildirimini görecek.",
                "Onay E-postası", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Shows a borderless modal approval dialog with an animated check mark. It blocks until
        /// "Devam Et" is pressed.
        /// </summary>
        private void ShowApprovedNotice(AuthUser u, string when)
        {
            Color navy = Color.FromArgb(21, 58, 102), blue = Color.FromArgb(21, 101, 192), green = Color.FromArgb(22, 163, 74), gold = Color.FromArgb(214, 170, 92);
            using (var dlg = new Form())
            {
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(480, 400);
                dlg.BackColor = Color.White;
                dlg.ShowInTaskbar = false;
                int CW = dlg.ClientSize.Width;

                // Animasyon (yaklaşık 6 sn sonra durur)
                float[] t = { 0f };
                var anim = new Timer { Interval = 16 };

                dlg.Paint += (s, e) =>
                {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    // Üstte gradyan şerit + altta altın çizgi + marka
                    using (var band = new LinearGradientBrush(new Rectangle(0, 0, CW, 64), navy, blue, 0f))
                        g.FillRectangle(band, 0, 0, CW, 64);
                    using (var gold2 = new SolidBrush(gold)) g.FillRectangle(gold2, 0, 61, CW, 3);
                    DrawBrandLockup(g, 20, 31);

                    // Onay dairesi — yumuşak yaylı giriş + nabız halkası (hareketli)
                    float k = Math.Min(1f, t[0] / 0.45f);
                    float ease = 1f - (1f - k) * (1f - k);
                    // pulse swings between 0 and 1, so the outer halo's alpha breathes between 30
                    // and 50.
                    float pulse = (float)(0.5 + 0.5 * Math.Sin(t[0] * 3.2));
                    int cxC = CW / 2, cyC = 140; float r = 44f * (0.6f + 0.4f * ease);
                    using (var halo2 = new SolidBrush(Color.FromArgb((int)(30 + 20 * pulse), green)))
                        g.FillEllipse(halo2, cxC - r - 16, cyC - r - 16, (r + 16) * 2, (r + 16) * 2);
                    using (var halo1 = new SolidBrush(Color.FromArgb(50, green)))
                        g.FillEllipse(halo1, cxC - r - 7, cyC - r - 7, (r + 7) * 2, (r + 7) * 2);
                    var circRect = new RectangleF(cxC - r, cyC - r, r * 2, r * 2);
                    using (var circBrush = new LinearGradientBrush(circRect, Theme.Mix(green, Color.White, 0.25f), green, 90f)) g.FillEllipse(circBrush, circRect);

                    // İşaret çizgisi — soldan sağa çiziliyor
                    float sp = Math.Max(0f, Math.Min(1f, (t[0] - 0.25f) / 0.35f));
                    if (sp > 0)
                    {
                        using (var pen = new Pen(Color.White, 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        {
                            PointF pA = new PointF(cxC - 17, cyC + 1), pB = new PointF(cxC - 5, cyC + 13), pC = new PointF(cxC + 19, cyC - 12);
                            if (sp < 0.4f)
                            {
                                float a1 = sp / 0.4f;
                                g.DrawLine(pen, pA, new PointF(pA.X + (pB.X - pA.X) * a1, pA.Y + (pB.Y - pA.Y) * a1));
                            }
                            else
                            {
                                float a2 = (sp - 0.4f) / 0.6f;
                                g.DrawLines(pen, new[] { pA, pB, new PointF(pB.X + (pC.X - pB.X) * a2, pB.Y + (pC.Y - pB.Y) * a2) });
                            }
                        }
                    }

                    // Onayda etrafa saçılan renkli konfeti
                    var rand = new Random(7); Color[] cols = { gold, blue, green, Color.FromArgb(219, 39, 119) };
                    for (int i = 0; i < 14; i++)
                    {
                        double ang = rand.NextDouble() * Math.PI * 2; float dist = (70 + (float)rand.NextDouble() * 50) * ease;
                        float dx = cxC + (float)Math.Cos(ang) * dist, dy = cyC + (float)Math.Sin(ang) * dist * 0.8f;
                        using (var db = new SolidBrush(Color.FromArgb((int)(220 * ease), cols[i % cols.Length]))) g.FillEllipse(db, dx - 3, dy - 3, 6, 6);
                    }

                    using (var tf = new Font("Segoe UI Semibold", 17f)) TextRenderer.DrawText(g, "Kullanıcınız onaylanmıştır", tf, new Rectangle(0, 210, CW, 34), navy, TextFormatFlags.HorizontalCenter);
                    // The greeting uses FirstName and falls back to DisplayName when it is empty.
                    string greet = string.IsNullOrEmpty(u.FirstName) ? u.DisplayName : u.FirstName;
                    using (var mf = new Font("Segoe UI", 10f)) TextRenderer.DrawText(g, "Merhaba " + greet + ", hesabınız yetkili tarafından onaylandı. Şimdi Google Authenticator kodunuzla girişi tamamlayabilirsiniz.", mf, new Rectangle(40, 250, CW - 80, 44), Color.FromArgb(96, 104, 118), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                    // The approval-time line is drawn only when when is non-empty.
                    if (!string.IsNullOrEmpty(when)) using (var whenFont = new Font("Segoe UI", 8.5f)) TextRenderer.DrawText(g, "Onay zamanı: " + when, whenFont, new Rectangle(0, 298, CW, 18), Color.FromArgb(140, 148, 160), TextFormatFlags.HorizontalCenter);
                    using (var bd = new Pen(Color.FromArgb(214, 220, 229))) g.DrawRectangle(bd, 0, 0, CW - 1, dlg.ClientSize.Height - 1);
                };
                anim.Tick += (s, e) => { t[0] += 0.016f; dlg.Invalidate(); if (t[0] > 6f) anim.Stop(); };
                // DoubleBuffered is protected on Control, so reflection sets it on this plain
                // Form. This avoids flicker from the 16 ms repaints.
                typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, dlg, new object[] { true });

                var ok = new Button { Size = new Size(200, 46), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10.5f), DialogResult = DialogResult.OK };
                MakeFlatRoundButton(ok, 11, Color.White, green, Color.FromArgb(34, 177, 90), Color.FromArgb(18, 140, 64), green, 0f, Color.White, "Devam Et", '\uE72A', 15);
                ok.Location = new Point((CW - ok.Width) / 2, 330);
                dlg.Controls.Add(ok);
                // The same button is both accept and cancel, so Enter and Esc both close with OK.
                dlg.AcceptButton = ok; dlg.CancelButton = ok;
                // The animation starts on Shown, so t[0] counts from the moment the dialog is
                // visible.
                dlg.Shown += (s, e) => { anim.Start(); try { System.Media.SystemSounds.Asterisk.Play(); } catch { } };
                // The timer is disposed on close, and the using block disposes the dialog after
                // ShowDialog returns.
                dlg.FormClosed += (s, e) => { anim.Stop(); anim.Dispose(); };
                dlg.ShowDialog(this);
            }
        }

        private void StartLiveUpdateWatch()
        {
            // Calling this more than once is harmless: an existing timer makes it return at once.
            if (liveUpdateTimer != null) return;
            if (string.IsNullOrEmpty(settings.SelfUpdateVersionUrl)) return; // güncelleme adresi tanımlı değilse kontrol yapılamaz

            // 180000 ms is 3 minutes. The first check runs after the first interval, not at
            // start-up.
            liveUpdateTimer = new System.Windows.Forms.Timer { Interval = 180000 };
            // The async handler awaits the check without blocking the UI thread.
            liveUpdateTimer.Tick += async (s, e) => await LiveUpdateCheck();
            liveUpdateTimer.Start();
        }

        // Yeni sürüm bulunduğunda geri sayımlı güncelleme penceresini gösterir.
        private void ShowForcedUpdate(Version newV, bool demo)
        {
            // The flag is set while the dialog is open, so a call meanwhile returns at once.
            if (liveUpdating) return;
            liveUpdating = true;
            if (!demo) { ShowLiveUpdateDialog(newV); liveUpdating = false; return; }
            // Renkler
            Color navy = Color.FromArgb(21, 58, 102), blue = Color.FromArgb(21, 101, 192), gold = Color.FromArgb(214, 170, 92), amber = Color.FromArgb(230, 140, 0), green = Color.FromArgb(22, 163, 74), red = Color.FromArgb(205, 50, 50);
            // The version text is empty when newV is null, leaving only "Yeni bir sürüm bulundu"
            // in the title line.
            string vtxt = newV != null ? "v" + ShortVersion(newV) : "";
            // The dialog is topmost, centred on the screen, shown in the taskbar under its own
            // text, and has no control box, so it cannot be closed from the title area.
            var dlg = new Form {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(500, 430), BackColor = Color.White, ShowInTaskbar = true,
                TopMost = true, ControlBox = false, Text = "WELRETOR Security güncelleniyor", KeyPreview = true };
            // Görev çubuğunda uygulama simgesi
            try { dlg.Icon = this.Icon; } catch { }
            typeof(Form).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, dlg, new object[] { true });
            int CW = dlg.ClientSize.Width;
            // One-element arrays act as shared boxes that the Paint, Tick, FormClosing and button
            // handlers all read and write.
            int[] phase = new int[1];          // 0: geri sayım | 1: tamamlandı | diğer: hata
            float[] remain = { 10f }; float[] spin = new float[1]; bool[] allowClose = new bool[1];
            string[] errText = { "" };
            var btnOk = new Button { Size = new Size(160, 44), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10.5f), Visible = false };
            MakeFlatRoundButton(btnOk, 11, Color.White, blue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), blue, 0f, Color.White, "Tamam", '\uE73E', 14);
            btnOk.Location = new Point((CW - btnOk.Width) / 2, 362);
            // This is the only handler that sets allowClose, so the FormClosing guard below lets
            // the dialog close only through this button.
            btnOk.Click += (s, e) => { allowClose[0] = true; try { dlg.Close(); } catch { } };
            dlg.Controls.Add(btnOk);
            // Pencere yalnızca "Tamam" ile kapatılabilir.
            dlg.FormClosing += (s, e) => { if (!allowClose[0]) e.Cancel = true; };
            // Öncelikli sürüm uyarı penceresi görünürken Alt+F4 devre dışı bırakılır.
            dlg.KeyDown += (s, e) => { if (e.Alt && e.KeyCode == Keys.F4) e.Handled = true; };

            dlg.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Üstte gradyan şerit + altın çizgi + marka
                float W = CW;
                using (var band = new LinearGradientBrush(new Rectangle(0, 0, (int)W, 64), navy, blue, 0f))
                    g.FillRectangle(band, 0, 0, (int)W, 64);
                using (var gold2 = new SolidBrush(gold))
                    g.FillRectangle(gold2, 0, 61, (int)W, 3);
                DrawBrandLockup(g, 20, 31);

                int cxC = (int)W / 2, cyC = 146; float r = 50f;
                // The halo and circle colours follow the phase: blue during the countdown, green
                // once complete, red for any other value.
                using (var halo = new SolidBrush(Color.FromArgb(34, phase[0] == 0 ? blue : (phase[0] == 1 ? green : red)))) g.FillEllipse(halo, cxC - r - 16f, cyC - r - 16f, (r + 16f) * 2, (r + 16f) * 2);
                var circRect = new RectangleF(cxC - r, cyC - r, r * 2, r * 2);
                using (var circBrush = new LinearGradientBrush(circRect, phase[0] == 0 ? Theme.Mix(blue, Color.White, 0.25f) : (phase[0] == 1 ? Theme.Mix(green, Color.White, 0.25f) : Theme.Mix(red, Color.White, 0.25f)), phase[0] == 0 ? blue : (phase[0] == 1 ? green : red), 90f)) g.FillEllipse(circBrush, circRect);
                if (phase[0] == 0)
                {
                    // Dönen halka (~%90)
                    using (var arc = new Pen(Color.FromArgb(218, 228, 245), 7f) { DashStyle = DashStyle.Solid })
                        g.DrawArc(arc, cxC - r, cyC - r, r * 2, r * 2, 0, 360);
                    using (var arc = new Pen(Color.FromArgb(218, 228, 245), 7f) { DashStyle = DashStyle.Solid, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawArc(arc, cxC - r, cyC - r, r * 2, r * 2, 270 + spin[0], 324f); // 324° ≈ %90
                    // Merkezde küçük saat
                    float sz = r * 2 + 6;
                    PointF cc = new PointF(cxC, cyC);
                    float cr = sz / 2f, faceR = cr - 1, stubLen = 2.1f, handLen = cr - 3.2f; int bandH = 8;
                    using (var wTop = new SolidBrush(Theme.Mix(Theme.CardBorder, Theme.Text, 0.06f))) g.FillRectangle(wTop, cxC - cr, cyC - cr, sz, bandH);
                    using (var wBot = new SolidBrush(Theme.Mix(Theme.CardBorder, Theme.Text, 0.08f))) g.FillRectangle(wBot, cxC - cr, cyC + cr - bandH, sz, bandH);
                    using (var wSide = new SolidBrush(Theme.Mix(Theme.CardBorder, Theme.Text, 0.07f))) using (var rim = new Pen(Theme.CardBorder,1.4f)) { g.FillEllipse(wSide, cxC - (cr-1), cyC - (cr-1), 2f*(cr-1), 2f*(cr-1)); g.DrawEllipse(rim, cxC - (cr-1), cyC - (cr-1), 2f*(cr-1), 2f*(cr-1)); }
                    using (var face = new SolidBrush(Theme.Background)) g.FillEllipse(face, cc.X - (faceR-1), cc.Y - (faceR-1), faceR*2-1*2+1, faceR*2-1*2+1);
                    using (var bezel = new Pen(Theme.Mix(Theme.CardBorder, Theme.Text, 0.07f), 1.4f)) g.DrawEllipse(bezel, cc.X - (faceR-1), cc.Y - (faceR-1), faceR*2-1*2+1, faceR*2-1*2+1);
                    using (var tick = new Pen(Theme.Mix(Theme.MutedText, Theme.Text, 0.35f), 1.4f)) for (int i = 0; i < 12; i++) { double a = i / 12.0 * Math.PI * 2; g.DrawLine(tick, cc.X + (float)Math.Sin(a) * (faceR - 1), cc.Y - (float)Math.Cos(a) * (faceR - 1), cc.X + (float)Math.Sin(a) * (faceR + 0.3f), cc.Y - (float)Math.Cos(a) * (faceR + 0.3f)); }
                    // The red hand turns at spin·π/6 radians but is only 2.1 px long, so it shows
                    // as a short stub. The dark hand turns at spin degrees, with length 0.92·handLen.
                    float stubY = cc.Y - (float)Math.Cos(spin[0] * Math.PI / 6) * stubLen, stubX = cc.X + (float)Math.Sin(spin[0] * Math.PI / 6) * stubLen;
                    using (var stubPen = new Pen(Color.FromArgb(205, 50, 50), 1.7f) { EndCap = LineCap.Round }) g.DrawLine(stubPen, stubX, stubY, cc.X, cc.Y);
                    using (var handPen = new Pen(Theme.Text, 3.2f) { EndCap = LineCap.Round, LineJoin = LineJoin.Round }) g.DrawLine(handPen, cc.X, cc.Y, cc.X + (float)Math.Sin(spin[0] * Math.PI / 180) * handLen * 0.92f, cc.Y - (float)Math.Cos(spin[0] * Math.PI / 180) * handLen * 0.92f);
                    using (var stubInnerPen = new Pen(Color.FromArgb(190, 50, 50), 1.0f) { EndCap = LineCap.Round }) g.DrawLine(stubInnerPen, stubX, stubY, cc.X, cc.Y);
                }
                else if (phase[0] == 1)
                    using (var pen = new Pen(Color.White, 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                        g.DrawLines(pen, new[] { new PointF(cxC - 14f, cyC + 2f), new PointF(cxC - 4f, cyC + 12f), new PointF(cxC + 16f, cyC - 10f) });
                else
                    using (var pen = new Pen(Color.White, 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    { g.DrawLine(pen, cxC - 13f, cyC - 13f, cxC + 13f, cyC + 13f); g.DrawLine(pen, cxC + 13f, cyC - 13f, cxC - 13f, cyC + 13f); }

                // The text block also follows the phase: announcement, then download notice, then
                // the admin-only message with errText.
                if (phase[0] == 0)
                {
                    string t1 = "Yeni bir sürüm bulundu " + vtxt, t2 = "Kurulum başlamak üzere.";
                    using (var f1 = new Font("Segoe UI Semibold", 16f)) TextRenderer.DrawText(g, t1, f1, new Rectangle(0, 214, (int)W, 32), navy, TextFormatFlags.HorizontalCenter);
                    using (var f2 = new Font("Segoe UI", 11f)) TextRenderer.DrawText(g, t2, f2, new Rectangle(0, 250, (int)W, 26), Color.FromArgb(96, 104, 118), TextFormatFlags.HorizontalCenter);
                }
                else if (phase[0] == 1)
                {
                    using (var f1 = new Font("Segoe UI Semibold", 18f)) TextRenderer.DrawText(g, "Dosya indirildi — onay gerekiyor", f1, new Rectangle(0, 202, (int)W, 36), navy, TextFormatFlags.HorizontalCenter);
                    using (var f0 = new Font("Segoe UI Semibold", 12.5f)) TextRenderer.DrawText(g, vtxt, f0, new Rectangle(0, 246, (int)W, 28), blue, TextFormatFlags.HorizontalCenter);
                    using (var f2 = new Font("Segoe UI", 11.5f)) TextRenderer.DrawText(g, "Onay ekranı açıldı. Onay ve bitirme için arayüzden devam edin.", f2, new Rectangle(12, 274, (int)W - 24, 44), amber, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
                }
                else
                {
                    using (var f0 = new Font("Segoe UI Semibold", 16f)) TextRenderer.DrawText(g, "Başlat bitmedi", f0, new Rectangle(0, 200, (int)W, 30), red, TextFormatFlags.HorizontalCenter);
                    string creditLine = "© Örnek Yazılım · " + Application.CompanyName + " " + ((newV ?? new Version(Application.ProductVersion)).ToString(4));
                    using (var f1 = new Font("Segoe UI", 10f)) TextRenderer.DrawText(g, creditLine, f1, new Rectangle(0, 236, (int)W, 20), Color.FromArgb(96, 104, 118), TextFormatFlags.HorizontalCenter);
                    using (var f2 = new Font("Segoe UI Semibold", 12f)) TextRenderer.DrawText(g, "Bu işlem yalnızca yöneticiye dönük.", f2, new Rectangle(0, 268, (int)W, 24), red, TextFormatFlags.HorizontalCenter);
                    string bodyText = errText[0];
                    int bodyTop = 292;
                    using (var f3 = new Font("Segoe UI", 11f)) TextRenderer.DrawText(g, bodyText, f3, new Rectangle(18, bodyTop, (int)W - 36, 90), Color.FromArgb(56, 62, 72), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                }
                using (var bd = new Pen(Color.FromArgb(214, 220, 229))) g.DrawRectangle(bd, 0, 0, (int)W - 1, dlg.ClientSize.Height - 1);
            };

            // The countdown moves in 30 ms steps that drive both the spinner and the remaining
            // time.
            var anim = new Timer { Interval = 30 };
            var started = new bool[1];
            anim.Tick += (s, e) =>
            {
                if (phase[0] == 0)
                {
                    // Spin advances 11° per tick, and remain drops 34/900 per tick. From 10 this
                    // takes 9000/34 ≈ 264.7, so 265 ticks, about 8 s at 30 ms.
                    spin[0] = (spin[0] + 11f) % 360f;
                    remain[0] -= 34f / 900f;
                    if (remain[0] <= 0f)
                    {
                        remain[0] = 0f;
                        // At zero the phase switches to done and the timer stops. The OK button
                        // appears and takes focus; it is now the only way to close the dialog.
                        phase[0] = 1;
                        anim.Stop(); btnOk.Visible = true; btnOk.Focus(); dlg.Cursor = Cursors.Default;
                    }
                }
                // Repaints on every tick. After the timer stops, the dialog repaints only when
                // Windows asks it to.
                dlg.Invalidate();
            };
            dlg.Shown += (s, e) => anim.Start();
            dlg.FormClosed += (s, e) => { anim.Stop(); anim.Dispose(); };

            try
            {
                // The main form is restored and brought forward before the modal opens, so the
                // dialog comes up with its owner visible.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            }
            catch { }
            dlg.ShowDialog(this);
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed
            // explicitly here.
            dlg.Dispose();
            liveUpdating = false;
        }


    }
}
