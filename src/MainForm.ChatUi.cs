/*
 * Builds the chat page and draws its custom visuals. The page builder returns a centred notice
 * instead of the page when there is no signed-in user or no own phone number; otherwise it
 * assembles a left list column and a right conversation column. It stores the key controls in form
 * fields (peer title, status label, message scroller, list host) that the form's chat-list and
 * bubble methods update later. The send and open actions are closures over the page's text boxes
 * and go through form state (`chatPeer`, `chat`) at call time. The painting helpers share one
 * layout style: circles and rounded paths drawn around a computed centre point.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ElmeZo
{
    // Sohbet sayfasi ve gorsel parcalar: alan cizimi, avatar, bos durum ekrani.
    internal partial class MainForm : Form
    {
        private Control MakeChatPage()
        {
            // Each guard returns a notice and creates none of the page controls, so the fields
            // assigned below keep whatever values they had before.
            if (authedUser == null)
                return ChatNotice('\uE72E', "Sohbet için önce Yetkili Giriş yapmalısınız.",
                    "Oturum açtıktan sonra kayıtlı kullanıcılarla şifreli mesajlaşabilirsiniz.");
            if (MyPhone().Length == 0)
                return ChatNotice('\uE717', "Sohbet için telefon numarası gerekli.",
                    "Hesap sayfasındaki Kullanıcı Bilgileri'nden telefon numaranızı ekleyin.");

            Color bg   = Theme.Background;
            Color rail = Theme.SurfaceBar;
            Color line = Theme.CardBorder;
            Color field = Theme.Dark ? Theme.LogBg : Color.White;
            // The chat background is only faintly tinted toward the primary colour, with a
            // slightly different weight in dark mode.
            Color chatBg = Theme.Mix(Theme.Background, Theme.Primary, Theme.Dark ? 0.035f : 0.03f);

            // Built at a real size before it is docked: laid out at the default 200×100, the scroller
            // gets a negative client area and Mono's scrollbars throw.
            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(10), Size = new Size(1000, 700) };

            // ---- sohbet alani (sag) ----
            Panel right = new Panel { Dock = DockStyle.Fill, BackColor = chatBg, Padding = new Padding(0) };
            // A one-pixel border is drawn inside the client area, which is why the rectangle is
            // `Width - 1` by `Height - 1`.
            right.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(line)) e.Graphics.DrawRectangle(p, 0, 0, right.Width - 1, right.Height - 1);
            };

            DbPanel head = new DbPanel { Dock = DockStyle.Top, Height = 64, BackColor = rail };
            head.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            // The avatar slot is 58 wide, and the head is 64 high. The 36-pixel avatar drawn at
            // (14, 14) therefore sits centred vertically: (64 - 36) / 2 = 14.
            chatHeadSlot = new Panel { Dock = DockStyle.Left, Width = 58, BackColor = Color.Transparent};
            chatHeadSlot.Paint += ChatHeadAvatarPaint;
            Panel titleBlock = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            chatPeerTitle = new Label { Text = "Sohbet", AutoSize = false, Dock = DockStyle.Top, Height = 32,
                Font = new Font("Segoe UI Semibold", 11.5f), ForeColor = Theme.Text,
                Padding = new Padding(2, 11, 10, 0), BackColor = Color.Transparent, AutoEllipsis = true };
            chatPeerStatus = new Label { Text = "", AutoSize = false, Dock = DockStyle.Top, Height = 20,
                Font = new Font("Segoe UI", 8.5f), ForeColor = Theme.MutedText, Padding = new Padding(2, 0, 10, 0), BackColor = Color.Transparent };
            // The status label is added before the title. Docking handles the last-added control
            // first, so the title ends up on top. Together they take 32 + 20 = 52 of the head's 64
            // pixels.
            titleBlock.Controls.Add(chatPeerStatus);
            titleBlock.Controls.Add(chatPeerTitle);
            Panel headRight = new Panel { Dock = DockStyle.Right, Width = 206, BackColor = Color.Transparent,
                Padding = new Padding(0, 15, 14, 15) };
            chatNudgeBtn = new RoundActionButton { Text = "Dürt", Dock = DockStyle.Left, Width = 104, Primary = true,
                Font = new Font("Segoe UI Semibold", 9.5f) };
            chatNudgeBtn.Click += delegate { DoNudge(); };
            new ToolTip().SetToolTip(chatNudgeBtn, "Karşı tarafın penceresini öne getirip titretir (5 dk'da bir).");
            Panel nudgeGap = new Panel { Dock = DockStyle.Left, Width = 8, BackColor = Color.Transparent };
            Button settingsBtn = IconButton('\uE713', "Sohbet ayarları");     // ⚙
            settingsBtn.Dock = DockStyle.Left;
            settingsBtn.Click += delegate { ShowChatSettings(); };
            Panel exportGap = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = Color.Transparent };
            Button exportBtn = IconButton('\uEDE1', "Sohbeti dışa aktar");
            exportBtn.Dock = DockStyle.Left;
            exportBtn.Click += delegate { ChatExport(); };
            // All five controls dock Left. The last one added docks first, so from left to right
            // they read: nudge, gap, settings, gap, export. Their widths are 104 + 8 + 34 + 6 + 34
            // = 186, which fits in the 206-wide panel after its 14-pixel right padding.
            headRight.Controls.Add(exportBtn);
            headRight.Controls.Add(exportGap);
            headRight.Controls.Add(settingsBtn);
            headRight.Controls.Add(nudgeGap);
            headRight.Controls.Add(chatNudgeBtn);
            // The Fill panel is added before the Right and Left panels so that it is docked last
            // and only takes the space between them.
            head.Controls.Add(titleBlock);
            head.Controls.Add(headRight);
            head.Controls.Add(chatHeadSlot);

            DbPanel inputBar = new DbPanel { Dock = DockStyle.Bottom, Height = 66, BackColor = rail, Padding = new Padding(14, 11, 14, 11) };
            inputBar.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(line)) e.Graphics.DrawLine(p, 0, 0, inputBar.Width, 0);
            };
            TextBox txtMsg = new TextBox { Font = new Font("Segoe UI", 10.5f) };
            SetCue(txtMsg, "Mesajınızı yazın…");
            Panel entryWrap = ChatField('\uE76E', txtMsg, field, rail);
            RoundIconBtn sendBtn = new RoundIconBtn { Glyph = '\uE724', Primary = true, Circle = true, Dock = DockStyle.Right, Width = 44 };
            new ToolTip().SetToolTip(sendBtn, "Gönder (Enter)");
            Panel sendGap = new Panel { Dock = DockStyle.Right, Width = 10, BackColor = Color.Transparent };
            // The send action reads `chatPeer` and `chat` when it runs, not when the page is
            // built, so it always acts on the currently open conversation. Blank or
            // whitespace-only input returns silently. The returned message is stored under the
            // user's own phone and shown as a bubble before the list is refreshed.
            Action doSend = delegate {
                string t = txtMsg.Text.Trim();
                if (t.Length == 0) return;
                if (string.IsNullOrEmpty(chatPeer)) { MessageBox.Show(this, "Önce bir numara ile sohbet başlatın.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (chat == null) { MessageBox.Show(this, "Sohbet sunucusuna bağlanılamadı.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                ChatMessage m = chat.Send(chatPeer, MyName(), t);
                ChatStore.Append(MyPhone(), m);
                AddBubble(m);
                txtMsg.Clear();
                txtMsg.Focus();
                RefreshChatList();
            };
            sendBtn.Click += delegate { doSend(); };
            // `SuppressKeyPress` stops the Return key from reaching the single-line box, so only
            // the send runs.
            txtMsg.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; doSend(); } }; // Enter = gonder
            inputBar.Controls.Add(entryWrap);
            inputBar.Controls.Add(sendGap);
            // The send button docks Right first and is rightmost, then the 10-pixel gap, and the
            // entry field fills what remains.
            inputBar.Controls.Add(sendBtn);

            chatMsgScroll = new Panel { Dock = DockStyle.Fill, BackColor = chatBg, AutoScroll = true, Padding = new Padding(14, 12, 14, 12) };
            // `DoubleBuffered` is a protected property, so it is set through reflection on this
            // Panel instance to reduce flicker while the scroller redraws.
            typeof(Panel).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, chatMsgScroll, new object[] { true });
            // The column auto-sizes to its content and is docked to the top inside a scrolling
            // panel. As bubbles are added it grows taller and the scroller's scroll range follows;
            // the 600 width is only an initial value.
            chatMsgCol = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Width = 600 };
            chatMsgScroll.Controls.Add(chatMsgCol);
            // The empty-state drawing is centred on the client size, so a resize must also
            // invalidate it, or the old drawing stays visible in the wrong place.
            chatMsgScroll.SizeChanged += delegate { LayoutBubbles(); chatMsgScroll.Invalidate(); };
            // The client size can change without the outer size changing, for example when a
            // vertical scrollbar appears. That case also needs the bubbles laid out again.
            chatMsgScroll.ClientSizeChanged += delegate { LayoutBubbles(); };
            chatMsgScroll.Paint += new PaintEventHandler(PaintChatEmpty);
            right.Controls.Add(chatMsgScroll);
            right.Controls.Add(inputBar);
            right.Controls.Add(head);

            // ---- sol sohbet listesi ----
            Panel left = new Panel { Dock = DockStyle.Left, Width = 272, BackColor = Theme.Sidebar, Padding = new Padding(0) };
            left.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(line)) e.Graphics.DrawRectangle(p, 0, 0, left.Width - 1, left.Height - 1);
            };

            // The starter's height is 20 + 42 + 46 for its three rows plus 10 + 10 vertical
            // padding, which equals 128.
            DbPanel starter = new DbPanel { Dock = DockStyle.Top, Height = 128, BackColor = rail, Padding = new Padding(12, 10, 12, 10) };
            starter.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(line)) e.Graphics.DrawLine(p, 0, starter.Height - 1, starter.Width, starter.Height - 1);
            };
            Label starterLbl = new Label { Text = "Yeni sohbet", Dock = DockStyle.Top, Height = 20,
                Font = new Font("Segoe UI Semibold", 8.75f), ForeColor = Theme.MutedText, BackColor = Color.Transparent };
            Panel phoneRow = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 2) };
            TextBox txtPhone = new TextBox { Font = new Font("Segoe UI", 10.5f) };
            SetCue(txtPhone, "Telefon numarası (5XX…)");
            Panel phoneWrap = ChatField('\uE717', txtPhone, field, rail);
            RoundIconBtn startBtn = new RoundIconBtn { Glyph = '\uE72A', Primary = true, Dock = DockStyle.Right, Width = 38 };
            new ToolTip().SetToolTip(startBtn, "Sohbeti başlat");
            Panel phoneGap = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Color.Transparent };
            // The typed number is normalised first. A result shorter than seven characters, or one
            // equal to the user's own phone, is rejected with a message and the text box is kept.
            // Otherwise the box is cleared, the chat opens with no known name, and focus moves to
            // the message box.
            Action doOpen = delegate {
                string p = AuthStore.NormPhone(txtPhone.Text);
                if (p.Length < 7) { MessageBox.Show(this, "Geçerli bir telefon numarası girin.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                if (p == MyPhone()) { MessageBox.Show(this, "Kendi numaranızla sohbet başlatamazsınız.", "Sohbet", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                txtPhone.Clear();
                OpenChat(p, null);
                txtMsg.Focus();
            };
            startBtn.Click += delegate { doOpen(); };
            txtPhone.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; doOpen(); } };
            phoneRow.Controls.Add(phoneWrap);
            phoneRow.Controls.Add(phoneGap);
            phoneRow.Controls.Add(startBtn);
            Panel srow = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 2) };
            TextBox txtSearch = new TextBox { Font = new Font("Segoe UI", 9.5f) };
            SetCue(txtSearch, "Kişi ara…");
            // Every keystroke stores the trimmed query in a form field and rebuilds the list,
            // which reads that field.
            txtSearch.TextChanged += delegate { chatSearchText = txtSearch.Text.Trim(); RefreshChatList(); };
            srow.Controls.Add(ChatField('\uE721', txtSearch, field, rail));
            starter.Controls.Add(srow);
            starter.Controls.Add(phoneRow);
            // These are added in reverse of their on-screen order: the label docks topmost, then
            // the phone row, then the search row.
            starter.Controls.Add(starterLbl);

            Label listHead = new Label { Dock = DockStyle.Top, Height = 30, Text = "SON KONUŞMALAR",
                Font = new Font("Segoe UI Semibold", 7.75f), ForeColor = Theme.MutedText, BackColor = Theme.Sidebar, Padding = new Padding(16, 12, 0, 0) };
            chatListHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Sidebar, AutoScroll = true, Padding = new Padding(0, 0, 0, 6) };

            left.Controls.Add(chatListHost);
            left.Controls.Add(listHead);
            // The list host is added first so it fills the space left below the starter and the
            // heading.
            left.Controls.Add(starter);

            page.Controls.Add(right);
            page.Controls.Add(left);

            // These steps bring the new controls in line with state that outlives the page. If a
            // conversation was already selected before the page was rebuilt, it is reopened with
            // its stored name.
            SetPeerStatus(chat != null && chat.Connected);
            RefreshChatList();
            UpdateNudgeButton();
            if (!string.IsNullOrEmpty(chatPeer)) OpenChat(chatPeer, chatPeerName);
            return page;
        }

        // ---------------- ozel cizimler ----------------
        private Control ChatNotice(char glyph, string title, string sub) {
            DbPanel p = new DbPanel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            p.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The icon's centre is shifted 40 pixels above the middle to leave room for the
                // text below. For an 800×600 panel, cx = 400 and cy = 260, so the outer circle
                // spans 354–446 horizontally and the title band starts at y = 320.
                int cx = p.Width / 2, cy = p.Height / 2 - 40;
                // Two concentric circles with diameters 92 and 68 share the same centre. The inner
                // one is tinted more strongly, and the glyph is centred in its 68-pixel square.
                using (SolidBrush outerRing = new SolidBrush(Theme.Mix(Theme.Background, Theme.Primary, 0.08f))) g.FillEllipse(outerRing, cx - 46, cy - 46, 92, 92);
                using (SolidBrush innerRing = new SolidBrush(Theme.Mix(Theme.Background, Theme.Primary, 0.16f))) g.FillEllipse(innerRing, cx - 34, cy - 34, 68, 68);
                using (Font f = new Font("Segoe MDL2 Assets", 26f, GraphicsUnit.Pixel))
                    TextRenderer.DrawText(g, glyph.ToString(), f, new Rectangle(cx - 34, cy - 34, 68, 68), Theme.Primary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                using (Font ft = new Font("Segoe UI Semibold", 13f))
                    TextRenderer.DrawText(g, title, ft, new Rectangle(0, cy + 60, p.Width, 28), Theme.Text, TextFormatFlags.HorizontalCenter);
                // The subtitle has 40-pixel side margins and `WordBreak`, so long text wraps
                // within a 40-pixel-high band under the title.
                using (Font fs = new Font("Segoe UI", 9.75f))
                    TextRenderer.DrawText(g, sub, fs, new Rectangle(40, cy + 92, p.Width - 80, 40), Theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            };
            return p;
        }

        private void PaintChatEmpty(object sender, PaintEventArgs e) {
            // The empty state is drawn only while no conversation is open; once `chatPeer` is set,
            // the scroller shows only its bubbles.
            if (!string.IsNullOrEmpty(chatPeer) || chatMsgScroll == null) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int w = chatMsgScroll.ClientSize.Width, h = chatMsgScroll.ClientSize.Height;
            int cx = w / 2, cy = h / 2 - 50;
            Color accent = Theme.Primary;

            using (SolidBrush outerRing = new SolidBrush(Theme.Mix(chatMsgScroll.BackColor, accent, 0.07f))) g.FillEllipse(outerRing, cx - 58, cy - 58, 116, 116);
            using (SolidBrush innerRing = new SolidBrush(Theme.Mix(chatMsgScroll.BackColor, accent, 0.14f))) g.FillEllipse(innerRing, cx - 44, cy - 44, 88, 88);

            // iki konusma balonu
            Rectangle body = new Rectangle(cx - 30, cy - 22, 40, 28);
            // The second rounded rectangle overlaps the first one's lower right corner and is
            // painted after it, so it appears in front with its own outline.
            Rectangle frontBubble = new Rectangle(cx - 6, cy - 4, 38, 26);
            using (GraphicsPath pa = RR(body, 9)) using (SolidBrush bb = new SolidBrush(accent)) g.FillPath(bb, pa);
            using (GraphicsPath pe = RR(frontBubble, 9)) {
                using (SolidBrush be = new SolidBrush(Theme.Dark ? Theme.Card : Color.White)) g.FillPath(be, pe);
                using (Pen pen = new Pen(Theme.Mix(chatMsgScroll.BackColor, accent, 0.40f), 1.4f)) g.DrawPath(pen, pe);
            }
            // Three 5-pixel dots sit at offsets 9, 18 and 27 from the left of the first shape. The
            // last one ends at 32, inside that shape's 40-pixel width.
            using (SolidBrush dot = new SolidBrush(Color.White)) for (int i = 0; i < 3; i++) g.FillEllipse(dot, body.X + 9 + i * 9, body.Y + 11, 5, 5);

            using (Font fT = new Font("Segoe UI Semibold", 14f))
                TextRenderer.DrawText(g, "Sohbete başlayın", fT, new Rectangle(0, cy + 72, w, 30), Theme.Text, TextFormatFlags.HorizontalCenter);
            using (Font fS = new Font("Segoe UI", 9.75f))
                TextRenderer.DrawText(g, "Soldan bir konuşma seçin veya telefon numarası girerek yeni sohbet başlatın.",
                    fS, new Rectangle(40, cy + 104, w - 80, 40), Theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);

            // guven notu
            using (Font fL = new Font("Segoe UI Semibold", 8.75f)) {
                string legal = "Mesajlar uçtan uca şifrelenir  ·  sunucuda saklanmaz";
                Size ext = TextRenderer.MeasureText(g, legal, fL, Size.Empty, TextFormatFlags.NoPadding);
                // The badge is the measured text width plus 44: 12 pixels of left inset, an
                // 18-pixel glyph cell, a 4-pixel gap before the text (which starts at 34), and 10
                // pixels on the right. With a text width of 250, the badge is 294 wide and starts
                // at cx - 147.
                Rectangle badge = new Rectangle(cx - (ext.Width + 44) / 2, cy + 150, ext.Width + 44, 30);
                using (GraphicsPath bp = RR(badge, 15)) {
                    using (SolidBrush bb = new SolidBrush(Theme.Mix(chatMsgScroll.BackColor, Color.FromArgb(22, 163, 74), 0.10f))) g.FillPath(bb, bp);
                    using (Pen bd = new Pen(Theme.Mix(chatMsgScroll.BackColor, Color.FromArgb(22, 163, 74), 0.35f))) g.DrawPath(bd, bp);
                }
                using (Font fg = new Font("Segoe MDL2 Assets", 12f, GraphicsUnit.Pixel))
                    TextRenderer.DrawText(g, '\uE72E'.ToString(), fg, new Rectangle(badge.X + 12, badge.Y, 18, badge.Height), Color.FromArgb(22, 150, 80), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The text is centred vertically by hand. With a measured height of 15, it starts
                // (30 - 15) / 2 = 7 pixels below the badge top.
                TextRenderer.DrawText(g, legal, fL, new Point(badge.X + 34, badge.Y + (badge.Height - ext.Height) / 2),
                    Theme.Dark ? Color.FromArgb(120, 220, 160) : Color.FromArgb(18, 120, 64), TextFormatFlags.NoPadding);
            }
        }

        // Metin kutusunu yuvarlatilmis bir alan icine alir; glyph verilmisse solda simge cizer.
        private Panel ChatField(char glyph, TextBox tb, Color field, Color behind) {
            // The host's back colour is set to the colour behind it so the corners outside the
            // rounded outline blend into the surrounding bar. The text box's back colour matches
            // the fill so it looks like part of the field.
            DbPanel host = new DbPanel { Dock = DockStyle.Fill, BackColor = behind, Cursor = Cursors.IBeam };
            tb.BorderStyle = BorderStyle.None; tb.BackColor = field; tb.ForeColor = Theme.Text;
            // Without a glyph the text starts 14 pixels in. With one it starts at 38, clearing the
            // glyph cell drawn from 12 to 30.
            int left = (glyph == 0) ? 14 : 38;
            // This one-element flag is shared by the focus handlers and the paint handler, so the
            // outline colour tracks focus on the next repaint.
            bool[] foc = new bool[1];
            tb.GotFocus += delegate { foc[0] = true; host.Invalidate(); };
            tb.LostFocus += delegate { foc[0] = false; host.Invalidate(); };
            // The text box is only positioned when the host resizes. Its width is the host width
            // minus the left offset and 16, clamped at zero; for example, 230 - 38 - 16 = 176.
            host.Resize += delegate { tb.Location = new Point(left, 8); tb.Width = Math.Max(0, host.ClientSize.Width - left - 16); };
            host.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The radius is half the inner height, limited to the range 8–13. A 38-high field
                // gets min(13, 18) = 13, and a 14-high field gets max(8, 6) = 8.
                int radius = Math.Min(13, Math.Max(8, (host.Height - 2) / 2));
                Rectangle r = new Rectangle(0, 0, Math.Max(0, host.Width - 1), host.Height - 1);
                using (GraphicsPath gp = RR(r, radius)) {
                    using (SolidBrush b = new SolidBrush(field)) g.FillPath(b, gp);
                    using (Pen pen = new Pen(foc[0] ? Theme.Primary : Theme.CardBorder, 1.2f)) g.DrawPath(pen, gp);
                }
                if (glyph != 0)
                    using (Font f = new Font("Segoe MDL2 Assets", 10.5f))
                        TextRenderer.DrawText(g, glyph.ToString(), f, new Rectangle(12, 0, 18, host.Height), Theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // Clicks on the rounded margin land on the host rather than the text box, so they are
            // passed on as focus.
            host.Click += delegate { tb.Focus(); };
            host.Controls.Add(tb);
            return host;
        }

        private Button IconButton(char glyph, string tip) {
            // Each call creates its own ToolTip for the 34×34 round button.
            RoundIconBtn btn = new RoundIconBtn { Glyph = glyph, Width = 34, Height = 34 };
            new ToolTip().SetToolTip(btn, tip);
            return btn;
        }

        private void ChatHeadAvatarPaint(object sender, PaintEventArgs e) {
            if (string.IsNullOrEmpty(chatPeer)) return;
            // The online dot here reflects whether the chat client is connected. The photo is
            // looked up by the peer's phone on every paint.
            DrawAvatar(e.Graphics, 14, 14, 36, chatPeerName, chatPeer, chat != null && chat.Connected, AvatarStore.LoadByPhone(chatPeer));
        }
        private void DrawAvatar(Graphics g, int x, int y, int size, string name, string phone, bool online, Image photo) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (photo != null) {
                // Clipping to the ellipse makes the photo round. The previous clip is saved and
                // restored so later drawing on the same Graphics is not confined to the circle.
                Region old = g.Clip;
                using (GraphicsPath cl = new GraphicsPath()) { cl.AddEllipse(x, y, size, size); g.SetClip(cl); g.DrawImage(photo, new Rectangle(x, y, size, size)); g.Clip = old; }
            } else {
                // The colour key is the name when there is one, otherwise the phone, so the same
                // contact gets the same colour on every paint.
                Color bgc = AvatarColor(!string.IsNullOrEmpty(name) ? name : phone);
                using (SolidBrush b = new SolidBrush(bgc)) g.FillEllipse(b, x, y, size, size);
                string ini = Initials(name, phone);
                // Initials are drawn at 36% of the avatar size, for example 12.96 points for a
                // 36-pixel avatar, centred both ways in the avatar's square.
                using (Font f = new Font("Segoe UI Semibold", size * 0.36f)) using (SolidBrush w = new SolidBrush(Color.White)) {
                    StringFormat sfa = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(ini, f, w, new RectangleF(x, y, size, size), sfa);
                }
            }
            if (online) {                                           // cevrimici gostergesi
                // The dot is a quarter of the size but at least 9 pixels, and sits in the bottom
                // right corner of the square: 9 for size 36, 12 for size 48. The outline ring in
                // the bar colour separates it from the avatar.
                int pd = Math.Max(9, size / 4);
                using (SolidBrush gdot = new SolidBrush(System.Drawing.Color.FromArgb(34, 197, 94))) g.FillEllipse(gdot, x + size - pd, y + size - pd, pd, pd);
                using (Pen outline = new Pen(Theme.SurfaceBar, 2f)) g.DrawEllipse(outline, x + size - pd, y + size - pd, pd, pd);
            }
        }
        /// <summary>
        /// This overload is the same as the one above, but with no photo, so it always draws the
        /// coloured circle with initials.
        /// </summary>
        private void DrawAvatar(Graphics g, int x, int y, int size, string name, string phone, bool online) { DrawAvatar(g, x, y, size, name, phone, online, null); }
        private static Color AvatarColor(string key) {
            // A null key hashes as an empty string, giving 0 and the first palette entry. The mask
            // is applied after each step to keep the value non-negative so the modulo is a valid
            // index. For example, "AB" gives 65 × 31 + 66 = 2081.
            int h = 0; foreach (char ch in key ?? "") h = (h * 31 + ch) & 0x7fffffff;
            return AvatarPalette[h % AvatarPalette.Length];
        }
    }
}
