/*
 * Shows a modal unlock dialog that checks an authenticator code against the signed-in user's
 * secret, counts failed attempts and forces a sign-out after five. Builds the session card whose
 * buttons call LockSession and SecureLogout, so locking leads back to the unlock dialog and
 * signing out ends the session. Also provides identity helpers: a ten-digit local mobile number,
 * the registry machine GUID, the first gatewayed local IPv4 address, and a background public-IP
 * lookup. The public-IP lookup stores its result in form fields on the UI thread, so it runs once
 * per session and other code reads the cached value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ElmeZo {
    internal partial class MainForm : Form {
        // Program kilitliyken gösterilen kilit açma penceresi: kullanıcı adı + Google
        // Authenticator 6 haneli kodu. True = kilit açıldı, False = vazgeçildi.
        private bool ShowUnlockDialog() {
            // With nobody signed in there is nothing to unlock, so the dialog is skipped and the
            // caller is told the lock is open.
            if (authedUser == null) return true;
            Color navy = Color.FromArgb(21, 58, 102);
            Color blue = Color.FromArgb(21, 101, 192);
            Color errRed = Color.FromArgb(205, 50, 50);
            // The dialog's closures set these flags, and they are read only after ShowDialog
            // returns and the dialog has been disposed.
            bool ok = false, logout = false;
            using (Form dlg = new Form()) {
                dlg.FormBorderStyle = FormBorderStyle.None; dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ClientSize = new Size(470, 400); dlg.BackColor = Color.White; dlg.ShowInTaskbar = false;
                // KeyPreview lets the form's KeyDown handler see Enter even while a code box or
                // button has focus.
                dlg.KeyPreview = true;
                int W = dlg.ClientSize.Width;
                // The form has no border style, so a one-pixel frame is painted by hand, inset by
                // one so the right and bottom edges stay visible.
                dlg.Paint += delegate(object s, PaintEventArgs e) {
                    using (Pen bp = new Pen(Color.FromArgb(214, 220, 229), 1))
                        e.Graphics.DrawRectangle(bp, 0, 0, dlg.ClientSize.Width - 1, dlg.ClientSize.Height - 1);
                };
                Panel header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.Transparent };
                header.Paint += delegate(object s, PaintEventArgs e) {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, header.Width, header.Height), navy, blue, 0f))
                        g.FillRectangle(b, 0, 0, header.Width, header.Height);
                    DrawBrandLockup(g, 20, header.Height / 2);
                    using (Pen divider = new Pen(Color.FromArgb(90, 255, 255, 255))) {
                        // The divider at x=230 separates the brand lockup from the heading text,
                        // which starts at x=246.
                        g.DrawLine(divider, 230, 16, 230, header.Height - 16);
                    }
                    using (Font fHead = new Font("Segoe UI Semibold", 14))
                        TextRenderer.DrawText(g, "Kilidi Aç", fHead, new Rectangle(246, 0, header.Width - 260, header.Height), Color.White, TextFormatFlags.VerticalCenter);
                };

                // Centered horizontally: (470 - 96) / 2 = 187.
                Panel iconHolder = new Panel { Size = new Size(96, 96), Location = new Point((W - 96) / 2, 78), BackColor = Color.Transparent };
                iconHolder.Paint += delegate(object s, PaintEventArgs e) {
                    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush ringBg = new SolidBrush(Color.FromArgb(242, 247, 253))) g.FillEllipse(ringBg, 0, 0, 95, 95);
                    using (SolidBrush inner = new SolidBrush(Color.FromArgb(226, 237, 251))) g.FillEllipse(inner, 10, 10, 75, 75);
                    // All lock coordinates are relative to the 96x96 holder, so the picture moves
                    // with the panel.
                    Rectangle lockRect = new Rectangle(33, 22, 30, 50);
                    using (GraphicsPath lb = RR(lockRect, 7))
                    using (LinearGradientBrush lg = new LinearGradientBrush(lockRect, Color.FromArgb(70, 140, 230), Color.FromArgb(24, 90, 200), 90f))
                        g.FillPath(lg, lb);
                    using (GraphicsPath innerPanel = RR(new Rectangle(36, 28, 24, 36), 3))
                    using (SolidBrush panelFill = new SolidBrush(Color.FromArgb(235, 244, 255))) g.FillPath(panelFill, innerPanel);
                    using (SolidBrush dot = new SolidBrush(Color.FromArgb(200, 255, 255, 255))) g.FillEllipse(dot, 46, 66, 4, 4);
                    using (SolidBrush sc = new SolidBrush(Color.FromArgb(40, 110, 215))) {
                        g.FillRectangle(sc, 39, 40, 5, 6);
                        g.FillRectangle(sc, 46, 40, 5, 6);
                        g.FillRectangle(sc, 53, 40, 5, 6);
                    }
                    SecDraw.CheckBadge(g, new RectangleF(56, 56, 18, 18), Color.FromArgb(16, 185, 129));
                };

                Label title = new Label { Text = "Program Kilitli", Location = new Point(0, 182), Size = new Size(W, 28),
                    Font = new Font("Segoe UI Semibold", 15), ForeColor = navy, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
                Label sub = new Label { Text = "Google Authenticator uygulamasındaki 6 haneli kodu girin.", Location = new Point(30, 214), Size = new Size(W - 60, 32),
                    Font = new Font("Segoe UI", 9.75f), ForeColor = Color.FromArgb(96, 104, 118), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };

                // The code boxes get the dialog width minus 40 pixels on each side: 470 - 80 =
                // 390.
                CodeBoxes otp = new CodeBoxes { Location = new Point(40, 250), Size = new Size(W - 80, 58), Accent = blue };
                Label msg = new Label { Text = "", Location = new Point(20, 308), Size = new Size(W - 40, 20), Font = new Font("Segoe UI", 9),
                    ForeColor = errRed, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
                Button bOk = new Button { Size = new Size(170, 44), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10.5f) };
                MakeFlatRoundButton(bOk, 11, Color.White, blue, Color.FromArgb(33, 112, 205), Color.FromArgb(18, 88, 170), blue, 0, Color.White, "Kilidi Aç", '\uE785', 15);
                // Setting DialogResult makes a click close the dialog as Cancel, leaving ok and
                // logout false, so the method returns false.
                Button bCancel = new Button { Size = new Size(120, 44), Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10), DialogResult = DialogResult.Cancel };
                MakeFlatRoundButton(bCancel, 11, Color.White, Color.White, Color.FromArgb(244, 247, 251), Color.FromArgb(236, 240, 245), Color.FromArgb(205, 211, 220), 1.3f, Color.FromArgb(78, 88, 103), "Vazgeç", '\uE711', 12);
                // The two buttons are centered as a group: 170 + 12 + 120 = 302, so bOk starts at
                // (470 - 302) / 2 = 84 and bCancel at 84 + 170 + 12 = 266.
                int buttonGap = 12, buttonsWidth = bOk.Width + buttonGap + bCancel.Width;
                bOk.Location = new Point((W - buttonsWidth) / 2, 332);
                bCancel.Location = new Point(bOk.Right + buttonGap, 332);

                LinkLabel llOut = new LinkLabel { Text = "Telefonum yanımda değil — Oturumu Güvenli Kapat", AutoSize = false, Size = new Size(W, 20),
                    Location = new Point(0, 378), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8.5f),
                    LinkColor = errRed, ActiveLinkColor = errRed, BackColor = Color.Transparent, LinkBehavior = LinkBehavior.HoverUnderline };
                // Abort closes the dialog with logout set, and the sign-out happens only after the
                // dialog is gone.
                llOut.LinkClicked += delegate { logout = true; dlg.DialogResult = DialogResult.Abort; dlg.Close(); };
                Action tryUnlock = delegate {
                    // The button, the Completed event and Enter all call this action, so while
                    // State is anything but Idle a further trigger does nothing.
                    if (otp.State != CodeBoxes.Idle) return;
                    if (otp.Code.Length != 6) { msg.ForeColor = errRed; msg.Text = "Lütfen 6 haneli kodu girin."; otp.Focus(); return; }
                    msg.ForeColor = Color.FromArgb(96, 104, 118); msg.Text = "Kod doğrulanıyor…";
                    // The predicate checks authedUser again because the user may have been cleared
                    // by the time the code is checked. The last callback only switches the message
                    // to a green confirmation.
                    RunCodeCheck(otp, c => authedUser != null && Totp.Verify(authedUser.Secret, c, 1),
                        () => { ok = true; dlg.DialogResult = DialogResult.OK; dlg.Close(); },
                        () => {
                            // lockFails is a form field that this method never resets, so failures
                            // add up across separate openings of the dialog. For example, after
                            // the third failure the message shows 2 attempts left.
                            lockFails++;
                            if (authedUser != null) Log("Kilit açma: hatalı Authenticator kodu (" + lockFails + "/" + 5 + ").");
                            // The fifth failure closes the dialog the same way as the sign-out
                            // link, and the text after the dialog tells the two apart by the
                            // counter.
                            if (lockFails >= 5) {
                                logout = true; dlg.DialogResult = DialogResult.Abort; dlg.Close();
                            } else {
                                msg.ForeColor = errRed; msg.Text = "Kod hatalı veya süresi geçti. Kalan deneme: " + (5 - lockFails);
                                otp.Focus();
                            }
                        },
                        () => { msg.ForeColor = Color.FromArgb(22, 150, 80); msg.Text = "✓ Kod doğrulandı — kilit açılıyor…"; });
                };
                bOk.Click += (s, e) => tryUnlock();
                otp.Completed += c => tryUnlock();
                // Handled and SuppressKeyPress stop the Enter key from going on to the focused
                // control after the unlock attempt starts.
                dlg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; e.SuppressKeyPress = true; tryUnlock(); } };

                dlg.Controls.AddRange(new Control[] { iconHolder, title, sub, otp, msg, bOk, bCancel, llOut, header });
                // CancelButton makes Escape act like Vazgeç.
                dlg.CancelButton = bCancel;
                // Focus is set in Shown because the boxes cannot take focus before the dialog is
                // visible.
                dlg.Shown += (s, e) => otp.Focus();
                // ShowDialog blocks here until one of the close paths runs, with the main form as
                // owner.
                dlg.ShowDialog(this);
            }
            // A sign-out returns false whether it came from the link or from too many failures.
            // Only the failure case adds a warning box, and the counter picks the reason text
            // passed to SecureLogout.
            if (logout) { bool tooMany = lockFails >= 5; SecureLogout(tooMany ? "çok sayıda hatalı kilit açma denemesi" : "kilit ekranından"); if (tooMany) MessageBox.Show(this, "Çok sayıda hatalı kod girildi. Güvenliğiniz için oturum kapatıldı.\r\nTekrar kullanmak için Yetkili Giriş yapın.", "Oturum Kapatıldı", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            return ok;
        }

        // Hoş Geldiniz sayfasındaki oturum güvenliği kartı: girişi kilitle ve
        // oturumu güvenli kapat butonları.
        private Control MakeSessionCard(int W) {
            Color card = Theme.Card, border = Theme.CardBorder;
            // The panel takes the page background, and the card is painted as a rounded shape
            // inside it, so the corners show the page color.
            Panel p = new Panel { Width = W, Height = 82, BackColor = Theme.Background, Margin = new Padding(0, 0, 0, 14) };
            p.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                // The path is one pixel smaller than the panel so the border pen is not clipped at
                // the right and bottom.
                using (GraphicsPath cp = RR(new Rectangle(0, 0, p.Width - 1, p.Height - 1), 12)) {
                    using (SolidBrush cb = new SolidBrush(card)) g.FillPath(cb, cp);
                    using (Pen bp = new Pen(border)) g.DrawPath(bp, cp);
                }
                SecDraw.Shield(g, new RectangleF(20, 24, 28, 32), Color.FromArgb(92, 166, 248), Color.FromArgb(24, 96, 214), 1);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using (Font f1 = new Font("Segoe UI Semibold", 10.5f))
                    TextRenderer.DrawText(g, "Oturum Güvenliği", f1, new Point(62, 18), Theme.Text, TextFormatFlags.NoPadding);
                // The text box width leaves the right side for the buttons. For example, with W =
                // 900 the wrapped text gets 900 - 62 - 370 = 468 pixels.
                using (Font f2 = new Font("Segoe UI", 8.75f))
                    TextRenderer.DrawText(g, "Uzaklaşırken girişi kilitleyin, işiniz bitince oturumu güvenli kapatın.",
                        f2, new Rectangle(62, 40, W - 62 - 370, 34), Theme.MutedText, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            };
            Button bLock = new Button { Size = new Size(150, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10) };
            MakeFlatRoundButton(bLock, 10, card, Color.FromArgb(21, 58, 102), Color.FromArgb(32, 76, 128), Color.FromArgb(16, 46, 84), Color.FromArgb(21, 58, 102), 0, Color.White, "Girişi Kilitle", '\uE72E', 15);
            bLock.Click += (s, e) => LockSession();
            Color red = Color.FromArgb(205, 50, 50);
            Button bLogout = new Button { Size = new Size(204, 42), Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 10) };
            // The hover, press and border colors are the card color blended further toward red
            // (7%, 14% and 55%), and a lighter red text is used on the dark theme.
            MakeFlatRoundButton(bLogout, 10, card, card, Theme.Mix(card, red, 0.07f), Theme.Mix(card, red, 0.14f), Theme.Mix(card, red, 0.55f), 1.3f, Theme.Dark ? Color.FromArgb(255, 125, 125) : red, "Oturumu Güvenli Kapat", '\uE7E8', 14);
            bLogout.Click += (s, e) => SecureLogout("");
            // The buttons are right-aligned from W. With W = 900, bLogout starts at 900 - 18 - 204
            // = 678 and bLock at 678 - 10 - 150 = 518.
            bLogout.Location = new Point(W - 18 - bLogout.Width, 20);
            bLock.Location = new Point(bLogout.Left - 10 - bLock.Width, 20);
            p.Controls.Add(bLock); p.Controls.Add(bLogout);
            return p;
        }

        // Kayıtlı telefonu GSM'in yerel kısmına (10 hane) çevirir: baştaki "90" veya "0"
        // öneki atılır, depolanan biçimden bağımsız aynı sonucu verir.
        private static string LocalGsm(string phone) {
            string d = AuthStore.NormPhone(phone);
            // For example, "90" followed by ten digits loses the 90, and "0" followed by ten
            // digits loses the 0. Any other length or prefix is returned as NormPhone gave it.
            if (d.Length == 12 && d.StartsWith("90")) d = d.Substring(2);
            else if (d.Length == 11 && d.StartsWith("0")) d = d.Substring(1);
            return d;
        }

        // Bu makineyi tanımlayan kalıcı kimlik (kayıt defteri makine GUID'i) — yeniden
        // kuruluma kadar değişmez.
        private static string MachineId() {
            try {
                // The 64-bit registry view is opened so a 32-bit process reads the real value
                // instead of the redirected WOW6432Node copy.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    string guid = k == null ? null : k.GetValue("MachineGuid") as string;
                    // The value is upper-cased so the same machine always gives the same string.
                    if (!string.IsNullOrEmpty(guid)) return guid.ToUpperInvariant();
                }
            } catch { }
            // A missing key, an empty value or any registry error all lead to the same fallback
            // text.
            return "Alınamadı";
        }

        // Özel LAN IP'si — cihaz/ağ için kaba bir tanımlayıcı (NAT arkasındaki yerel adres).
        private static string LocalIPv4() {
            try {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    // Interfaces that are down or loopback are skipped.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties p = ni.GetIPProperties();
                    if (!p.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))) continue;
                    foreach (UnicastIPAddressInformation ua in p.UnicastAddresses)
                        if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address)) return ua.Address.ToString();
                }
            } catch { }
            // An empty string means no matching adapter was found or the lookup threw.
            return "";
        }

        // Public IP'ye arka planda bakar (ağ G/Ç'si UI iş parçacığını kilitlemesin diye),
        // oturum başına bir kez alınır. Başarısız olursa "" kalır.
        private void FetchLoginIp(Action onDone) {
            // Once loginPublicIp holds any value, even "" after a failed lookup, or a lookup is
            // already running, the method returns at once and onDone is not called.
            if (loginPublicIp != null || loginIpFetching) return;
            loginIpFetching = true;
            // The network call runs on a thread-pool thread, and the fields are only touched later
            // on the UI thread.
            Task.Run(() => {
                string v = "";
                try {
                    v = (Accounts.PublicIp() ?? "").Trim();
                    IPAddress addr;
                    // Any reply that does not parse as an IP address, such as an error page, is
                    // stored as "".
                    if (!IPAddress.TryParse(v, out addr)) v = "";
                } catch { v = ""; }
                // BeginInvoke moves the field updates, the log line and onDone onto the UI thread.
                // The catch drops the result if the call fails, for example after the form's
                // handle is gone, and loginIpFetching then stays true.
                try { BeginInvoke((Action)(() => { loginPublicIp = v; loginIpFetching = false; if (v.Length > 0 && authedUser != null) Log("Oturum IP adresi: " + v + "."); if (onDone != null) onDone(); })); } catch { }
            });
        }
    }
}
