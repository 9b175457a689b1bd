/*
 * Exercises the chat feature against two local Python servers, an account server and a chat
 * server, each started on a free loopback port. The ChatServers fixture starts both once for the
 * class, bootstraps a super-admin A, creates user B, signs both in with password and TOTP, and
 * keeps their tokens. Its Dispose kills the processes and restores the static Accounts settings.
 * Tests drive MainForm through the reflection helpers Call, Get and Set, wait with Until while
 * pumping messages, and often use a second ChatClient signed in as B. Dialogs closes or handles
 * modal windows on a timer, so tests can call code that shows them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElmeZo.Tests {
    /// <summary>The account and chat server stand-ins with two signed-in users, A (Super Admin) and B.</summary>
    public class ChatServers : IDisposable {
        public readonly string AccUrl, ChatUrl, PhoneA, PhoneB, EmailA, EmailB, TokA, TokB;
        readonly List<Process> procs = new List<Process>();
        /// <summary>
        /// The static Accounts values are captured at construction so that Dispose can restore them
        /// after the tests overwrite them.
        /// </summary>
        readonly string[] saved = { Accounts.ServerUrl, Accounts.Token, Accounts.ChatUrl };

        public ChatServers() {
            // Each server is given the other's URL so the two can reach each other; the account
            // server also gets a fresh temp folder, in which it writes bootstrap.txt.
            int pa = ChatTests.FreePort(), pc = ChatTests.FreePort();
            string data = Path.Combine(Path.GetTempPath(), "elmezo-chat-" + Guid.NewGuid().ToString("N"));
            AccUrl = "http://127.0.0.1:" + pa; ChatUrl = "http://127.0.0.1:" + pc;
            procs.Add(ChatTests.Stub("account_server.py", pa + " " + data + " " + ChatUrl, pa));
            procs.Add(ChatTests.Stub("chat_server.py", pc + " " + AccUrl, pc));
            Accounts.ServerUrl = AccUrl;
            // A random seven-digit suffix keeps phones and emails apart between runs; A's and B's
            // phones differ only in the third digit.
            string n = new Random().Next(1000000, 9999999).ToString();
            PhoneA = "551" + n; PhoneB = "552" + n; EmailA = "a" + n + "@test.local"; EmailB = "b" + n + "@test.local";
            // The trimmed contents of bootstrap.txt let this first account be created as
            // SuperAdmin; A's session then creates B as Active with the same password.
            Assert.True(Accounts.Bootstrap(File.ReadAllText(Path.Combine(data, "bootstrap.txt")).Trim(),
                new AuthUser { Email = EmailA, FirstName = "Ayşe", LastName = "Kaya", Phone = PhoneA, Role = AuthRole.SuperAdmin }, "Parola.123"), Accounts.LastError);
            TokA = SignIn(EmailA);
            Assert.True(Accounts.AdminCreate(new AuthUser { Email = EmailB, FirstName = "Bora", LastName = "Demir", Phone = PhoneB }, "Parola.123", "Active"), Accounts.LastError);
            TokB = SignIn(EmailB);
        }

        /// <summary>
        /// Password login must answer ok, and Verify with the current TOTP step completes sign-in;
        /// the returned token is whatever Accounts.Token holds after Verify.
        /// </summary>
        static string SignIn(string email) {
            LoginResult lr = Accounts.Login(email, "Parola.123");
            Assert.Equal("ok", lr.Code);
            bool first;
            Assert.NotNull(Accounts.Verify(lr, Totp.Code(lr.User.Secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30), out first));
            return Accounts.Token;
        }

        public void Dispose() {
            // Kill errors, such as a process that has already exited, are swallowed so every
            // process is tried.
            foreach (var p in procs) try { p.Kill(); } catch { }
            Accounts.ServerUrl = saved[0]; Accounts.Token = saved[1]; Accounts.ChatUrl = saved[2];
        }
    }

    /// <summary>
    /// IClassFixture hands every test in this class the same ChatServers, so the servers and both
    /// accounts outlive a single test.
    /// </summary>
    public class ChatTests : IClassFixture<ChatServers> {
        readonly ChatServers s;
        public ChatTests(ChatServers s) { this.s = s; }

        // ---------------- helpers ----------------
        static string Root([CallerFilePath] string f = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f), "..", "..")); }
        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port, which is released at once so the
        /// server started next can take it.
        /// </summary>
        internal static int FreePort() { var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        /// <summary>
        /// Runs python3 on a script in the stubs folder two levels above this source file's
        /// directory, then waits up to 10 s until a TCP connect to the port succeeds.
        /// </summary>
        internal static Process Stub(string file, string args, int port) {
            var p = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root(), "stubs", file) + " " + args) { UseShellExecute = false });
            Assert.True(Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch { return false; } }));
            return p;
        }
        /// <summary>
        /// Polls c every 20 ms while pumping WinForms messages for up to ms milliseconds and
        /// returns c's final value; callers assert on that result.
        /// </summary>
        static bool Until(Func<bool> c, int ms = 10000) {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!c() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            return c();
        }
        /// <summary>
        /// Picks the first non-public method with a matching name and argument count, ignoring
        /// parameter types, and rethrows the inner exception so asserts see the method's own error.
        /// </summary>
        static object Call(object o, string name, params object[] a) {
            try { return o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).First(m => m.Name == name && m.GetParameters().Length == a.Length).Invoke(o, a); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
        /// <summary>
        /// Both Get and Set look the field up on MainForm, whatever object is passed.
        /// </summary>
        static T Get<T>(object o, string f) { return (T)typeof(MainForm).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        static void Set(object o, string f, object v) { typeof(MainForm).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
        /// <summary>
        /// Encodes a blank w-by-h bitmap as PNG bytes.
        /// </summary>
        static byte[] Png(int w, int h) { using (var b = new Bitmap(w, h)) using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Png); return ms.ToArray(); } }
        /// <summary>
        /// Depth-first, parent before children, yielding only the controls of type T; callers rely
        /// on this order when they pick boxes by index.
        /// </summary>
        static IEnumerable<T> All<T>(Control c) where T : Control { foreach (Control x in c.Controls) { if (x is T) yield return (T)x; foreach (T y in All<T>(x)) yield return y; } }

        /// <summary>Signed in as A; with live = true, chat started the way the sign-in does (StartChat) and connected.</summary>
        MainForm FormA(bool live) {
            var f = new MainForm();
            // Reading Handle forces the window handle to exist, which Invoke and BeginInvoke on
            // the form require.
            var h = f.Handle;
            Set(f, "authedUser", new AuthUser { Email = s.EmailA, FirstName = "Ayşe", LastName = "Kaya", Phone = s.PhoneA });
            if (live) {
                // The static Accounts settings are pointed at the fixture's servers and A's token
                // before StartChat runs.
                Accounts.ServerUrl = s.AccUrl; Accounts.Token = s.TokA; Accounts.ChatUrl = s.ChatUrl;
                Call(f, "StartChat");
                Assert.True(Until(() => Get<ChatClient>(f, "chat").Connected));
            }
            return f;
        }
        /// <summary>
        /// A separate client signed in as B, started and waited on until connected; callers must
        /// Stop it.
        /// </summary>
        ChatClient ClientB() { var b = new ChatClient(s.ChatUrl, s.TokB, s.PhoneB); b.Start(); Assert.True(Until(() => b.Connected)); return b; }
        /// <summary>
        /// Stops the form's chat client, if it has one, before disposing the form, so no connection
        /// outlives the test.
        /// </summary>
        static void Close(MainForm f) { var c = Get<ChatClient>(f, "chat"); if (c != null) c.Stop(); f.Dispose(); }

        /// <summary>Runs act while a timer closes every dialog that opens; returns the dialogs' captions.</summary>
        static List<string> Dialogs(Action act, Action<Form> handle = null) {
            // Every 150 ms the timer records the caption of each visible form other than MainForm,
            // then passes it to handle or closes it. If act blocks in ShowDialog, the timer still
            // ticks in that dialog's message loop.
            var seen = new List<string>();
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += delegate {
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => !(x is MainForm) && x.Visible).ToList()) {
                    seen.Add(d.Text);
                    if (handle != null) handle(d); else d.Close();
                }
            };
            t.Start();
            try { act(); } finally { t.Stop(); t.Dispose(); }
            return seen;
        }

        // ---------------- tests ----------------
        [Fact]
        public void Client_reconnects_and_relays_message_nudge_and_photo_reporting_delivery() {
            // No server listens on this port yet, so the client starts disconnected and must
            // reconnect by itself once the server appears.
            int port = FreePort();
            string url = "http://127.0.0.1:" + port;
            var a = new ChatClient(url, s.TokA, s.PhoneA);
            var b = new ChatClient(url, s.TokB, s.PhoneB);
            var got = new List<ChatMessage>(); var nudges = new List<string>(); byte[] photo = null; var status = new List<bool>();
            // Handlers add to their lists under a lock because they may be raised off the test
            // thread.
            b.OnMessage += m => { lock (got) got.Add(m); };
            b.OnNudge += (p, n) => { lock (nudges) nudges.Add(p + "|" + n); };
            b.OnPhoto += (p, n, png) => photo = png;
            b.OnStatus += on => status.Add(on);
            b.Start();
            Thread.Sleep(500);
            Assert.False(b.Connected);                                  // no server yet: keeps retrying
            Process srv = Stub("chat_server.py", port + " " + s.AccUrl, port);
            try {
                Assert.True(Until(() => b.Connected));
                Assert.Contains(true, status);

                // Send returns the server's verdict directly in Status: delivered here, failed for
                // the bad token below.
                ChatMessage sent = a.Send(s.PhoneB, "Ayşe Kaya", "Merhaba 👋");
                Assert.Equal("delivered", sent.Status);
                Assert.True(sent.Outgoing);
                Assert.True(Until(() => got.Count == 1));
                Assert.Equal(s.PhoneA, got[0].Peer); Assert.Equal("Ayşe Kaya", got[0].PeerName);
                // B receives the same Mid as A's copy, with Peer set to A's phone and Outgoing
                // false.
                Assert.Equal("Merhaba 👋", got[0].Text); Assert.Equal(sent.Mid, got[0].Mid); Assert.False(got[0].Outgoing);

                Assert.True(a.Nudge(s.PhoneB, "Ayşe Kaya"));
                Assert.True(Until(() => nudges.Count == 1));
                Assert.Equal(s.PhoneA + "|Ayşe Kaya", nudges[0]);
                byte[] png = Png(20, 20);
                Assert.True(a.SendPhoto(s.PhoneB, "Ayşe Kaya", png));
                Assert.True(Until(() => photo != null));
                Assert.Equal(png, photo);

                // A message the server refuses reports "failed".
                Assert.Equal("failed", new ChatClient(url, "yanlis", s.PhoneA).Send(s.PhoneB, "?", "x").Status);
                // Still one message, so the refused send never reached B.
                Assert.Single(got);
            } finally { b.Stop(); srv.Kill(); }
        }

        [Fact]
        public void ChatStore_keeps_history_per_own_phone_from_many_threads() {
            // A random owner phone keeps this history apart from other runs; other extends it by
            // one digit, so the last assert shows the two histories stay separate.
            string me = "590" + new Random().Next(10000000, 99999999), other = me + "1";
            // Four threads append 25 messages each, even threads to 5321 and odd ones to 5418, so
            // each peer gets 50; Ts = 1000 + t*100 + i gives thread 3's last message the largest
            // Ts, 1324.
            var threads = Enumerable.Range(0, 4).Select(t => new Thread(() => {
                for (int i = 0; i < 25; i++)
                    ChatStore.Append(me, new ChatMessage { Mid = t + "-" + i, Peer = t % 2 == 0 ? "5321" : "5418", PeerName = i == 0 ? "Elif" : null,
                        Text = "m" + i, Ts = 1000 + t * 100 + i, Outgoing = i % 2 == 0, Status = "delivered" });
            })).ToList();
            threads.ForEach(t => t.Start()); threads.ForEach(t => t.Join());
            ChatStore.Append(other, new ChatMessage { Peer = "5321", Text = "başka", Ts = 5 });

            var conv = ChatStore.Conversation(me, "5321");
            Assert.Equal(50, conv.Count);
            // The conversation comes back ordered by Ts, whatever order the threads wrote it in.
            Assert.Equal(conv.OrderBy(m => m.Ts).Select(m => m.Mid), conv.Select(m => m.Mid));
            var latest = ChatStore.Latest(me);
            Assert.Equal(new[] { "5418", "5321" }, latest.Select(m => m.Peer));      // newest conversation first
            // Mid 3-24 is thread 3's last message (Ts 1324), the newest one for 5418.
            Assert.Equal("3-24", latest[0].Mid);
            Assert.Equal("Elif", latest[0].PeerName);                                // last known name fills in
            Assert.Single(ChatStore.Conversation(other, "5321"));
        }

        [Fact]
        public void AvatarStore_crops_own_photo_square_and_keeps_peer_photos_by_phone() {
            string email = "foto" + Guid.NewGuid().ToString("N") + "@test.local", phone = "58" + DateTime.Now.Ticks % 100000000;
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Png(300, 180));
            try {
                // A 300x180 image is saved as a 180x180 avatar, a square the size of the shorter
                // side.
                Assert.True(AvatarStore.Save(email, path));
                Assert.Equal(new Size(180, 180), AvatarStore.Load(email).Size);
                Assert.NotNull(AvatarStore.OwnPhotoBytes(email));
                // Saving from a path that does not exist returns false.
                Assert.False(AvatarStore.Save(email, path + ".yok"));
                AvatarStore.Delete(email);
                Assert.Null(AvatarStore.Load(email));
                Assert.Null(AvatarStore.OwnPhotoBytes(email));

                Assert.Null(AvatarStore.LoadByPhone(phone));
                AvatarStore.SavePeerBytes(phone, Png(40, 40));
                // A leading plus on the phone still finds the photo saved under the bare number.
                Assert.Equal(40, AvatarStore.LoadByPhone("+" + phone).Width);
            } finally { File.Delete(path); }
        }

        [Fact]
        public void Incoming_message_counts_unread_on_the_nav_badge_until_the_conversation_is_opened() {
            var f = FormA(true); var b = ClientB();
            try {
                // B sends two messages to A; the form counts them per peer in chatUnread and shows
                // the total in the nav label until OpenChat clears it.
                var unread = Get<Dictionary<string, int>>(f, "chatUnread");
                Assert.Equal("delivered", b.Send(s.PhoneA, "Bora Demir", "Selam").Status);
                Assert.Equal("delivered", b.Send(s.PhoneA, "Bora Demir", "Orada mısın?").Status);
                Assert.True(Until(() => unread.ContainsKey(s.PhoneB) && unread[s.PhoneB] == 2));
                Assert.Equal("Sohbet (2)", Get<Control>(f, "navChat").Text);
                Assert.Equal("Orada mısın?", ChatStore.Conversation(s.PhoneA, s.PhoneB).Last().Text);

                // With a null name, OpenChat takes the peer's name from the stored history.
                Call(f, "OpenChat", s.PhoneB, null);
                Assert.Empty(unread);
                Assert.Equal("Sohbet", Get<Control>(f, "navChat").Text);
                Assert.Equal("Bora Demir", Get<string>(f, "chatPeerName"));            // name known from the history
            } finally { b.Stop(); Close(f); }
        }

        [Fact]
        public void Chat_page_opens_a_number_and_sends_but_refuses_bad_numbers_and_empty_messages() {
            var f = FormA(true); var b = ClientB();
            var got = new List<string>(); b.OnMessage += m => got.Add(m.Text);
            try {
                Call(f, "NavigateTo", "Sohbet");
                var boxes = All<TextBox>(Get<Control>(f, "chatMsgScroll").Parent.Parent).ToList();   // message, search, phone
                TextBox msg = boxes[0], phone = boxes[2];
                // Raises KeyDown with Return through the protected OnKeyDown, as if Enter were
                // pressed in the box.
                Action<TextBox> enter = t => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { new KeyEventArgs(Keys.Return) });

                // A three-digit number and A's own number each bring up one dialog captioned
                // Sohbet and open no conversation.
                phone.Text = "123";
                Assert.Equal(new[] { "Sohbet" }, Dialogs(() => enter(phone)));
                phone.Text = s.PhoneA;
                Assert.Equal(new[] { "Sohbet" }, Dialogs(() => enter(phone)));
                Assert.Null(Get<string>(f, "chatPeer"));

                // A number typed with brackets and a space is accepted as B's bare digits, and the
                // box is cleared.
                phone.Text = "(" + s.PhoneB.Substring(0, 3) + ") " + s.PhoneB.Substring(3);
                enter(phone);
                Assert.Equal(s.PhoneB, Get<string>(f, "chatPeer"));
                Assert.Equal("", phone.Text);

                var col = Get<FlowLayoutPanel>(f, "chatMsgCol");
                int before = col.Controls.Count;
                // A message of only spaces adds no bubble; a real one adds one, clears the box,
                // reaches B and is stored as delivered.
                msg.Text = "   ";
                enter(msg);
                Assert.Equal(before, col.Controls.Count);
                msg.Text = "Test mesajı";
                enter(msg);
                Assert.Equal(before + 1, col.Controls.Count);
                Assert.Equal("", msg.Text);
                Assert.True(Until(() => got.Contains("Test mesajı")));
                Assert.Equal("delivered", ChatStore.Conversation(s.PhoneA, s.PhoneB).Last().Status);
            } finally { b.Stop(); Close(f); }
        }

        [Fact]
        public void Nudge_goes_once_per_five_minutes_and_an_incoming_nudge_opens_the_chat() {
            var f = FormA(true); var b = ClientB();
            int nudges = 0; b.OnNudge += (p, n) => Interlocked.Increment(ref nudges);
            try {
                Call(f, "NavigateTo", "Sohbet");
                Call(f, "OpenChat", s.PhoneB, "Bora Demir");
                // Two DoNudge calls in a row send one nudge and disable the button; the
                // half-second wait shows that no second nudge arrives.
                Call(f, "DoNudge");
                Call(f, "DoNudge");
                Assert.True(Until(() => nudges >= 1));
                Thread.Sleep(500);
                Assert.Equal(1, nudges);
                Assert.False(Get<Control>(f, "chatNudgeBtn").Enabled);

                // From another page, an incoming nudge switches to the chat page on B's
                // conversation and stores a message that starts with Sizi dürttü.
                Call(f, "NavigateTo", "Ana Sayfa");
                Assert.True(b.Nudge(s.PhoneA, "Bora Demir"));
                Assert.True(Until(() => Get<string>(f, "currentPage") == "Sohbet"));
                Assert.Equal(s.PhoneB, Get<string>(f, "chatPeer"));
                Assert.StartsWith("Sizi dürttü", ChatStore.Conversation(s.PhoneA, s.PhoneB).Last().Text);
            } finally { b.Stop(); Close(f); }
        }

        [Fact]
        public void Profile_photos_are_swapped_once_when_a_conversation_opens() {
            var f = FormA(true); var b = ClientB();
            var fromA = new List<byte[]>(); b.OnPhoto += (p, n, png) => { lock (fromA) fromA.Add(png); };
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Png(64, 64));
            try {
                // With A's avatar saved, opening B's conversation sends A's photo once; B's reply
                // is stored under B's phone and does not make A send again.
                Assert.True(AvatarStore.Save(s.EmailA, path));
                Call(f, "OpenChat", s.PhoneB, null);
                Assert.True(Until(() => fromA.Count == 1));
                Assert.Equal(AvatarStore.OwnPhotoBytes(s.EmailA), fromA[0]);

                Assert.True(b.SendPhoto(s.PhoneA, "Bora Demir", Png(48, 48)));     // B answers with its own
                Assert.True(Until(() => AvatarStore.LoadByPhone(s.PhoneB) != null && AvatarStore.LoadByPhone(s.PhoneB).Width == 48));
                Thread.Sleep(500);
                Assert.Single(fromA);                                                // no photo ping-pong
            } finally { AvatarStore.Delete(s.EmailA); File.Delete(path); b.Stop(); Close(f); }
        }

        [Fact]
        public void Chat_list_shows_the_demo_peers_and_filters_by_search() {
            var f = FormA(false);
            try {
                // A fresh tick-based phone gives an owner with no stored history, so the list is
                // built from chatDemoPeers alone.
                Set(f, "authedUser", new AuthUser { Email = s.EmailA, Phone = "5550000" + DateTime.Now.Ticks % 1000 });
                Set(f, "chatDemoPeers", new List<ChatMessage> {
                    new ChatMessage { Peer = "5329998877", PeerName = "Elif Kaya", Text = "Rapor", Ts = 3 },
                    new ChatMessage { Peer = "5418887766", PeerName = "Mehmet Demir", Text = "Tamam", Outgoing = true, Ts = 2 },
                    new ChatMessage { Peer = "5321112233", PeerName = "Ahmet Yılmaz", Text = "👍", Ts = 1 } });
                Call(f, "NavigateTo", "Sohbet");
                var host = Get<Panel>(f, "chatListHost");
                Assert.Equal(3, host.Controls.OfType<DbPanel>().Count());
                var search = All<TextBox>(host.Parent).First();
                // The search box filters rows by name, ignoring case, or by phone digits, and a
                // term that matches nothing leaves the list empty.
                search.Text = "elif";
                Assert.Single(host.Controls.OfType<DbPanel>());
                search.Text = "5418";
                Assert.Single(host.Controls.OfType<DbPanel>());
                search.Text = "yok";
                Assert.Empty(host.Controls.OfType<DbPanel>());
            } finally { Close(f); }
        }

        [Fact]
        public void Notification_settings_are_saved_and_read_back() {
            var f = FormA(false);
            try {
                // ShowChatSettings opens a modal dialog; the handler unticks its first checkbox
                // and clicks Kaydet, and the saved value then wins over the in-memory flag when
                // LoadNotifPrefs runs.
                Assert.NotEmpty(Dialogs(() => Call(f, "ShowChatSettings"), d => {
                    All<CheckBox>(d).First().Checked = false;                       // sound off, flash stays on
                    All<Button>(d).First(x => x.Text == "Kaydet").PerformClick();
                }));
                Assert.False(Get<bool>(f, "notifSound")); Assert.True(Get<bool>(f, "notifFlash"));
                Set(f, "notifSound", true);
                Call(f, "LoadNotifPrefs");
                Assert.False(Get<bool>(f, "notifSound"));
            } finally { Set(f, "notifSound", true); Call(f, "SaveNotifPrefs"); Close(f); }
        }

        [Fact]
        public void Export_writes_the_open_conversation_to_a_file() {
            var f = FormA(false);
            string me = "556" + DateTime.Now.Ticks % 10000000, path = Path.GetTempFileName();
            try {
                Set(f, "authedUser", new AuthUser { Email = s.EmailA, FirstName = "Ayşe", Phone = me });
                // Two of the three messages belong to 5321112233, so exporting that open
                // conversation returns 2 and writes a header line plus one line per message. The
                // peer is named from history and the owner by first name.
                ChatStore.Append(me, new ChatMessage { Peer = "5321112233", PeerName = "Ahmet", Text = "Merhaba", Ts = 1000 });
                ChatStore.Append(me, new ChatMessage { Peer = "5321112233", Text = "Selam", Outgoing = true, Ts = 2000 });
                ChatStore.Append(me, new ChatMessage { Peer = "5410000000", Text = "başka", Ts = 3000 });
                Call(f, "OpenChat", "5321112233", null);
                Assert.Equal(2, Call(f, "ChatExport", path));
                string[] lines = File.ReadAllLines(path);
                Assert.Equal(3, lines.Length);
                Assert.Contains("Ahmet (5321112233)", lines[0]);
                Assert.EndsWith("Ahmet: Merhaba", lines[1]);
                Assert.EndsWith("Ayşe: Selam", lines[2]);
            } finally { File.Delete(path); Close(f); }
        }
    }
}
