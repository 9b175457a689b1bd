/*
 * Drives the browser-lock feature through its settings canvas, its stored config, its failure log
 * and its lock window, reaching private members by reflection. xUnit builds a new instance for
 * each test, so the constructor and Dispose wrap every test. Each test starts with
 * BrowserLockConfig.TestMode on and with any existing browserlock.cfg and browserlock.log renamed
 * to a .bak-test copy, so it never sees files from another test. Dispose deletes what the test
 * wrote and moves those copies back. UI tests wait with Pump, which runs the WinForms message loop
 * so that timers and posted work execute while the test waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElmeZo.Tests
{
    // Runs in test mode (per-user browserlock.cfg/.log beside the settings ini) and puts back whatever
    // files the person running the tests had there.
    public class BrowserLockTests : IDisposable
    {
        /// <summary>
        /// Broad enough to find public or private, instance or static members in every reflection
        /// lookup below.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        static readonly string Dir = Path.GetDirectoryName(Settings.UserIniPath);
        /// <summary>
        /// Files[0] is the config, which the digest test reads as raw text; Files[1] is the failure
        /// log.
        /// </summary>
        static readonly string[] Files = { Path.Combine(Dir, "browserlock.cfg"), Path.Combine(Dir, "browserlock.log") };

        /// <summary>
        /// Test mode is switched on before any file is touched, so Load, Save and the log calls in
        /// the tests use the files listed in Files.
        /// </summary>
        public BrowserLockTests()
        {
            BrowserLockConfig.TestMode = true;
            foreach (string f in Files) if (File.Exists(f)) File.Move(f, f + ".bak-test");
        }

        /// <summary>
        /// The test's own files are deleted before each backup is moved back, because File.Move
        /// throws if its target already exists.
        /// </summary>
        public void Dispose()
        {
            foreach (string f in Files) { if (File.Exists(f)) File.Delete(f); if (File.Exists(f + ".bak-test")) File.Move(f + ".bak-test", f); }
            BrowserLockConfig.TestMode = false;
        }

        /// <summary>
        /// Depth-first walk that yields every descendant control, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (Control x in All(k)) yield return x; } }
        /// <summary>
        /// Invokes the protected OnClick by reflection, which raises the Click handlers directly
        /// without needing a shown window.
        /// </summary>
        static void Click(Control c) { typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty }); }
        /// <summary>
        /// Calls DoEvents every 10 ms until done returns true or 20 seconds pass, then asserts
        /// done, so a timeout fails the test instead of hanging it.
        /// </summary>
        static void Pump(Func<bool> done) { var sw = Stopwatch.StartNew(); while (!done() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); } Assert.True(done()); }
        /// <summary>
        /// The cast to long happens before the division, so this is whole Unix seconds
        /// integer-divided by 30: at 95 s the step is 3.
        /// </summary>
        static string TotpNow(string secret) { return Totp.Code(secret, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30); }

        [Fact]
        public void Page_settings_change_and_persist_across_Load()
        {
            using (var m = new MainForm())
            {
                m.authedUser = new AuthUser { Email = "admin@ornek.com", Secret = Totp.NewSecret() };
                int rebuilds = 0;
                // The delegate counts rebuild requests from the canvas; the final assert expects
                // exactly two from the changes below.
                var cv = (Control)typeof(MainForm).GetMethod("BuildBrowserLockCanvas", Any).Invoke(m, new object[] { (Action)(() => rebuilds++) });
                var boxes = All(cv).OfType<CheckBox>().ToList();
                var combos = All(cv).OfType<ComboBox>().ToList();   // idle, fails
                boxes.Single(b => b.Text.StartsWith("Bilgisayar açılınca")).Checked = false;
                boxes.Single(b => b.Text.StartsWith("Tarayıcı kapatılıp")).Checked = false;
                boxes.Single(b => b.Text.StartsWith("Şifre unutulursa")).Checked = true;
                // Per the asserts below, index 3 of the first combo stores IdleMinutes 15 and
                // index 1 of the second stores MaxFails 5.
                combos[0].SelectedIndex = 3;
                combos[1].SelectedIndex = 1;
                Click(All(cv).OfType<RoundActionButton>().First(b => b.Text == "Korumadan çıkar"));   // Chrome

                // The test never calls Save, so each value read back here must already have been
                // written to disk by the canvas's own handlers.
                var c = BrowserLockConfig.Load();
                Assert.False(c.AutoStart);
                Assert.False(c.RelockOnClose);
                Assert.True(c.AdminTotp);
                // With AdminTotp on, a code made from the signed-in user's secret is expected to
                // verify against the config.
                Assert.True(c.VerifyTotp(TotpNow(m.authedUser.Secret)));
                Assert.Equal(15, c.IdleMinutes);
                Assert.Equal(5, c.MaxFails);
                Assert.False(c.Rule("chrome").On);
                Assert.True(c.Rule("edge").On);
                Assert.Equal(2, rebuilds);
            }
        }

        [Fact]
        public void Passwords_are_kept_as_digests_and_Verify_accepts_only_the_right_one()
        {
            string secret = Totp.NewSecret();
            var c = BrowserLockConfig.Load();
            Assert.False(c.HasPassword("chrome"));
            // Sets a shared password, an own password for edge and a TOTP secret; the file text is
            // then checked for both plain passwords.
            c.SetShared("ortak-123"); c.SetOwn("edge", "kenar-456"); c.SetTotpSecret(secret);
            c.Save();
            string text = File.ReadAllText(Files[0]);
            Assert.DoesNotContain("ortak-123", text);
            Assert.DoesNotContain("kenar-456", text);

            c = BrowserLockConfig.Load();
            Assert.True(c.HasShared && c.HasPassword("chrome") && c.HasPassword("edge"));
            Assert.True(c.Verify("chrome", "ortak-123"));
            Assert.False(c.Verify("chrome", "ortak-124"));
            Assert.True(c.Verify("edge", "kenar-456"));
            Assert.False(c.Verify("edge", "ortak-123"));
            // UseShared moves edge from its own password to the shared one, after which the shared
            // password opens edge.
            c.UseShared("edge");
            Assert.True(c.Verify("edge", "ortak-123"));
            string code = TotpNow(secret);
            Assert.True(c.VerifyTotp(code));
            // Adds one to the right code and wraps with modulo, padding to six digits, so it stays
            // well-formed but wrong: 123456 becomes 123457 and 999999 becomes 000000.
            Assert.False(c.VerifyTotp(((int.Parse(code) + 1) % 1000000).ToString("D6")));
            // With the secret cleared, even the current correct code is refused.
            c.SetTotpSecret(null);
            Assert.False(c.VerifyTotp(code));
        }

        [Fact]
        public void Fail_log_lists_newest_first_and_clears()
        {
            BrowserLockConfig.AddFail("Chrome", "ali", "Hatalı şifre (1/3)");
            BrowserLockConfig.AddFail("Edge", "veli", "Yönetici kodu ile açıldı");
            // Rows come back newest first; each row has four columns, and the first one is skipped
            // in the comparison below.
            var f = BrowserLockConfig.Fails();
            Assert.Equal(2, f.Count);
            Assert.Equal(new[] { "Edge", "veli", "Yönetici kodu ile açıldı" }, f[0].Skip(1));
            Assert.Equal("Chrome", f[1][1]);
            BrowserLockConfig.ClearFails();
            Assert.Empty(BrowserLockConfig.Fails());
        }

        [Fact]
        public void Lock_window_counts_a_wrong_password_and_opens_with_the_admin_code()
        {
            string secret = Totp.NewSecret();
            var c = BrowserLockConfig.Load();
            // The config must be enabled and saved before the agent is created, because the lock
            // form verifies against what is on disk.
            c.Enabled = true; c.SetShared("ortak-123"); c.SetTotpSecret(secret); c.Save();
            var old = SynchronizationContext.Current;
            // Installs a WinForms context on the test thread so that work posted to the current
            // context runs when Pump calls DoEvents; the previous context is restored in finally.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                // The agent's private timer is stopped at once, so its periodic work does not run
                // during the test.
                var agent = new BrowserLockAgent();
                ((System.Windows.Forms.Timer)typeof(BrowserLockAgent).GetField("timer", Any).GetValue(agent)).Stop();
                // Creates the nested State by reflection and gives it the first browser
                // definition; ShowLock then builds the form and stores it in State.Form.
                object st = Activator.CreateInstance(typeof(BrowserLockAgent).GetNestedType("State", Any));
                Func<string, object> get = n => st.GetType().GetField(n).GetValue(st);
                st.GetType().GetField("Def").SetValue(st, BrowserLockConfig.AllDefs[0]);
                typeof(BrowserLockAgent).GetMethod("ShowLock", Any).Invoke(agent, new[] { st });
                var f = (BrowserLockForm)get("Form");
                Func<string, object> field = n => typeof(BrowserLockForm).GetField(n, Any).GetValue(f);
                var tb = (TextBox)field("tb"); var msg = (Label)field("msg");

                // One wrong password leaves two tries, so the limit here is three, and the log
                // line records the failure as 1/3.
                tb.Text = "yanlis-sifre"; Click((Control)field("go"));
                Pump(() => msg.Text.StartsWith("Şifre hatalı"));
                Assert.Equal("Şifre hatalı. Kalan deneme: 2", msg.Text);
                Assert.Equal(1, (int)get("Fails"));
                Assert.Equal("Hatalı şifre (1/3)", BrowserLockConfig.Fails()[0][3]);

                Click((Control)field("alt"));   // yönetici kodu kipi
                // In admin-code mode the same box takes the current TOTP code; a correct code sets
                // Unlocked, resets Fails to zero, clears State.Form and logs an admin unlock.
                tb.Text = TotpNow(secret); Click((Control)field("go"));
                Pump(() => (bool)get("Unlocked"));
                Assert.Equal(0, (int)get("Fails"));
                Assert.Null(get("Form"));
                Assert.Equal("Yönetici kodu ile açıldı", BrowserLockConfig.Fails()[0][3]);
                agent.Dispose();
            }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
        }
    }
}
