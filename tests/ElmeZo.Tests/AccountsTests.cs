/*
 * Runs the account layer through its sign-in, registration, approval and user-management calls,
 * first against a Python account server started on a free loopback port and then with an empty
 * ServerUrl against the local store. xUnit builds a new AccountsTests per test, so the constructor
 * clears the store and the session fields and Dispose stops every started process. The
 * AccountsRegistryBackup fixture wraps the whole class, saving the runner's own registry values
 * first and putting them back after the last test. The UI tests build MainForm and reach its
 * private pages and dialogs through reflection; a WinForms timer answers modal dialogs while the
 * call that opened them waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ElmeZo.Tests
{
    // Keeps the real HKCU\Software\ElmeZo accounts of whoever runs the tests and puts them back after.
    public class AccountsRegistryBackup : IDisposable
    {
        /// <summary>
        /// The registry values under Software\ElmeZo that the tests overwrite; values[i] holds the
        /// saved copy of Names[i].
        /// </summary>
        static readonly string[] Names = { "AuthUsers", "RememberEmail", "RememberPass" };
        readonly object[] values = new object[Names.Length];
        /// <summary>
        /// Reads each value once, before any test runs; a missing key or value is stored as null.
        /// </summary>
        public AccountsRegistryBackup()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ElmeZo"))
                for (int i = 0; i < Names.Length; i++) values[i] = k == null ? null : k.GetValue(Names[i]);
        }
        /// <summary>
        /// Null means the value did not exist before, so it is deleted, with false keeping
        /// DeleteValue from throwing when it is already absent. The ApprovalNotice subtree is
        /// removed outright because nothing of it was saved.
        /// </summary>
        public void Dispose()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\ElmeZo"))
                for (int i = 0; i < Names.Length; i++) if (values[i] != null) k.SetValue(Names[i], values[i]); else k.DeleteValue(Names[i], false);
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ElmeZo\ApprovalNotice"); } catch { }
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit create one AccountsRegistryBackup for the class and dispose it
    /// after every test here has run.
    /// </summary>
    public class AccountsTests : IClassFixture<AccountsRegistryBackup>, IDisposable
    {
        /// <summary>
        /// Pw is the password for all accounts made here, and AdminMail is the address of the Super
        /// Admin.
        /// </summary>
        const string Pw = "Passw0rd!x", AdminMail = "admin@ornek.com";
        /// <summary>
        /// Every process started by Start goes into this list, so Dispose can stop it even when the
        /// test fails.
        /// </summary>
        readonly List<Process> procs = new List<Process>();
        /// <summary>
        /// A folder unique to this test instance, holding the server's data and the SMTP mailbox.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "elmezo-acc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by OnlineAdmin; tests read its Secret to work out the sign-in codes.
        /// </summary>
        AuthUser admin;

        /// <summary>
        /// Runs before every test. It empties the account store and clears the approval notice, the
        /// server URL, the token and the SessionRevoked handler. Each test therefore starts with no
        /// accounts and in local mode unless it calls StartServer.
        /// </summary>
        public AccountsTests()
        {
            AuthStore.Save(new List<AuthUser>());
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\ElmeZo\ApprovalNotice"); } catch { }
            Accounts.ServerUrl = ""; Accounts.Token = null; Accounts.SessionRevoked = null;
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Logs out and resets the URL, so no session carries over into the next test. Kill can
        /// throw on a process that has already exited, which is why each call is wrapped.
        /// </summary>
        public void Dispose()
        {
            Accounts.Logout(); Accounts.ServerUrl = "";
            foreach (var p in procs) { try { p.Kill(); p.WaitForExit(3000); } catch { } }
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Walks up from the folder that holds the MainForm assembly, one parent at a time, and
        /// returns the first stubs/name it finds. It throws FileNotFoundException once it passes
        /// the root.
        /// </summary>
        static string Stub(string name)
        {
            for (var d = new DirectoryInfo(Path.GetDirectoryName(typeof(MainForm).Assembly.Location)); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", name))) return Path.Combine(d.FullName, "stubs", name);
            throw new FileNotFoundException(name);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The listener is stopped straight away,
        /// so the number is free for a server to take, or, as on the offline path, left with
        /// nothing listening.
        /// </summary>
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

        /// <summary>
        /// Starts python3 with the script path, the port and args. It then tries to connect up to
        /// 100 times, 50 ms apart, which is roughly five seconds of sleeping. The first connection
        /// that succeeds proves the server is listening and returns the port.
        /// </summary>
        int Start(string stub, string args)
        {
            int port = FreePort();
            procs.Add(Process.Start(new ProcessStartInfo("python3", "\"" + Stub(stub) + "\" " + port + " " + args) { UseShellExecute = false }));
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return port; } catch { Thread.Sleep(50); }
            }
            throw new Exception(stub + " did not start");
        }

        /// <summary>
        /// The data folder given to account_server.py; the tests read the one-time bootstrap code
        /// from bootstrap.txt inside it.
        /// </summary>
        string Data { get { return Path.Combine(dir, "data"); } }
        /// <summary>
        /// Pointing Accounts.ServerUrl at the new server switches every Accounts call from the
        /// local store to online mode.
        /// </summary>
        void StartServer() { Accounts.ServerUrl = "http://127.0.0.1:" + Start("account_server.py", "\"" + Data + "\" http://127.0.0.1:1/chat"); }

        /// <summary>
        /// The current TOTP time step is whole Unix seconds divided by 30. For example, 95 seconds
        /// after the epoch gives step 3.
        /// </summary>
        static string Code(string secret) { return Totp.Code(secret, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30); }
        /// <summary>
        /// Moves the code by 500000 modulo 1000000 and pads it to six digits, so the result always
        /// differs from the code. For example, "123456" gives "623456" and "700000" gives "200000".
        /// </summary>
        static string Wrong(string code) { return ((int.Parse(code) + 500000) % 1000000).ToString("D6"); }

        /// <summary>
        /// Does the two steps of signing in: a password Login that must return "ok", then Verify
        /// with the code valid right now. It fails the test if either step is refused.
        /// </summary>
        AuthUser SignIn(string email, string pw, string secret)
        {
            LoginResult lr = Accounts.Login(email, pw);
            Assert.Equal("ok", lr.Code);
            bool first;
            AuthUser u = Accounts.Verify(lr, Code(secret), out first);
            Assert.NotNull(u);
            return u;
        }

        // The first Super Admin made here (no active account yet), moved to the empty server and signed in.
        void OnlineAdmin()
        {
            StartServer();
            admin = Accounts.Register(new AuthUser { Email = AdminMail, Role = AuthRole.SuperAdmin, FirstName = "Ada", LastName = "Yönetici", Phone = "5550000001", Kvkk = true }, Pw);
            Assert.True(Accounts.Bootstrap(File.ReadAllText(Path.Combine(Data, "bootstrap.txt")), admin, Pw), Accounts.LastError);
            SignIn(AdminMail, Pw, admin.Secret);
        }

        [Fact]
        public void Bootstrap_moves_the_first_local_super_admin_to_the_empty_server_with_its_one_time_code()
        {
            // Registering with the server running still writes the first account to the local
            // store, as Active. The server stays empty, so Login answers "notfound" and sets
            // ServerEmpty.
            StartServer();
            AuthUser local = Accounts.Register(new AuthUser { Email = AdminMail, Role = AuthRole.SuperAdmin, Phone = "5550000001" }, Pw);
            Assert.True(local.IsActive);
            Assert.Equal(AuthRole.SuperAdmin, AuthStore.Find(AdminMail).Role);
            LoginResult lr = Accounts.Login(AdminMail, Pw);
            Assert.Equal("notfound", lr.Code);
            Assert.True(lr.ServerEmpty);
            // A code that is not the one in bootstrap.txt is refused with the "badcode" message.
            Assert.False(Accounts.Bootstrap("00000000x", local, Pw));
            Assert.Equal(Accounts.Message("badcode"), Accounts.LastError);
            Assert.True(Accounts.Bootstrap(File.ReadAllText(Path.Combine(Data, "bootstrap.txt")), local, Pw));
            lr = Accounts.Login(AdminMail, Pw);
            Assert.Equal("ok", lr.Code);
            Assert.False(lr.Offline);
            bool first;
            // first is true because this is the account's first code check on the server.
            Assert.Equal(AuthRole.SuperAdmin, Accounts.Verify(lr, Code(local.Secret), out first).Role);
            Assert.True(first);
            Assert.True(Accounts.Online);
        }

        [Fact]
        public void Sign_in_takes_password_then_code_rejects_wrong_ones_and_caches_for_offline()
        {
            // OnlineAdmin has already verified a code once, so the Verify further down reports
            // first as false.
            OnlineAdmin();
            Accounts.Logout();
            Assert.False(Accounts.Online);
            Assert.Equal("badpw", Accounts.Login(AdminMail, "yanlis").Code);
            Assert.Equal(Accounts.Message("badpw"), Accounts.LastError);
            LoginResult lr = Accounts.Login(AdminMail, Pw);
            bool first;
            Assert.Null(Accounts.Verify(lr, Wrong(Code(admin.Secret)), out first));
            Assert.Equal(Accounts.Message("badcode"), Accounts.LastError);
            Assert.Equal("Ada Yönetici", Accounts.Verify(lr, Code(admin.Secret), out first).DisplayName);
            Assert.False(first);
            Assert.Equal("Ada Yönetici", Accounts.CurrentUserName());

            // The account signed in online is cached: with the server gone the same sign-in works offline.
            Accounts.Logout();
            // The new URL points at a port with nothing listening, so Login falls back to the
            // account cached by the online sign-in and marks the result Offline.
            Accounts.ServerUrl = "http://127.0.0.1:" + FreePort();
            lr = Accounts.Login(AdminMail, Pw);
            Assert.True(lr.Offline);
            Assert.Equal("ok", lr.Code);
            // Offline, the code is still checked against the cached secret: a wrong code fails and
            // the right one passes. Online stays false, because no server session was opened.
            Assert.Null(Accounts.Verify(lr, Wrong(Code(admin.Secret)), out first));
            Assert.NotNull(Accounts.Verify(lr, Code(admin.Secret), out first));
            Assert.False(Accounts.Online);
        }

        [Fact]
        public void Registration_is_pending_until_approved_and_the_approval_is_noticed_once()
        {
            OnlineAdmin();
            // Once the admin exists, a User registration is saved as Pending but already carries a
            // secret. A second registration with the same email is refused with the "pending"
            // message.
            AuthUser req = Accounts.Register(new AuthUser { Email = "elif@ornek.com", Role = AuthRole.User, FirstName = "Elif", LastName = "Kaya", Phone = "05329998877", Kvkk = true }, Pw);
            Assert.Equal("Pending", req.Status);
            Assert.False(string.IsNullOrEmpty(req.Secret));
            Assert.Null(Accounts.Register(new AuthUser { Email = "elif@ornek.com" }, Pw));
            Assert.Equal(Accounts.Message("pending"), Accounts.LastError);
            // The List check expects AuthRole.Kullanici even though the registration asked for
            // AuthRole.User.
            Assert.Contains(Accounts.List(), u => u.Email == "elif@ornek.com" && u.Status == "Pending" && u.Role == AuthRole.Kullanici);
            Assert.True(Accounts.Approve("elif@ornek.com"));
            // The admin token is set aside and cleared so that Elif can sign in. It is put back
            // afterwards, because the dialog part of this test runs with the admin session.
            string adminToken = Accounts.Token;

            Accounts.Token = null;
            LoginResult lr = Accounts.Login("elif@ornek.com", Pw);
            Assert.Equal("ok", lr.Code);
            // ApprovedAt is set only on the first login after approval; the second Login shows it
            // null, so the approval is reported once.
            Assert.NotNull(lr.ApprovedAt);
            Assert.Equal(req.Secret, lr.User.Secret);                      // not paired yet: shown for setup
            bool first;
            Assert.NotNull(Accounts.Verify(lr, Code(req.Secret), out first));
            Assert.True(first);
            Assert.Null(Accounts.Login("elif@ornek.com", Pw).ApprovedAt);
            Accounts.Token = adminToken;

            // In the register dialog, clicking the consent box opens the notice; accepting it ticks the box.
            bool clicked = false, ticked = false;
            using (var m = new MainForm())
            {
                // ShowRegisterDialog blocks while the dialog is open, so this timer, every 100 ms,
                // handles every visible form other than m. On the notice form it clicks the one
                // button with Width 206. The first other form is taken to be the register dialog.
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList().Where(f => f != m && f.Visible))
                    {
                        if (f.Text == "KVKK Aydınlatma Metni") Click(All(f).OfType<Button>().Single(b => b.Width == 206));
                        else if (!clicked)
                        {
                            clicked = true; CheckBox box = All(f).OfType<CheckBox>().Single();
                            // The click is posted with BeginInvoke so the tick handler returns
                            // first. ticked is read right after Click returns, so the notice that
                            // the click opens must be accepted by later ticks before the checkbox
                            // is read and the dialog closed.
                            f.BeginInvoke((Action)delegate { Click(box); ticked = box.Checked; f.Close(); });
                        }
                    }
                };
                t.Start();
                // ShowRegisterDialog is found by its exact parameter types (bool, string, string)
                // and called with false, null and null. The finally disposes the timer even if the
                // dialog throws.
                try { typeof(MainForm).GetMethod("ShowRegisterDialog", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(string), typeof(string) }, null).Invoke(m, new object[] { false, null, null }); } finally { t.Dispose(); }
            }
            Assert.True(ticked);
        }

        [Fact]
        public void Rejected_request_cannot_sign_in()
        {
            OnlineAdmin();
            // A rejected request shows up as "Rejected" in List, and Login answers "rejected" with
            // the matching message.
            Accounts.Register(new AuthUser { Email = "mehmet@ornek.com", Role = AuthRole.User, Phone = "5418887766" }, Pw);
            Assert.True(Accounts.Reject("mehmet@ornek.com"));
            Assert.Contains(Accounts.List(), u => u.Email == "mehmet@ornek.com" && u.Status == "Rejected");
            Accounts.Logout();
            Assert.Equal("rejected", Accounts.Login("mehmet@ornek.com", Pw).Code);
            Assert.Equal(Accounts.Message("rejected"), Accounts.LastError);
        }

        [Fact]
        public void Admin_creates_updates_and_deletes_users()
        {
            OnlineAdmin();
            var nu = new AuthUser { Email = "ahmet@ornek.com", Role = AuthRole.Kullanici, FirstName = "Ahmet", LastName = "Yılmaz", Phone = "5321112233", Kvkk = true };
            // A second AdminCreate with the same email fails with "exists". A different email that
            // reuses the phone number fails with "phone", so phone numbers must be unique as well.
            Assert.True(Accounts.AdminCreate(nu, Pw, "Active"));
            Assert.False(Accounts.AdminCreate(nu, Pw, "Active"));
            Assert.Equal(Accounts.Message("exists"), Accounts.LastError);
            Assert.False(Accounts.AdminCreate(new AuthUser { Email = "baska@ornek.com", Phone = "5321112233" }, Pw, "Active"));
            Assert.Equal(Accounts.Message("phone"), Accounts.LastError);

            // Setting the status to "Rejected" through AdminUpdate leaves the account not active.
            // The role and the surname change too, and DisplayName is rebuilt from the new names.
            Assert.True(Accounts.AdminUpdate("ahmet@ornek.com", "Ahmet", "Demir", "5321112233", "Erkek", AuthRole.Yetkili, "Rejected"));
            AuthUser got = Accounts.List().Single(u => u.Email == "ahmet@ornek.com");
            Assert.Equal(AuthRole.Yetkili, got.Role);
            Assert.Equal("Ahmet Demir", got.DisplayName);
            Assert.False(got.IsActive);

            Assert.True(Accounts.Delete("ahmet@ornek.com"));
            Assert.DoesNotContain(Accounts.List(), u => u.Email == "ahmet@ornek.com");
            // Deleting an account that is already gone returns false with the "notfound" message.
            Assert.False(Accounts.Delete("ahmet@ornek.com"));
            Assert.Equal(Accounts.Message("notfound"), Accounts.LastError);

            // Only a Super Admin may manage users.
            Accounts.AdminCreate(new AuthUser { Email = "yetkili@ornek.com", Role = AuthRole.Yetkili, Phone = "5320000002" }, Pw, "Active");
            AuthUser y = Accounts.List().Single(u => u.Email == "yetkili@ornek.com");
            Accounts.Logout();
            LoginResult lr = Accounts.Login("yetkili@ornek.com", Pw);
            bool first;
            // The Yetkili account is signed in with the secret from lr.User. List then returns
            // null with "forbidden", because that role may not manage users.
            Accounts.Verify(lr, Code(lr.User.Secret), out first);
            Assert.Null(Accounts.List());
            Assert.Equal(Accounts.Message("forbidden"), Accounts.LastError);
        }

        [Fact]
        public void Reset_secret_needs_the_password_and_replaces_the_code_key()
        {
            OnlineAdmin();
            // ResetSecret first checks the password: a wrong one gives null and "badpw".
            Assert.Null(Accounts.ResetSecret(AdminMail, "yanlis"));
            Assert.Equal(Accounts.Message("badpw"), Accounts.LastError);
            AuthUser fresh = Accounts.ResetSecret(AdminMail, Pw);
            Assert.NotEqual(admin.Secret, fresh.Secret);
            // The new secret is also written to the local store, so offline code checks use it.
            Assert.Equal(fresh.Secret, AuthStore.Find(AdminMail).Secret);
            Accounts.Logout();
            LoginResult lr = Accounts.Login(AdminMail, Pw);
            // Until it is paired, the new secret comes back in lr.User. The old key's codes are
            // refused, and first is true because the new key is being used for the first time.
            Assert.Equal(fresh.Secret, lr.User.Secret);
            bool first;
            Assert.Null(Accounts.Verify(lr, Code(admin.Secret), out first));
            Assert.NotNull(Accounts.Verify(lr, Code(fresh.Secret), out first));
            Assert.True(first);
        }

        [Fact]
        public void Change_password_checks_the_current_one()
        {
            OnlineAdmin();
            Assert.False(Accounts.ChangePassword(AdminMail, "yanlis", "Yeni.Sifre1"));
            Assert.Equal(Accounts.Message("badpw"), Accounts.LastError);
            // The new password works online, and AuthStore.Validate shows the local store was
            // updated as well.
            Assert.True(Accounts.ChangePassword(AdminMail, Pw, "Yeni.Sifre1"));
            Accounts.Logout();
            Assert.Equal("badpw", Accounts.Login(AdminMail, Pw).Code);
            Assert.Equal("ok", Accounts.Login(AdminMail, "Yeni.Sifre1").Code);
            Assert.NotNull(AuthStore.Validate(AdminMail, "Yeni.Sifre1"));
        }

        [Fact]
        public void Profile_is_saved_on_the_server_only_when_online()
        {
            OnlineAdmin();
            // While online, UpdateProfile changes the session name, the server record (checked
            // through List) and the cached local record.
            Assert.True(Accounts.UpdateProfile("Ayşe", "Kara", "5551234567"));
            Assert.Equal("Ayşe Kara", Accounts.CurrentUserName());
            AuthUser me = Accounts.List().Single(u => u.Email == AdminMail);
            Assert.Equal("5551234567", me.Phone);
            Assert.Equal("Ayşe Kara", AuthStore.Find(AdminMail).DisplayName);

            // The profile dialog opens with the account's name and phone in its boxes.
            var texts = new List<string>();
            using (var m = new MainForm())
            {
                // The dialog fills its boxes from authedUser, so it is set to the record just read
                // back from the server.
                m.authedUser = me;
                // The timer collects the text of every TextBox in each extra visible form, then
                // closes it so ShowProfileDialog returns.
                var t = new System.Windows.Forms.Timer { Interval = 100 };
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList().Where(f => f != m && f.Visible))
                    { texts.AddRange(All(f).OfType<TextBox>().Select(b => b.Text)); f.Close(); }
                };
                t.Start();
                try { Call(m, "ShowProfileDialog"); } finally { t.Dispose(); }
            }
            Assert.Contains("Ayşe", texts); Assert.Contains("Kara", texts); Assert.Contains("5551234567", texts);
            Accounts.Logout();
            // Once logged out there is no server session, so UpdateProfile fails with the
            // "offline" message.
            Assert.False(Accounts.UpdateProfile("X", "Y", "5551234567"));
            Assert.Equal(Accounts.Message("offline"), Accounts.LastError);
        }

        [Fact]
        public void An_ended_server_session_drops_the_token_and_reports_it()
        {
            StartServer();
            int revoked = 0;
            Accounts.SessionRevoked = () => revoked++;
            // Online is true as soon as a token is set, before the server has seen it. The first
            // call the server turns down drops the token, reports "expired" and fires
            // SessionRevoked exactly once.
            Accounts.Token = "gecersiz";
            Assert.True(Accounts.Online);
            Assert.Null(Accounts.List());
            Assert.Equal(Accounts.Message("expired"), Accounts.LastError);
            Assert.Equal(1, revoked);
            Assert.False(Accounts.Online);
            Assert.Equal("127.0.0.1", Accounts.PublicIp());
        }

        [Fact]
        public void Without_a_server_the_same_calls_work_on_the_local_store()
        {
            // With no ServerUrl, every call below runs on the local store. The first account
            // becomes Active, later registrations are Pending, and a phone number already in use
            // is refused.
            AuthUser first = Accounts.Register(new AuthUser { Email = AdminMail, Role = AuthRole.SuperAdmin, Phone = "5550000001" }, Pw);
            Assert.Equal("Active", first.Status);
            AuthUser req = Accounts.Register(new AuthUser { Email = "elif@ornek.com", Role = AuthRole.User, Phone = "5329998877" }, Pw);
            Assert.Equal("Pending", req.Status);
            Assert.Null(Accounts.Register(new AuthUser { Email = "zeynep@ornek.com", Role = AuthRole.User, Phone = "5329998877" }, Pw));
            Assert.Equal(Accounts.Message("phone"), Accounts.LastError);
            LoginResult lr = Accounts.Login("elif@ornek.com", Pw);
            Assert.True(lr.Offline);
            Assert.Equal("pending", lr.Code);
            // An email with no account gives "notfound" offline, just as it does on the server.
            Assert.Equal("notfound", Accounts.Login("kimse@ornek.com", Pw).Code);

            Assert.True(Accounts.Approve("elif@ornek.com"));
            lr = Accounts.Login("elif@ornek.com", Pw);
            Assert.Equal("ok", lr.Code);
            Assert.NotNull(lr.ApprovedAt);
            bool act;
            Assert.Null(Accounts.Verify(lr, Wrong(Code(req.Secret)), out act));
            Assert.NotNull(Accounts.Verify(lr, Code(req.Secret), out act));
            // act reports the first code check after approval, which also sets Activated in the
            // store.
            Assert.True(act);
            Assert.True(AuthStore.Find("elif@ornek.com").Activated);

            Assert.True(Accounts.AdminCreate(new AuthUser { Email = "ali@ornek.com", Role = AuthRole.Kullanici, Phone = "5321112233" }, Pw, "Active"));
            // Offline, asking for AuthRole.Admin ends up stored as AuthRole.Yetkili, which is what
            // the next assert checks.
            Assert.True(Accounts.AdminUpdate("ali@ornek.com", "Ali", "Can", "5321112233", "", AuthRole.Admin, "Active"));
            Assert.Equal(AuthRole.Yetkili, Accounts.List().Single(u => u.Email == "ali@ornek.com").Role);
            Assert.True(Accounts.Reject("ali@ornek.com"));
            Assert.Equal("rejected", Accounts.Login("ali@ornek.com", Pw).Code);
            Assert.True(Accounts.Delete("ali@ornek.com"));
            Assert.False(Accounts.Delete("ali@ornek.com"));

            Assert.False(Accounts.ChangePassword("elif@ornek.com", "yanlis", "Yeni.Sifre1"));
            Assert.Equal(Accounts.Message("badpw"), Accounts.LastError);
            Assert.True(Accounts.ChangePassword("elif@ornek.com", Pw, "Yeni.Sifre1"));
            // After the password change, the old password no longer works for ResetSecret, while
            // the new one gives a different secret.
            Assert.Null(Accounts.ResetSecret("elif@ornek.com", Pw));
            Assert.NotEqual(req.Secret, Accounts.ResetSecret("elif@ornek.com", "Yeni.Sifre1").Secret);
        }

        // ---- the sign-in page and the users page, as MainForm joins them ----
        static object Call(object o, string name, params object[] args)
        {
            // Finds the method only by name, among instance and static non-public members, and
            // invokes it with args. The return value is passed back unchanged.
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static).Invoke(o, args);
        }
        /// <summary>
        /// Yields each child and then all of that child's descendants, depth first, so nested
        /// controls are reached by the filters below.
        /// </summary>
        static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; } }
        /// <summary>
        /// Calls the protected OnClick, so the control's Click handlers run without a mouse or a
        /// visible window.
        /// </summary>
        static void Click(Control c) { typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty }); }
        /// <summary>
        /// Processes the message queue every 20 ms until done() is true or 8 seconds pass. It
        /// returns quietly on timeout, and the assert after it reports the failure.
        /// </summary>
        static void Pump(Func<bool> done) { DateTime end = DateTime.Now.AddSeconds(8); while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); } }

        [Fact]
        public void Sign_in_page_checks_the_email_and_password_then_the_code_opens_the_session()
        {
            AuthUser u = Accounts.Register(new AuthUser { Email = AdminMail, Role = AuthRole.SuperAdmin, FirstName = "Ada", LastName = "Yönetici" }, Pw);
            // Marking the account activated first means this sign-in is not the account's first
            // one.
            AuthStore.MarkActivated(AdminMail);
            using (var m = new MainForm())
            {
                // The page is built through MakeAuthPage and given a size. Its controls are then
                // picked out by layout: the password box, the 48-high action panel with a hand
                // cursor, the centred 22-high message label and the single CodeBoxes.
                var page = (Control)Call(m, "MakeAuthPage");
                m.Controls.Add(page); page.Bounds = new System.Drawing.Rectangle(0, 0, 1200, 800);
                var boxes = All(page).OfType<TextBox>().ToList();
                TextBox email = boxes.First(t => !t.UseSystemPasswordChar), pass = boxes.First(t => t.UseSystemPasswordChar);
                Control act = All(page).OfType<Panel>().First(p => p.Dock == DockStyle.Top && p.Height == 48 && p.Cursor == Cursors.Hand);
                Label msg = All(page).OfType<Label>().First(l => l.Dock == DockStyle.Top && l.Height == 22 && l.TextAlign == System.Drawing.ContentAlignment.MiddleCenter);
                CodeBoxes otp = All(page).OfType<CodeBoxes>().Single();

                // Each click of the action panel shows a message for that input: a bad address, a
                // wrong password, and finally an empty message once the password is right.
                email.Text = "ada"; pass.Text = Pw; Click(act);
                Assert.Equal("Geçerli bir e-posta adresi girin.", msg.Text);
                email.Text = AdminMail; pass.Text = "yanlis"; Click(act);
                Assert.Equal(Accounts.Message("badpw"), msg.Text);
                pass.Text = Pw; Click(act);
                Assert.Equal("", msg.Text);          // step 2: the code boxes now act

                MethodInfo press = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
                // Each digit is sent through the protected OnKeyPress, the same way typed keys
                // arrive. The code is checked asynchronously, so Pump waits for the message to
                // appear.
                foreach (char c in Wrong(Code(u.Secret))) press.Invoke(otp, new object[] { new KeyPressEventArgs(c) });
                Pump(() => msg.Text == Accounts.Message("badcode"));
                Assert.Equal(Accounts.Message("badcode"), msg.Text);
                Assert.Null(typeof(MainForm).GetField("authedUser", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m));
                // The test waits for the boxes to return to Idle, and only then types the right
                // code.
                Pump(() => otp.State == CodeBoxes.Idle);
                foreach (char c in Code(u.Secret)) press.Invoke(otp, new object[] { new KeyPressEventArgs(c) });
                Func<AuthUser> authed = () => (AuthUser)typeof(MainForm).GetField("authedUser", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m);
                // authedUser is set once the correct code is accepted, and its email must match
                // the signed-in account.
                Pump(() => authed() != null);
                Assert.Equal(AdminMail, authed().Email);
            }
        }

        [Fact]
        public void Users_page_has_a_row_per_account_approve_on_pending_ones_and_the_pending_requests_button()
        {
            // The first registration is an active Super Admin and the second a Pending user. The
            // page should therefore show two rows, with an approve button only on Elif's row and a
            // count of one on the pending-requests button.
            Accounts.Register(new AuthUser { Email = AdminMail, Role = AuthRole.SuperAdmin }, Pw);
            Accounts.Register(new AuthUser { Email = "elif@ornek.com", Role = AuthRole.User, FirstName = "Elif", LastName = "Kaya", Phone = "5329998877" }, Pw);
            using (var m = new MainForm())
            {
                var page = (Control)Call(m, "MakeUsersPage");
                var rows = All(page).OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().ToList();
                Assert.Equal(2, rows.Count);
                Assert.Contains(rows, r => All(r).Any(c => c.Text == "Elif Kaya") && All(r).Any(c => c is Button && c.Text == "Onayla"));
                Assert.Single(rows, r => All(r).Any(c => c is Button && c.Text == "Onayla"));
                Assert.Contains(All(page), c => c is Button && c.Text == "Bekleyen Talepler (1)");
            }
        }

        [Fact]
        public void Mail_goes_through_the_smtp_settings_to_the_stand_in()
        {
            // smtp_server.py listens on a free port and writes each message it receives as a file
            // in box.
            string box = Path.Combine(dir, "mail");
            int port = Start("smtp_server.py", "\"" + box + "\"");
            // The user's ini is saved first, if there is one, then replaced with SMTP keys
            // pointing at the local server without SSL.
            string ini = Settings.UserIniPath, old = File.Exists(ini) ? File.ReadAllText(ini) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "smtphost=127.0.0.1\nsmtpport=" + port + "\nsmtpssl=0\nsmtpuser=gonderen@ornek.com\nsmtppass=x\n");
            try
            {
                new MainForm().Dispose();   // the window hands the ini's smtp keys to Mailer
                string err;
                Assert.True(Mailer.Send("elif@ornek.com", "Kullanıcı Kaydınız Onaylandı", "Giriş yapabilirsiniz.", out err), err);
                // Exactly one message file must be written, and it must name both the recipient
                // and the sender from the ini.
                string mail = File.ReadAllText(Directory.GetFiles(box).Single());
                Assert.Contains("elif@ornek.com", mail);
                Assert.Contains("gonderen@ornek.com", mail);
            }
            finally { if (old == null) File.Delete(ini); else File.WriteAllText(ini, old); new Settings().ApplyMailer(); }
        }
    }
}
