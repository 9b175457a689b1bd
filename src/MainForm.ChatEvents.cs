/*
 * Builds a modal dialog that offers the install link for copying or sending by e-mail, and
 * connects the chat client's events to the main window. Each chat callback first saves its data
 * (ChatStore, AvatarStore) on the thread that raised it, then sends UI updates through
 * BeginInvoke, and skips them while the window handle does not exist yet. StartChat loads the
 * notification flags, stops any earlier client and subscribes all four handlers before Start, so
 * no event arrives unhandled. Alerts read the shared notifSound and notifFlash flags, and the
 * shake routine keeps its state in shakeTimer, shakeOrigin, shaking and shakeTicksLeft between
 * calls.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        private void ShowRecommend()
        {
            // A configured self-update URL wins; an empty or null setting falls back to the fixed
            // address, so the dialog never shows a blank link.
            string link = !string.IsNullOrEmpty(settings.SelfUpdateUrl) ? settings.SelfUpdateUrl : "https://github.com/example-user/program-indirme";
            // The using block disposes the dialog and all child controls once ShowDialog returns.
            using (Form f = new Form())
            {
                f.Text = "Arkadaşına Öner";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(460, 300);
                f.BackColor = Color.White;

                Label lbl = new Label
                {
                    Text = "SEGATA Security'yi bir arkadaşınıza önerin. Aşağıdaki kurulum bağlantısını paylaşabilir veya doğrudan e-posta ile gönderebilirsiniz.",
                    Location = new Point(18, 16),
                    Size = new Size(424, 44),
                    Font = new Font("Segoe UI", 9.5f),
                    ForeColor = Color.FromArgb(70, 75, 85)
                };
                TextBox tb = new TextBox { Text = link, Location = new Point(18, 66), Width = 320, Font = new Font("Segoe UI", 9f), ReadOnly = true };
                Button btnCopy = new Button
                {
                    Text = "Kopyala",
                    Location = new Point(344, 65),
                    Size = new Size(98, 26),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Theme.Card,
                    ForeColor = Theme.Text,
                    Cursor = Cursors.Hand
                };
                btnCopy.FlatAppearance.BorderColor = Theme.CardBorder;
                // Clipboard access can throw when another process holds the clipboard; the catch
                // keeps the dialog open and the button text unchanged in that case.
                btnCopy.Click += (s, e) => { try { Clipboard.SetText(link); btnCopy.Text = "Kopyalandı ✓"; } catch { } };

                // ── E-posta ile gönder ──
                Label lblOr = new Label
                {
                    Text = "— veya e-posta ile gönder —",
                    Location = new Point(18, 108),
                    Size = new Size(424, 18),
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(140, 145, 155),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                Label lblTo = new Label
                {
                    Text = "Arkadaşınızın e-posta adresi",
                    Location = new Point(20, 134),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(90, 95, 105)
                };
                TextBox tbTo = new TextBox
                {
                    Location = new Point(20, 156),
                    Width = 424,
                    Font = new Font("Segoe UI", 10.5f)
                };
                Label msg = new Label
                {
                    Location = new Point(20, 190),
                    Size = new Size(424, 18),
                    Font = new Font("Segoe UI", 8.5f),
                    ForeColor = Color.FromArgb(120, 125, 135)
                };
                Button btnSend = new Button
                {
                    Text = "E-posta Gönder",
                    Location = new Point(20, 220),
                    Size = new Size(180, 34),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Theme.Primary,
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI Semibold", 9.5f),
                    Cursor = Cursors.Hand
                };
                btnSend.FlatAppearance.BorderSize = 0;
                btnSend.Click += (s, e) =>
                {
                    string to = tbTo.Text.Trim();
                    if (to.IndexOf('@') < 1 || to.IndexOf('.') < 0)
                    {
                        msg.ForeColor = Color.FromArgb(200, 60, 60);
                        msg.Text = "Geçerli bir e-posta adresi girin.";
                        return;
                    }
                    // If SMTP is not set up, the send stops here and the user is pointed back to
                    // the copy button.
                    if (!Mailer.Configured)
                    {
                        msg.ForeColor = Color.FromArgb(200, 60, 60);
                        msg.Text = "E-posta gönderimi yapılandırılmamış (SMTP). Bağlantıyı kopyalayıp paylaşabilirsiniz.";
                        return;
                    }
                    // The sender name comes from MyName, so a signed-out user yields a body that
                    // starts with a space.
                    string body = MyName() + " sizi SEGATA Security'yi kullanmaya davet ediyor.\r\n\r\nKurulum bağlantısı:\r\n" + link + "\r\n\r\nSEGATA Security — Dijital Dünyada Güvendesiniz.";
                    msg.ForeColor = Color.FromArgb(120, 125, 135);
                    msg.Text = "Gönderiliyor...";
                    // The button is disabled and DoEvents lets the "sending" text paint before
                    // Mailer.Send blocks the UI thread.
                    btnSend.Enabled = false;
                    Application.DoEvents();
                    string err;
                    // Send reports failure through its return value and err, and err is shown
                    // verbatim in the status label.
                    bool sent = Mailer.Send(to, "SEGATA Security önerisi", body, out err);
                    btnSend.Enabled = true;
                    if (sent)
                    {
                        msg.ForeColor = Color.FromArgb(22, 128, 90);
                        msg.Text = "Öneri e-postası gönderildi: " + to;
                    }
                    else
                    {
                        msg.ForeColor = Color.FromArgb(200, 60, 60);
                        msg.Text = "Gönderilemedi: " + err;
                    }
                };

                Button ok = new Button { Text = "Kapat", DialogResult = DialogResult.OK, Location = new Point(366, 220), Size = new Size(78, 34), FlatStyle = FlatStyle.Flat };
                f.Controls.AddRange(new Control[] { lbl, tb, btnCopy, lblOr, lblTo, tbTo, msg, btnSend, ok });
                // AcceptButton makes Enter close the dialog, even while the e-mail box has focus.
                f.AcceptButton = ok;
                // Theme.AutoTheme runs after all controls are added so that it can reach every
                // child.
                Theme.AutoTheme(f);
                f.ShowDialog(this);
            }
        }


        // ───────────────────── Sohbet istemcisi ─────────────────────

        private string MyPhone()
        {
            // An empty string stands for no signed-in user, and callers treat a zero length as "no
            // phone".
            return authedUser != null ? AuthStore.NormPhone(authedUser.Phone) : "";
        }

        private string MyName()
        {
            if (authedUser == null) return "";
            // Missing names count as empty and Trim removes the joining space. For example
            // FirstName "Ada" with a null LastName gives "Ada"; if both are empty the e-mail is
            // used, and "" if that is null too.
            string n = ((authedUser.FirstName ?? "") + " " + (authedUser.LastName ?? "")).Trim();
            return n.Length > 0 ? n : (authedUser.Email ?? "");
        }

        private void StartChat()
        {
            // Chat needs both a user and a usable phone, which also serves as the local chat
            // identity.
            if (authedUser == null) return;
            string phone = MyPhone();
            if (phone.Length == 0) return;
            LoadNotifPrefs();
            // Any earlier client is stopped before the online check, so going offline leaves the
            // old, stopped instance in chat.
            try { if (chat != null) chat.Stop(); } catch { }
            if (!Accounts.Online) return;
            // All four handlers are attached before Start so that events raised right after
            // connecting are not lost.
            chat = new ChatClient(Accounts.ChatUrl, Accounts.Token, phone);
            chat.OnMessage += ChatOnMessage;
            chat.OnStatus += ChatOnStatus;
            chat.OnNudge += ChatOnNudge;
            chat.OnPhoto += ChatOnPhoto;
            chat.Start();
        }

        // Görünüm/ses ayarları kayıt defteri: HKCU\Software\ElmeZo
        private void LoadNotifPrefs()
        {
            try
            {
                // OpenSubKey returns null when the key was never written, and the current defaults
                // then stay in place.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\ElmeZo"))
                {
                    if (k == null) return;
                    string s = k.GetValue("ChatNotifSound") as string;
                    string fl = k.GetValue("ChatNotifFlash") as string;
                    // Each flag changes only when its value exists; any stored string other than
                    // "0" turns it on.
                    if (s != null) notifSound = s != "0";
                    if (fl != null) notifFlash = fl != "0";
                }
            }
            catch { }
        }

        private void SaveNotifPrefs()
        {
            try
            {
                // CreateSubKey opens the key or creates it, and the flags are written as "1" or
                // "0" to match LoadNotifPrefs.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\ElmeZo"))
                {
                    k.SetValue("ChatNotifSound", notifSound ? "1" : "0");
                    k.SetValue("ChatNotifFlash", notifFlash ? "1" : "0");
                }
            }
            catch { }
        }

        private void ChatOnMessage(ChatMessage m)
        {
            if (authedUser == null) return;
            // The message is stored before the handle check, so it is kept even when no UI update
            // can happen.
            ChatStore.Append(MyPhone(), m);
            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // The message counts as seen only if the window has focus, the sender's
                    // conversation is open on the chat page, and no lock overlay covers it;
                    // otherwise it adds to the unread count and alerts.
                    bool focused = ContainsFocus && chatPeer == m.Peer && currentPage == "Sohbet"
                                   && lockOverlay == null;
                    if (!focused) AddUnread(m.Peer);
                    RefreshChatList();
                    // A bubble is drawn only when the message column for this peer still exists,
                    // so closed conversations rely on the stored history.
                    if (chatPeer != null && chatPeer == m.Peer && chatMsgCol != null && !chatMsgCol.IsDisposed)
                        AddBubble(m);
                    if (!focused) NotifyIncoming();
                }));
            }
            catch { }
        }

        private void ChatOnNudge(string peer, string name)
        {
            if (authedUser == null) return;
            ChatMessage m = new ChatMessage();
            // The fixed Mid "n" marks nudge entries, which are built locally instead of coming
            // from the server.
            m.Mid = "n";
            // Unix epoch milliseconds in UTC, computed by hand because the target framework offers
            // no helper on DateTime.
            m.Ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            m.Outgoing = false;
            m.Peer = peer;
            m.PeerName = name;
            m.Text = "Sizi dürttü!  \U0001F44B";
            m.Status = "recv";
            ChatStore.Append(MyPhone(), m);

            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    if (navChat != null) navChat.Visible = true;
                    // While locked or during a busy operation the nudge only alerts, so the
                    // current screen is not changed.
                    if (lockOverlay != null || opBusy)
                    {
                        AddUnread(peer);
                        RefreshChatList();
                        try { FlashTaskbar(); } catch { }
                        System.Media.SystemSounds.Exclamation.Play();
                        return;
                    }
                    // Otherwise the nudge opens the sender's conversation and shakes the window
                    // for 4 seconds.
                    NavigateTo("Sohbet");
                    OpenChat(peer, name);
                    FocusAndShake(4);
                    System.Media.SystemSounds.Exclamation.Play();
                }));
            }
            catch { }
        }

        // Yeni gelen mesaj bildirimi — seçili ses & yanıp sönen görev çubuğu
        private void NotifyIncoming()
        {
            try { if (notifSound) System.Media.SystemSounds.Asterisk.Play(); } catch { }
            try { if (notifFlash) FlashTaskbar(); } catch { }
        }

        // Profil fotoğrafı — kısa bağlantıysa BİZ de kendimizinkini (varsa) geri gönderiyoruz:
        // böylece kendisini geçici olarak açan alıcı da bizim fotoğrafımızı görüyor. Geri
        // gönderim döngü olmasın diye yalnızca alınan fotoğrafı gönderenlere yapılır.
        private void ChatOnPhoto(string peer, string name, byte[] png)
        {
            if (authedUser == null) return;
            // The photo is saved before any UI work, so the chat list and header redraw with the
            // new image.
            AvatarStore.SavePeerBytes(peer, png);
            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    RefreshChatList();
                    if (chatHeadSlot != null && !chatHeadSlot.IsDisposed && chatPeer == peer)
                        chatHeadSlot.Invalidate();
                    if (chatMsgCol != null && !chatMsgCol.IsDisposed && chatPeer == peer)
                        chatMsgCol.Invalidate(true);
                }));
            }
            catch { }
            // This runs after the UI work is queued and on the callback's thread; SendMyPhotoTo
            // decides for itself whether to send.
            SendMyPhotoTo(peer);
        }

        private void SendMyPhotoTo(string phone)
        {
            try
            {
                if (chat == null || !chat.Connected || authedUser == null) return;
                string to = AuthStore.NormPhone(phone);
                if (to.Length == 0) return;
                // photoSentTo is shared between threads, so reads and writes lock it; each peer
                // gets our photo at most once per successful send.
                lock (photoSentTo)
                {
                    if (photoSentTo.Contains(to)) return;
                }
                byte[] b = AvatarStore.OwnPhotoBytes(authedUser.Email);
                if (b == null) return;
                // A peer is recorded only after a successful send, so a failed attempt is tried
                // again on the next photo from that peer.
                if (chat.SendPhoto(to, MyName(), b))
                    lock (photoSentTo) { photoSentTo.Add(to); }
            }
            catch { }
        }

        private void ChatOnStatus(bool connected)
        {
            try
            {
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // The status line is updated only while a conversation is open and its label
                    // still exists.
                    if (chatPeerStatus != null && !chatPeerStatus.IsDisposed && chatPeer != null)
                        SetPeerStatus(connected);
                }));
            }
            catch { }
        }

        private void SetPeerStatus(bool connected)
        {
            if (chatPeerStatus == null) return;
            if (string.IsNullOrEmpty(chatPeer))
            {
                chatPeerStatus.Text = "";
                return;
            }
            // Green means connected and amber means waiting; the end-to-end encryption note
            // appears in both states.
            if (connected)
            {
                chatPeerStatus.Text = "● çevrimiçi  ·  uçtan uca şifreli";
                chatPeerStatus.ForeColor = Color.FromArgb(34, 197, 94);
            }
            else
            {
                chatPeerStatus.Text = "● bağlantı bekleniyor…  ·  uçtan uca şifreli";
                chatPeerStatus.ForeColor = Color.FromArgb(234, 160, 60);
            }
            // Çevrimiçilik halkası + durum nokta rengi, bağlantı durumuna göre güncellenir
            if (chatHeadSlot != null) chatHeadSlot.Invalidate();
        }

        // Bildirimlerin gerçekten öne gelmesi için: pencereyi aç, odağı al (öne geçir) ve kısa
        // titret. Simge durumundaysa normale döndürür.
        private void FocusAndShake(int seconds)
        {
            try
            {
                // Activate and the shake both need a restored window, since StartShake does
                // nothing unless the state is Normal.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                // Setting TopMost on and back off raises the window above others without leaving
                // it always on top.
                bool wasTop = TopMost;
                TopMost = true;
                TopMost = wasTop;
                BringToFront();
            }
            catch { }
            StartShake(seconds);
        }

        private void StartShake(int seconds)
        {
            // A maximized or minimized window is not moved.
            if (WindowState != FormWindowState.Normal) return;
            if (shakeTimer == null)
            {
                // The timer is created once and reused, so repeated nudges do not add extra Tick
                // handlers.
                shakeTimer = new System.Windows.Forms.Timer();
                shakeTimer.Interval = 28;
                shakeTimer.Tick += ShakeTick;
            }
            // The origin is captured only when no shake is running, so a nudge during a shake does
            // not lock in a displaced position as home.
            if (!shaking) shakeOrigin = Location;
            shaking = true;
            // The tick count is the duration divided by the 28 ms interval, using integer
            // division: 4 seconds gives 4000 / 28 = 142 ticks, a little under 4 seconds.
            shakeTicksLeft = seconds * 1000 / 28;
            if (!shakeTimer.Enabled) shakeTimer.Start();
        }

        private void ShakeTick(object sender, EventArgs e)
        {
            // When the count runs out the timer stops and the window returns exactly to its
            // origin.
            if (shakeTicksLeft <= 0)
            {
                shakeTimer.Stop();
                Location = shakeOrigin;
                shaking = false;
                return;
            }
            int amp = 9;
            // Next's upper bound is exclusive, so each axis moves by -9 to +9 pixels around the
            // fixed origin, and the offsets do not add up over ticks.
            Location = new Point(shakeOrigin.X + chatRnd.Next(-amp, amp + 1),
                                 shakeOrigin.Y + chatRnd.Next(-amp, amp + 1));
            shakeTicksLeft--;
        }

        // Odak dışıyken — görev çubuğunu ve simgeyi yakıp söndürür (Windows'un FlashWindowEx'i)
        private void FlashTaskbar()
        {
            try
            {
                FLASHWINFO info = new FLASHWINFO();
                info.cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO));
                info.hwnd = Handle;
                // FLASHW_ALL flashes both the caption and the taskbar button, and FLASHW_TIMERNOFG
                // keeps flashing until the window comes to the foreground.
                info.dwFlags = 0x00000003 /* FLASHW_ALL */ | 0x0000000C /* FLASHW_TIMERNOFG */;
                // With FLASHW_TIMERNOFG set, the stop depends on focus rather than this count, and
                // a timeout of 0 uses the system cursor blink rate.
                info.uCount = 5;
                info.dwTimeout = 0;
                FlashWindowEx(ref info);
            }
            catch { }
        }
    }
}
