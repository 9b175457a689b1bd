/*
 * Builds the pending sign-up review dialog, stores the login encrypted for the current Windows
 * user, filters clicks, drives preview modes, and locks, unlocks or ends the session. Shared form
 * state links these parts. authedUser gates protected features through EnsureLoggedIn. opBusy and
 * the last-click timestamps feed FeatureGate and NavClick. lockOverlay, lockDisabled and
 * lockHiddenForms record what LockSession changed so that UnlockSession or SecureLogout can undo
 * it. SecureLogout removes the lock first, then closes windows, stops chat, ends the account token
 * and clears the user fields, and only then navigates home.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows.Forms.VisualStyles;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Builds the whole dialog anew on every call and caches nothing, so each opening fetches
        /// the account list again through reload.
        /// </summary>
        private void ShowPendingDialog()
        {
            // These colours are captured by the paint and row closures below, so they stay valid
            // for as long as the dialog lives.
            Color navy = Color.FromArgb(28, 48, 74), gold = Color.FromArgb(182, 136, 48);
            Color mutedC = Color.FromArgb(124, 126, 132), fbord = Color.FromArgb(221, 215, 204);
            Color okGreen = Color.FromArgb(22, 150, 90), errRed = Color.FromArgb(200, 60, 60);

            Form dlg = new Form {
                Text = "Bekleyen Talepler", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, ClientSize = new Size(560, 420), BackColor = Color.White,
                Font = new Font("Segoe UI", 9.5f)
            };
            // Any failure while copying the owner's icon is ignored, so the dialog still opens.
            try { dlg.Icon = this.Icon; } catch { }
            Panel head = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = navy };
            // Paints a 3-pixel gold strip along the bottom edge, rows 55 to 57 of the 58-pixel
            // header, and draws the title at (20,16) with no text padding.
            head.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (SolidBrush gb = new SolidBrush(gold)) g.FillRectangle(gb, 0, head.Height - 3, head.Width, 3);
                using (Font hf = new Font("Segoe UI Semibold", 13f))
                    TextRenderer.DrawText(g, "Bekleyen Kullanıcı Talepleri", hf, new Point(20, 16), Color.White, TextFormatFlags.NoPadding);
            };
            FlowLayoutPanel list = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = Color.White, Padding = new Padding(14, 12, 14, 12)
            };

            // Declared as null first so the lambda can refer to itself; the approve and reject
            // handlers created inside it call reload to rebuild the list.
            Action reload = null;
            reload = () =>
            {
                while (list.Controls.Count > 0) list.Controls[0].Dispose();
                List<AuthUser> users = Accounts.List();
                // A null list is treated as a failed fetch and shown in red together with
                // Accounts.LastError, which keeps it apart from the empty-but-successful case
                // below.
                if (users == null)
                {
                    list.Controls.Add(new Label { Text = "Talepler alınamadı. " + Accounts.LastError, AutoSize = true,
                        MaximumSize = new Size(500, 0), ForeColor = errRed, Font = new Font("Segoe UI", 10f),
                        Margin = new Padding(6, 10, 0, 0) });
                    return;
                }
                // Only the exact, case-sensitive status "Pending" is listed; users with any other
                // status are left out.
                List<AuthUser> pend = users.Where(x => x.Status == "Pending").ToList();
                if (pend.Count == 0)
                {
                    list.Controls.Add(new Label { Text = "Bekleyen talep yok.", AutoSize = true, ForeColor = mutedC,
                        Font = new Font("Segoe UI", 10f), Margin = new Padding(6, 10, 0, 0) });
                    return;
                }
                foreach (AuthUser u in pend)
                {
                    // Copied into locals so each row's click handlers capture this row's email and
                    // role.
                    string email = u.Email;
                    AuthRole role = u.Role;

                    // Rows are 516 wide, which leaves 16 pixels spare within the 532-pixel inner
                    // width (560 minus 14 padding on each side).
                    Panel row = new Panel { Width = 516, Height = 64, Margin = new Padding(0, 0, 0, 10), BackColor = Color.FromArgb(249, 247, 242) };
                    row.Paint += (s, e) =>
                    {
                        // The border is drawn at Width-1 and Height-1 because GDI+ DrawRectangle
                        // includes the right and bottom edge pixels, so full dimensions would fall
                        // outside the panel.
                        using (Pen pen = new Pen(fbord)) e.Graphics.DrawRectangle(pen, 0, 0, row.Width - 1, row.Height - 1);
                    };
                    Label name = new Label { Text = email, AutoSize = true, Location = new Point(14, 12),
                        ForeColor = navy, Font = new Font("Segoe UI Semibold", 10f), BackColor = Color.Transparent };
                    Label sub = new Label { Text = "İstenen rol: " + AuthRoles.Display(role), AutoSize = true,
                        Location = new Point(14, 36), ForeColor = mutedC, Font = new Font("Segoe UI", 8.75f), BackColor = Color.Transparent };
                    // Approve spans x 410 to 502 and Reject, placed left of it, spans 314 to 402,
                    // which leaves an 8-pixel gap between them.
                    Button ap = new Button { Text = "Onayla", Size = new Size(92, 30), Location = new Point(410, 17),
                        FlatStyle = FlatStyle.Flat, BackColor = okGreen, ForeColor = Color.White,
                        Font = new Font("Segoe UI Semibold", 9.5f), Cursor = Cursors.Hand };
                    ap.FlatAppearance.BorderSize = 0;
                    Button rj = new Button { Text = "Reddet", Size = new Size(88, 30), Location = new Point(314, 17),
                        FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = errRed,
                        Font = new Font("Segoe UI", 9.5f), Cursor = Cursors.Hand };
                    rj.FlatAppearance.BorderColor = fbord;
                    // Approve runs without a confirmation prompt. On failure it shows LastError
                    // and leaves the list untouched. On success it logs, sends the approval mail
                    // with this dialog as owner, refreshes the main window's pending button and
                    // rebuilds the list.
                    ap.Click += (s, e) =>
                    {
                        if (!Accounts.Approve(email))
                        { MessageBox.Show(dlg, Accounts.LastError, "Onayla", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        Log("Kullanıcı talebi onaylandı: " + email + ".");
                        SendApprovalMail(dlg, email);
                        UpdatePendingButton();
                        reload();
                    };
                    rj.Click += (s, e) =>
                    {
                        // Rejecting asks for a Yes/No confirmation first; any answer other than
                        // Yes cancels before anything is sent to Accounts.
                        if (MessageBox.Show(dlg, email + " talebi reddedilsin mi?", "Reddet", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                            != DialogResult.Yes) return;
                        if (!Accounts.Reject(email))
                        { MessageBox.Show(dlg, Accounts.LastError, "Reddet", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        Log("Kullanıcı talebi reddedildi: " + email + ".");
                        string mErr;
                        // A mail failure does not undo the rejection: the outcome is only written
                        // to the log, with mErr as the reason.
                        if (Mailer.Send(email, "Kullanıcı Kaydınız Reddedildi — WELRETOR Security",
                            "Kullanıcı oluşturma talebiniz yetkili tarafından reddedilmiştir.", out mErr))
                            Log("Ret e-postası gönderildi: " + email + ".");
                        else
                            Log("Ret e-postası gönderilemedi (" + email + "): " + mErr);
                        // Both handlers refresh the pending button before rebuilding the list, so
                        // the main window and this dialog show the same state.
                        UpdatePendingButton();
                        reload();
                    };
                    row.Controls.Add(name); row.Controls.Add(sub); row.Controls.Add(ap); row.Controls.Add(rj);
                    list.Controls.Add(row);
                }
            };
            // Fills the list once before the dialog is shown.
            reload();

            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(247, 245, 240) };
            Button close = new Button { Text = "Kapat", Size = new Size(110, 32), Location = new Point(430, 10),
                FlatStyle = FlatStyle.Flat, BackColor = gold, ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10f), Cursor = Cursors.Hand };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (s, e) => dlg.Close();
            foot.Controls.Add(close);
            // Pressing Enter triggers the close button.
            dlg.AcceptButton = close;

            // The Fill panel is added first so it sits lowest in z-order and is docked last. It
            // then takes only the space left after head (added last, docked first at the top) and
            // foot.
            dlg.Controls.Add(list);
            dlg.Controls.Add(foot);
            dlg.Controls.Add(head);
            // Blocks until the dialog is closed; all row actions run inside this modal loop. The
            // form is disposed once it closes.
            using (dlg) dlg.ShowDialog(this);
        }

        // ---- Beni Hatırla: e-postayı + parolayı kullanıcı bağlamlı DPAPI ile şifreleyip kaydeder ----
        void SaveRemember(string email, string pw)
        {
            // Each value is encrypted separately and stored as Base64 under the current user's
            // registry hive, and null inputs become empty strings. Any encryption or registry
            // failure is swallowed, so the caller gets no indication of whether anything was
            // saved.
            try
            {
                // No extra entropy is passed, so only the current Windows user's DPAPI keys can
                // decrypt the value.
                byte[] emailBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(email ?? ""), null, DataProtectionScope.CurrentUser);
                byte[] passBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(pw ?? ""), null, DataProtectionScope.CurrentUser);
                // CreateSubKey opens the key if it exists, otherwise creates it, so repeated saves
                // overwrite both values.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\ElmeZo"))
                {
                    k.SetValue("RememberEmail", Convert.ToBase64String(emailBytes));
                    k.SetValue("RememberPass", Convert.ToBase64String(passBytes));
                }
            }
            catch { }
        }
        // Kayıtlı e-postayı/parolayı çözer. Yalnızca bu PC + bu Windows kullanıcısı çözebilir.
        bool LoadRemember(out string email, out string pw)
        {
            // Both outputs start empty, so the early false returns below always hand back empty
            // strings.
            email = ""; pw = "";
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\ElmeZo"))
                {
                    if (k == null) return false;
                    string emailB64 = k.GetValue("RememberEmail") as string;
                    string passB64 = k.GetValue("RememberPass") as string;
                    // An email value is required, but a missing password still counts as
                    // remembered, with pw left empty.
                    if (string.IsNullOrEmpty(emailB64)) return false;
                    // Unprotect throws for data written by another Windows user or another
                    // machine, and FromBase64String throws on malformed text; either case ends in
                    // the catch and returns false.
                    email = System.Text.Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(Convert.FromBase64String(emailB64), null, DataProtectionScope.CurrentUser));
                    if (!string.IsNullOrEmpty(passB64))
                        pw = System.Text.Encoding.UTF8.GetString(
                            ProtectedData.Unprotect(Convert.FromBase64String(passB64), null, DataProtectionScope.CurrentUser));
                    return true;
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Checks only that the email value exists, not that it decrypts, so this can return true
        /// where LoadRemember returns false.
        /// </summary>
        bool HasRemember()
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\ElmeZo")) return k != null && k.GetValue("RememberEmail") != null; }
            catch { return false; }
        }
        void ClearRemember()
        {
            try
            {
                // The key must be opened writable for DeleteValue. The false argument suppresses
                // the exception for a value that is already absent, and the key itself is kept.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\ElmeZo", true))
                {
                    if (k != null) { k.DeleteValue("RememberEmail", false); k.DeleteValue("RememberPass", false); }
                }
            }
            catch { }
        }

        // Aynı tıklama ms içinde ikinci kez gelirse engeller
        static bool Debounce(ref DateTime last, int ms)
        {
            // Accepts a click and records its time only when at least ms milliseconds have passed
            // since the last accepted one; rejected clicks do not move last. With ms 700, clicks
            // at 0, 400 and 800 are accepted, rejected and accepted. A default DateTime lets the
            // first call pass.
            DateTime now = DateTime.Now;
            if ((now - last).TotalMilliseconds < ms) return false;
            last = now;
            return true;
        }

        void NotifyBusy()
        {
            // The status text is set on every call, but the beep below plays at most once every
            // two seconds, tracked through lastBusyNote.
            Status("Devam eden işlem tamamlanmadan yeni bir işlem başlatılamaz. Lütfen bekleyin…", -1);
            if ((DateTime.Now - lastBusyNote).TotalSeconds > 2)
            {
                lastBusyNote = DateTime.Now;
                try { System.Media.SystemSounds.Beep.Play(); } catch { }
            }
        }

        // Özellik tıklamaları: çift tıklama / işlem sürerken filtre + giriş gerektiren özelliklerde koruma
        bool FeatureGate()
        {
            // Order matters: the debounce runs first and records the click time even when the busy
            // or login check then blocks. A double click therefore produces a single busy notice
            // or a single login redirect.
            if (!Debounce(ref lastFeatureClick, 700)) return false;   // çift tıklama
            if (opBusy) { NotifyBusy(); return false; }               // meşgulken yeni başlama
            return EnsureLoggedIn();                                  // Yetkili Giriş zorunlu
        }

        // Menü tıklama filtresi: sayfa zaten aktifse veya animasyon/çift tıklama varsa yok say
        void NavClick(string key)
        {
            // Clicks are ignored while navigating is set and within 300 ms of the last accepted
            // navigation click.
            if (navigating || !Debounce(ref lastNavClick, 300)) return;
            // When signed in, the login menu entry maps to the welcome page, so clicking it there
            // does nothing. NavigateTo still receives the original key.
            string want = (key == "Yetkili Giriş" && authedUser != null) ? "Hoş Geldiniz" : key;
            if (want == currentPage) return;                          // aynı sayfadaysa yeniden animasyon yapma
            NavigateTo(key);
        }

        // Korumalı özellikler için: oturum yoksa Yetkili Giriş sayfasına yönlendirip false döner
        bool EnsureLoggedIn()
        {
            if (authedUser != null) return true;
            ShowLoginRequired();
            return false;
        }

        // ---------------- Önizleme (--preview) ----------------
        internal void PreviewLoginRequired() { ShowLoginRequired(); }
        internal void PreviewKvkk() { ShowKvkkDialog(true); }
        internal void PreviewForcedUpdate() { ShowForcedUpdate(new Version(2, 9, 118, 0), true); }
        // mode: "" = Hoş Geldiniz sayfası, "1" = + kilit ekranı (blur), "3" = + Kullanıcı Bilgileri,
        //       "5" = + Authenticator kodu diyaloğu, "6" = + açık demo Sohbet sohbeti
        internal void PreviewAuthed(string mode)
        {
            // A one-shot timer: the first tick stops and disposes it, so the preview setup runs
            // only once, 3.5 seconds after the form is first shown.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 3500 };
            t.Tick += (s, e) =>
            {
                t.Stop(); t.Dispose();
                // Sets the signed-in user straight from AuthStore.Find, with no login step, and
                // stamps the login time.
                authedUser = AuthStore.Find(SeedAdminEmail);
                authedAt = DateTime.Now;
                NavigateTo("Ana Sayfa");       // hareketsizken ilk Hoş Geldiniz ekranı — blur test edilsin
                NavigateTo("Yetkili Giriş");
                // Refresh repaints before LockSession copies the screen, so the blurred backdrop
                // shows the current page. Mode 2 then also posts the unlock dialog.
                if (mode == "1" || mode == "2") { Refresh(); LockSession();
                    if (mode == "2") BeginInvoke(new Action(() => { if (ShowUnlockDialog()) UnlockSession(); })); }
                // BeginInvoke queues the dialogs on the message loop, so they open only after this
                // tick handler has returned.
                if (mode == "3") BeginInvoke(new Action(ShowUserInfo));
                if (mode == "5") BeginInvoke(new Action(() => PromptForCode(this, SeedAdminEmail, "123456")));
                if (mode == "9") NavigateTo("Klasör Kilidi");
                if (mode == "10") NavigateTo("Hakkında");
                if (mode == "11") NavigateTo("Destek");
                // Sets the global TestMode flag before the page is built.
                if (mode == "12") { BrowserLockConfig.TestMode = true; NavigateTo("Tarayıcı Kilidi"); }   // Test modu ile tarayıcı kilidi önizlemesi
                if (mode == "13") BeginInvoke(new Action(() => ShowServerSetupDialog(new AuthUser { Email = SeedAdminEmail, Role = AuthRole.SuperAdmin }, "")));   // sunucu kurulum diyaloğu
                // Takes the token from an environment variable, which is null when the variable is
                // not set.
                if (mode == "14") { Accounts.Token = Environment.GetEnvironmentVariable("WELRETOR_DEMO_TOKEN"); NavigateTo("Kullanıcılar"); }     // canlı: giriş → Kullanıcılar sayfası
                if (mode == "8") BeginInvoke(new Action(() =>                            // onay bildirim popup'ı
                {
                    AuthUser nu = new AuthUser { Email = "elif@ornek.com", FirstName = "Elif", LastName = "Kaya" };
                    ShowApprovedNotice(nu, DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                }));
                if (mode == "6" || mode == "7")                                          // açık sohbet + sistem dekont balonları (ekran görüntüsü için)
                {
                    authedUser.Phone = "5550000001";
                    // Milliseconds since the Unix epoch in UTC. The offsets below are 10800000 (3
                    // hours), 3000000 (50 minutes) and 240000 (4 minutes).
                    long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                    chatDemoPeers = new List<ChatMessage>
                    {
                        new ChatMessage { Peer = "5329998877", PeerName = "Elif Kaya", Text = "Raporu gönderdim, kontrol eder misin?", Ts = now - 10800000 },
                        new ChatMessage { Peer = "5418887766", PeerName = "Mehmet Demir", Text = "Güncelleme sorunsuz kuruldu.", Outgoing = true, Ts = now - 3000000 },
                        new ChatMessage { Peer = "5321112233", PeerName = "Ahmet Yılmaz", Text = "Teşekkürler, yarın görüşürüz 👍", Ts = now - 240000 }
                    };
                    if (navChat != null) navChat.Visible = true;
                    // Mode 7 sets unread counts of 2 and 1, updates the badge and stays on the
                    // home page; mode 6 goes to the chat page.
                    if (mode == "7") { chatUnread["5329998877"] = 2; chatUnread["5321112233"] = 1; UpdateChatBadge(); NavigateTo("Ana Sayfa"); }
                    else { NavigateTo("Sohbet"); }
                    if (mode == "6")
                    {
                        OpenChat("5321112233", "Ahmet Yılmaz");
                        // Each tuple is (outgoing, text, minutes ago); Ts becomes now minus
                        // minutes times 60000, so 14 gives a time 840000 ms earlier. The last
                        // entry repeats one word 60 times.
                        var seq = new[] {
                        Tuple.Create(false, "Merhaba, program güncellemesi bende çalıştı mı acaba?", 14L),
                        Tuple.Create(true, "Merhaba Ahmet Bey, evet v2.9.130 sorunsuz kuruldu. Hız testi de 87 Mbps çıktı.", 12L),
                        Tuple.Create(false, "Harika, peki güvenlik duvarı uyarısı ne olacak?", 9L),
                        Tuple.Create(true, "Sistem Kontrolleri'nden tek tıkla açabilirsiniz, ben de kontrol ettim.", 7L),
                        Tuple.Create(false, "Teşekkürler, yarın görüşürüz 👍", 4L),
                        Tuple.Create(true, string.Join(" ", Enumerable.Repeat("SELAMLAR", 60)), 2L)};   // uzun mesaj — satır kaydırma testi
                        foreach (var m in seq)
                            AddBubble(new ChatMessage { Mid = "demo", Outgoing = m.Item1, Peer = "5321112233", PeerName = "Ahmet Yılmaz",
                                Text = m.Item2, Ts = now - m.Item3 * 60000, Status = "delivered" });
                    }
                }
            };
            // The timer starts on Shown, so the delay counts from when the window first appears.
            Shown += (s, e) => t.Start();
        }

        // ---- Oturum kilidi: bulanık ekran görüntüsü + açık pencereler gizlenir + kod ile açılan kilit katmanı ----
        void LockSession()
        {
            // Does nothing without a signed-in user or while already locked, so repeated calls
            // never stack overlays.
            if (authedUser == null || lockOverlay != null) return;
            Bitmap shot = null;
            try
            {
                // No screenshot is taken when the form is minimized or has a zero-size client
                // area, and the overlay then gets a null image. Any capture failure also leaves
                // shot null.
                if (WindowState != FormWindowState.Minimized && ClientSize.Width > 0 && ClientSize.Height > 0)
                {
                    using (Bitmap b = new Bitmap(ClientSize.Width, ClientSize.Height))
                    {
                        using (Graphics g = Graphics.FromImage(b))
                            g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                        // b is disposed when the using block ends; only Blur's result is kept.
                        shot = LockOverlay.Blur(b);
                    }
                }
            }
            catch { shot = null; }

            // Other visible forms are hidden and recorded so that UnlockSession shows exactly
            // these again. ToList takes a snapshot before any form changes.
            lockHiddenForms.Clear();
            foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                if (f != this && f.Visible) { try { f.Hide(); lockHiddenForms.Add(f); } catch { } }

            lockDisabled.Clear();
            // Only top-level controls that are enabled now are disabled and recorded, so unlocking
            // will not enable anything that was disabled before. The overlay is added afterwards
            // and stays enabled.
            foreach (Control c in this.Controls) if (c.Enabled) { c.Enabled = false; lockDisabled.Add(c); }

            lockFails = 0;
            // Covers the whole client area and is anchored on all sides, so it follows window
            // resizes.
            lockOverlay = new LockOverlay(shot, MyName(), authedUser.Email, AuthRoles.Display(authedUser.Role))
            {
                Bounds = this.ClientRectangle,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // Each unlock request opens the code dialog, and the session is unlocked only when it
            // returns true.
            lockOverlay.UnlockRequested += () =>
            {
                if (ShowUnlockDialog()) UnlockSession();
            };
            this.Controls.Add(lockOverlay);
            // BringToFront puts the overlay above the disabled controls, and Focus sends keyboard
            // input to it.
            lockOverlay.BringToFront();
            lockOverlay.Focus();
            Log("Giriş kilitlendi: " + authedUser.Email + ".");
            Status("Program kilitli — kilidi açmak için Authenticator kodu gerekli.", -1);
        }

        void UnlockSession()
        {
            // Does nothing when the session is not locked.
            if (lockOverlay == null) return;
            LockOverlay ov = lockOverlay;
            // The field is cleared before teardown, so any nested call sees an unlocked state and
            // returns at once.
            lockOverlay = null;
            // Each control is re-enabled inside its own try, so one failure does not stop the
            // rest.
            foreach (Control c in lockDisabled) { try { c.Enabled = true; } catch { } }
            lockDisabled.Clear();
            try { this.Controls.Remove(ov); ov.Dispose(); } catch { }
            // Disposed forms are skipped; the others are shown again, then the list is emptied.
            foreach (Form f in lockHiddenForms) { try { if (!f.IsDisposed) f.Show(); } catch { } }
            lockHiddenForms.Clear();
            lockFails = 0;
            if (authedUser != null) Log("Kilit açıldı: " + authedUser.Email + ".");
            Status("Hazır.", -1);
        }

        // Oturumu güvenli şekilde kapat: kilit/diyaloglar kaldırılır, açık pencereler kapatılır,
        // sohbet durdurulur ve oturum bilgileri temizlenir.
        void SecureLogout(string reason)
        {
            // Does nothing when no one is signed in, so a second call is harmless.
            if (authedUser == null) return;
            // Captured before authedUser is cleared, for the log line below.
            string oldEmail = authedUser.Email;
            // Removes the overlay as UnlockSession does, but the hidden forms are closed below
            // instead of shown again.
            if (lockOverlay != null)
            {
                LockOverlay ov = lockOverlay;
                lockOverlay = null;
                foreach (Control c in lockDisabled) { try { c.Enabled = true; } catch { } }
                lockDisabled.Clear();
                try { this.Controls.Remove(ov); ov.Dispose(); } catch { }
            }
            foreach (Form f in lockHiddenForms) { try { if (!f.IsDisposed) f.Close(); } catch { } }
            lockHiddenForms.Clear();
            // Every other non-modal form is closed; modal dialogs such as the pending requests
            // dialog are skipped.
            foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                if (f != this && !f.Modal) { try { f.Close(); } catch { } }
            // Errors while stopping chat are ignored, and the field is cleared regardless.
            try { if (chat != null) chat.Stop(); } catch { }
            chat = null;
            Accounts.Logout();                               // canlı oturum tokenı da geçersiz olur
            chatUnread.Clear(); UpdateChatBadge();
            // Resets the sign-in state: authedAt returns to DateTime.MinValue and the public IP
            // from login is dropped.
            authedUser = null; authedAt = DateTime.MinValue; loginPublicIp = null;
            if (navUsers != null) navUsers.Visible = false;
            if (navChat != null) navChat.Visible = false;
            if (pendingBtn != null) pendingBtn.Visible = false;
            Log("Oturum güvenli şekilde kapatıldı: " + oldEmail + (string.IsNullOrEmpty(reason) ? "." : " (" + reason + ").") );
            // Navigation happens last, after all state is cleared, so the home page is built for a
            // signed-out user.
            NavigateTo("Ana Sayfa");
            Status("Oturum kapatıldı. Özellikleri kullanmak için yeniden Yetkili Giriş yapın.", -1);
        }
    }
}
