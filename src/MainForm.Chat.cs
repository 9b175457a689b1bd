/*
 * The chat page's working half (the page itself is built in MainForm.ChatUi.cs, the client events
 * are handled in MainForm.ChatEvents.cs). OpenChat makes a number the open conversation: it clears that
 * number's unread count, redraws the header and the bubbles from ChatStore and offers our profile
 * photo to the peer once (the peer answers with theirs). RefreshChatList redraws the left list
 * (latest message per number, plus the preview modes' demo peers, filtered by the search box);
 * unread counts per number live in chatUnread and add up to the badge on navChat. A nudge goes to
 * the same number at most once per five minutes. Notification settings (sound, flash) are kept in
 * the registry by SaveNotifPrefs, and a conversation can be exported to a text file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        // ---------------- Sohbet durumu ----------------
        ChatClient chat;
        string chatPeer, chatPeerName, chatSearchText = "";
        Label chatPeerTitle, chatPeerStatus;
        Panel chatHeadSlot, chatMsgScroll, chatListHost;
        FlowLayoutPanel chatMsgCol;
        Control chatNudgeBtn;
        System.Windows.Forms.Timer chatNudgeTimer;
        readonly Dictionary<string, int> chatUnread = new Dictionary<string, int>();
        readonly Dictionary<string, DateTime> chatNudgedAt = new Dictionary<string, DateTime>();
        readonly Random chatRnd = new Random();
        List<ChatMessage> chatDemoPeers;
        bool notifSound = true, notifFlash = true;
        System.Windows.Forms.Timer shakeTimer;
        Point shakeOrigin;
        bool shaking;
        int shakeTicksLeft;
        readonly HashSet<string> photoSentTo = new HashSet<string>();

        static readonly Color[] AvatarPalette = {
            Color.FromArgb(37, 99, 235), Color.FromArgb(22, 163, 74), Color.FromArgb(217, 119, 6), Color.FromArgb(220, 38, 38),
            Color.FromArgb(124, 58, 237), Color.FromArgb(8, 145, 178), Color.FromArgb(219, 39, 119), Color.FromArgb(71, 85, 105) };

        /// <summary>
        /// Builds avatar initials from the first letter of the first word and of the last word,
        /// upper-cased with Turkish rules so "i" becomes "İ". For example, "ayşe nur yılmaz" gives
        /// "AY" and a single word gives one letter. Only spaces split words. Without a name it
        /// falls back to the normalized number, and a number shorter than two characters gives "?".
        /// </summary>
        private static string Initials(string name, string phone)
        {
            string[] w = (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length > 0)
                return (w[0].Substring(0, 1) + (w.Length > 1 ? w[w.Length - 1].Substring(0, 1) : "")).ToUpper(new CultureInfo("tr-TR"));
            // İsim yoksa numaranın son iki hanesi
            string d = AuthStore.NormPhone(phone);
            return d.Length >= 2 ? d.Substring(d.Length - 2) : "?";
        }

        /// <summary>
        /// ts is milliseconds since the Unix epoch in UTC and is shown in local time. With full set
        /// it gives date and time. Otherwise a message from today shows only "HH:mm" and an older
        /// one only "dd.MM.yyyy".
        /// </summary>
        private static string ChatTime(long ts, bool full)
        {
            DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ts).ToLocalTime();
            return t.ToString(full ? "dd.MM.yyyy HH:mm" : (t.Date == DateTime.Today ? "HH:mm" : "dd.MM.yyyy"));
        }

        // Bilinen ad: sohbet geçmişi / demo kişiler, yoksa bu bilgisayardaki hesap
        private string PeerNameOf(string peer)
        {
            // Stored history is searched before the demo peers, so a name saved with real messages
            // wins. The account lookup runs only when neither source has a non-empty name, and the
            // result is null if the account is also missing.
            ChatMessage known = ChatStore.Latest(MyPhone()).Concat(chatDemoPeers ?? new List<ChatMessage>())
                .FirstOrDefault(m => m.Peer == peer && !string.IsNullOrEmpty(m.PeerName));
            if (known != null) return known.PeerName;
            AuthUser u = AuthStore.FindByPhone(peer);
            return u != null ? u.DisplayName : null;
        }

        private void OpenChat(string peer, string name)
        {
            // The number is normalized first because chatUnread, chatNudgedAt and the list
            // highlight all compare against chatPeer.
            chatPeer = AuthStore.NormPhone(peer);
            chatPeerName = !string.IsNullOrEmpty(name) ? name : PeerNameOf(chatPeer);
            // The badge is redrawn only when this number actually had an unread entry.
            if (chatUnread.Remove(chatPeer)) UpdateChatBadge();
            // The page may not be built yet or may already be disposed. The peer state, the list
            // and the nudge button are still updated in that case.
            if (chatMsgCol != null && !chatMsgCol.IsDisposed)
            {
                chatPeerTitle.Text = string.IsNullOrEmpty(chatPeerName) ? chatPeer : chatPeerName + "  ·  " + chatPeer;
                SetPeerStatus(chat != null && chat.Connected);
                chatMsgCol.SuspendLayout();
                // A copy of the collection is taken because disposing a child removes it from
                // chatMsgCol.Controls while the loop is running.
                foreach (Control c in chatMsgCol.Controls.Cast<Control>().ToList()) c.Dispose();
                chatMsgCol.ResumeLayout();
                foreach (ChatMessage m in ChatStore.Conversation(MyPhone(), chatPeer)) AddBubble(m);
                chatHeadSlot.Invalidate();
                chatMsgScroll.Invalidate();
            }
            RefreshChatList();
            UpdateNudgeButton();
            // Fotoğraf takası: kendi fotoğrafımızı bir kez gönderiyoruz, karşı taraf kendisininkiyle yanıtlar
            string p = chatPeer;
            ThreadPool.QueueUserWorkItem(delegate { SendMyPhotoTo(p); });
        }

        private void AddBubble(ChatMessage m)
        {
            // This is safe to call before the chat page exists. The message is then simply not
            // drawn.
            if (m == null || chatMsgCol == null || chatMsgCol.IsDisposed) return;
            bool mine = m.Outgoing;
            RoundBubble b = new RoundBubble { Tail = true, TailRight = mine, Grad = mine,
                Fill = mine ? Theme.Primary : (Theme.Dark ? Theme.Card : Color.White),
                Border = mine ? Color.Empty : Theme.CardBorder, TextCol = mine ? Color.White : Theme.Text,
                Font = new Font("Segoe UI", 10f) };
            b.Text = m.Text ?? "";
            // Only outgoing messages get a suffix. "delivered" shows a double tick, "offline" and
            // "failed" show an explanation, and any other status, null included, shows a single
            // tick.
            string statusSuffix = !mine ? "" : m.Status == "delivered" ? "  ✓✓" : m.Status == "offline" ? "  ·  iletilemedi (karşı taraf çevrimdışı)"
                : m.Status == "failed" ? "  ·  gönderilemedi" : "  ✓";
            Label meta = new Label { AutoSize = true, Font = new Font("Segoe UI", 7.5f), ForeColor = Theme.MutedText,
                BackColor = Color.Transparent, Text = ChatTime(m.Ts, false) + statusSuffix };
            // The label is sized now because LayoutBubbles reads meta.Width and meta.Height to
            // place it.
            meta.Size = meta.PreferredSize;
            // Solid like the scroller: the bubble paints its corners in its parent's colour.
            Panel row = new Panel { Tag = m, BackColor = chatMsgScroll.BackColor, Margin = new Padding(0, 0, 0, 6) };
            // The bubble must be added first and the meta label second, since LayoutBubbles reads
            // them as Controls[0] and Controls[1].
            row.Controls.Add(b);
            row.Controls.Add(meta);
            chatMsgCol.Controls.Add(row);
            LayoutBubbles();
            // Each added bubble scrolls the view to the bottom, so the newest message stays
            // visible.
            chatMsgScroll.AutoScrollPosition = new Point(0, chatMsgCol.Height);
        }

        /// <summary>
        /// Every row is stretched to the usable scroller width, never narrower than 120. For
        /// example, a 500-wide scroller with 10 padding on each side gives w = 480. A 200-wide
        /// outgoing bubble then sits at x = 280, and its meta label is right-aligned 6 pixels in.
        /// Row height is the bubble plus the meta plus a 2-pixel gap.
        /// </summary>
        private void LayoutBubbles()
        {
            if (chatMsgCol == null || chatMsgCol.IsDisposed || chatMsgScroll == null) return;
            int w = Math.Max(120, chatMsgScroll.ClientSize.Width - chatMsgScroll.Padding.Horizontal);
            chatMsgCol.SuspendLayout();
            foreach (Control row in chatMsgCol.Controls)
            {
                ChatMessage m = row.Tag as ChatMessage;
                // Rows without a ChatMessage tag or without both children are left untouched.
                if (m == null || row.Controls.Count < 2) continue;
                Control b = row.Controls[0], meta = row.Controls[1];
                row.Size = new Size(w, b.Height + meta.Height + 2);
                b.Location = new Point(m.Outgoing ? w - b.Width : 0, 0);
                meta.Location = new Point(m.Outgoing ? w - meta.Width - 6 : 6, b.Bottom + 2);
            }
            chatMsgCol.ResumeLayout();
        }

        private void RefreshChatList()
        {
            if (chatListHost == null || chatListHost.IsDisposed) return;
            List<ChatMessage> items = ChatStore.Latest(MyPhone());
            // Demo peers are added only for numbers that have no stored message, so real history
            // always takes precedence.
            if (chatDemoPeers != null) items.AddRange(chatDemoPeers.Where(d => !items.Any(m => m.Peer == d.Peer)));
            // Missing names are filled from local accounts by writing onto these item objects,
            // which the row painter and the click handler later read.
            foreach (ChatMessage m in items.Where(m => string.IsNullOrEmpty(m.PeerName)))
            { AuthUser u = AuthStore.FindByPhone(m.Peer); m.PeerName = u != null ? u.DisplayName : null; }
            // The query is lower-cased once. Names are matched case-insensitively, while numbers
            // are matched as a plain substring.
            string q = (chatSearchText ?? "").ToLowerInvariant();
            items = items.Where(m => q.Length == 0 || m.Peer.Contains(q) || (m.PeerName ?? "").ToLowerInvariant().Contains(q))
                         .OrderByDescending(m => m.Ts).ToList();
            chatListHost.SuspendLayout();
            foreach (Control c in chatListHost.Controls.Cast<Control>().ToList()) c.Dispose();
            if (items.Count == 0)
                chatListHost.Controls.Add(new Label { Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter,
                    Text = q.Length > 0 ? "Eşleşen kişi yok." : "Henüz sohbet yok.", ForeColor = Theme.MutedText, Font = new Font("Segoe UI", 9f) });
            // Dock=Top: son eklenen en üstte durur, bu yüzden eskiden yeniye eklenir
            for (int i = items.Count - 1; i >= 0; i--) chatListHost.Controls.Add(ChatListRow(items[i]));
            chatListHost.ResumeLayout();
        }

        private Control ChatListRow(ChatMessage m)
        {
            int unread;
            // A number with no entry leaves unread at 0, so no badge is drawn.
            chatUnread.TryGetValue(m.Peer, out unread);
            string name = string.IsNullOrEmpty(m.PeerName) ? m.Peer : m.PeerName;
            DbPanel row = new DbPanel { Dock = DockStyle.Top, Height = 62, Cursor = Cursors.Hand,
                BackColor = m.Peer == chatPeer ? Theme.Mix(Theme.Sidebar, Theme.Primary, 0.12f) : Theme.Sidebar };
            row.Paint += delegate(object s, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                DrawAvatar(g, 14, 11, 40, m.PeerName, m.Peer, false, AvatarStore.LoadByPhone(m.Peer));
                // Layout runs from the right edge. The time is right-aligned at right - tw, the
                // name gets the width left over before it, and the preview loses 30 pixels when
                // the unread pill is shown.
                int right = row.Width - 14;
                TextFormatFlags f = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
                using (Font ft = new Font("Segoe UI", 7.75f))
                {
                    string when = ChatTime(m.Ts, false);
                    int tw = TextRenderer.MeasureText(g, when, ft, Size.Empty, TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, when, ft, new Point(right - tw, 15), unread > 0 ? Theme.Primary : Theme.MutedText, TextFormatFlags.NoPadding);
                    using (Font fn = new Font("Segoe UI Semibold", 9.75f))
                        TextRenderer.DrawText(g, name, fn, new Rectangle(64, 12, Math.Max(0, right - tw - 70), 20), Theme.Text, f);
                }
                // Newlines become spaces so a multi-line message still previews on one line, and
                // outgoing messages are prefixed.
                string prev = (m.Outgoing ? "Siz: " : "") + (m.Text ?? "").Replace('\n', ' ');
                using (Font fp = new Font("Segoe UI", 8.75f))
                    TextRenderer.DrawText(g, prev, fp, new Rectangle(64, 35, Math.Max(0, right - 64 - (unread > 0 ? 30 : 0)), 18), Theme.MutedText, f);
                if (unread > 0)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Rectangle r = new Rectangle(right - 22, 34, 22, 18);
                    using (GraphicsPath p = RR(r, 9)) using (SolidBrush b = new SolidBrush(Theme.Primary)) g.FillPath(b, p);
                    using (Font fb = new Font("Segoe UI Semibold", 7.75f))
                        TextRenderer.DrawText(g, unread.ToString(), fb, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            };
            // The list is rebuilt by OpenChat, so the clicked row is not disposed inside its own Click.
            row.Click += delegate { BeginInvoke(new Action(() => OpenChat(m.Peer, m.PeerName))); };
            return row;
        }

        private void UpdateChatBadge()
        {
            // The badge shows the total across all numbers. For example, {A: 2, B: 3} gives
            // "Sohbet (5)", and an empty dictionary gives the plain title.
            int n = chatUnread.Values.Sum();
            // NavClick reads the item's Key, so the badge can ride on its text.
            if (navChat != null) navChat.Text = n > 0 ? "Sohbet (" + n + ")" : "Sohbet";
        }

        private void AddUnread(string peer)
        {
            int n;
            // A number not yet present starts at 0, so its first message makes the count 1.
            // OpenChat clears counts by the normalized number, so callers must pass peer in that
            // same form.
            chatUnread.TryGetValue(peer, out n);
            chatUnread[peer] = n + 1;
            UpdateChatBadge();
        }

        private TimeSpan NudgeLeft(string peer)
        {
            DateTime at;
            // The result is the time left in the five-minute cooldown. It is negative once the
            // cooldown has expired and zero for a null peer or a number never nudged. For example,
            // a nudge at 12:00:00 checked at 12:03:30 leaves 1:30.
            return peer != null && chatNudgedAt.TryGetValue(peer, out at) ? at.AddMinutes(5) - DateTime.UtcNow : TimeSpan.Zero;
        }

        private void DoNudge()
        {
            // The checks run in order: no open chat, active cooldown, no connection, then the send
            // itself. Each failing check stops before any state changes.
            if (string.IsNullOrEmpty(chatPeer)) { MessageBox.Show(this, "Önce bir numara ile sohbet başlatın.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // 5 dakikada bir: düğme o süre boyunca kapalıdır
            if (NudgeLeft(chatPeer) > TimeSpan.Zero) { UpdateNudgeButton(); return; }
            if (chat == null || !chat.Connected) { MessageBox.Show(this, "Sohbet sunucusuna bağlanılamadı.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!chat.Nudge(chatPeer, MyName()))
            { MessageBox.Show(this, "Dürtme iletilemedi: karşı taraf çevrimdışı.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The cooldown starts only after Nudge returns true, so a failed nudge can be retried
            // at once.
            chatNudgedAt[chatPeer] = DateTime.UtcNow;
            // The local record is stored as delivered. Its Ts is milliseconds since the epoch, the
            // form ChatTime expects.
            ChatMessage m = new ChatMessage { Mid = "n", Ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds,
                Outgoing = true, Peer = chatPeer, PeerName = chatPeerName, Text = "Dürttünüz!  \U0001F44B", Status = "delivered" };
            ChatStore.Append(MyPhone(), m);
            AddBubble(m);
            RefreshChatList();
            UpdateNudgeButton();
        }

        private void UpdateNudgeButton()
        {
            if (chatNudgeBtn == null || chatNudgeBtn.IsDisposed) return;
            TimeSpan left = NudgeLeft(chatPeer);
            chatNudgeBtn.Enabled = !string.IsNullOrEmpty(chatPeer) && left <= TimeSpan.Zero;
            // Minutes are rounded up, so 1:30 left shows "Dürt (2 dk)" and the button never shows
            // 0 minutes while it is still disabled.
            chatNudgeBtn.Text = left > TimeSpan.Zero ? "Dürt (" + (int)Math.Ceiling(left.TotalMinutes) + " dk)" : "Dürt";
            // The timer is created once. Its Tick stops it and calls this method again, which
            // re-arms it for as long as the cooldown lasts.
            if (chatNudgeTimer == null)
            {
                chatNudgeTimer = new System.Windows.Forms.Timer();
                chatNudgeTimer.Tick += delegate { chatNudgeTimer.Stop(); UpdateNudgeButton(); };
            }
            chatNudgeTimer.Stop();
            // Ticks come at most every minute, plus 50 ms so the last tick lands just after
            // expiry. For example, 90 s left gives 60050 ms, then about 30 s left gives about
            // 30050 ms, and after that the button is enabled.
            if (left > TimeSpan.Zero) { chatNudgeTimer.Interval = (int)Math.Min(left.TotalMilliseconds, 60000) + 50; chatNudgeTimer.Start(); }
        }

        private void ShowChatSettings()
        {
            using (Form f = new Form())
            {
                f.Text = "Sohbet Ayarları";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.ClientSize = new Size(360, 172);
                f.BackColor = Color.White;
                Label l = new Label { Text = "Yeni mesaj bildirimleri", Location = new Point(18, 16), AutoSize = true, Font = new Font("Segoe UI Semibold", 10f) };
                CheckBox cs = new CheckBox { Text = "Sesli uyarı çal", Checked = notifSound, Location = new Point(20, 50), AutoSize = true, Font = new Font("Segoe UI", 9.5f) };
                CheckBox cf = new CheckBox { Text = "Görev çubuğu düğmesini yanıp söndür", Checked = notifFlash, Location = new Point(20, 80), AutoSize = true, Font = new Font("Segoe UI", 9.5f) };
                Button ok = new Button { Text = "Kaydet", DialogResult = DialogResult.OK, Location = new Point(162, 126), Size = new Size(90, 32), FlatStyle = FlatStyle.Flat };
                Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(258, 126), Size = new Size(90, 32), FlatStyle = FlatStyle.Flat };
                f.Controls.AddRange(new Control[] { l, cs, cf, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                Theme.AutoTheme(f);
                // The preferences change and are saved only on OK. Cancelling or closing the
                // dialog leaves them as they were.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                notifSound = cs.Checked;
                notifFlash = cf.Checked;
                SaveNotifPrefs();
            }
        }

        private void ChatExport()
        {
            if (string.IsNullOrEmpty(chatPeer)) { MessageBox.Show(this, "Önce bir sohbet açın.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The suggested file name combines the number with the current local time.
            using (SaveFileDialog sfd = new SaveFileDialog { Title = "Sohbeti dışa aktar", Filter = "Metin dosyası|*.txt",
                FileName = "Sohbet_" + chatPeer + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt" })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // Write errors are shown to the user. On success the log records how many messages
                // were written.
                try { Log("Sohbet dışa aktarıldı (" + ChatExport(sfd.FileName) + " mesaj): " + sfd.FileName); }
                catch (Exception ex) { MessageBox.Show(this, "Dışa aktarılamadı: " + ex.Message, "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>Açık konuşmayı metin dosyasına yazar; yazılan mesaj sayısını döner.</summary>
        private int ChatExport(string path)
        {
            // The file starts with a header line and then has one line per message. Outgoing lines
            // use MyName(), and incoming lines use the message's own name or else the
            // conversation's name.
            List<ChatMessage> conv = ChatStore.Conversation(MyPhone(), chatPeer);
            string peerName = string.IsNullOrEmpty(chatPeerName) ? chatPeer : chatPeerName;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Sohbet: " + peerName + " (" + chatPeer + ")  —  " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            foreach (ChatMessage m in conv)
                sb.AppendLine("[" + ChatTime(m.Ts, true) + "] " + (m.Outgoing ? MyName() : (string.IsNullOrEmpty(m.PeerName) ? peerName : m.PeerName)) + ": " + m.Text);
            // Message text is written unchanged, so a multi-line message continues over several
            // file lines. Encoding.UTF8 also writes a byte order mark at the start of the file.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return conv.Count;
        }
    }
}
