// Locking the signed-in session and opening it with the authenticator code, through MainForm's own
// LockSession / ShowUnlockDialog / UnlockSession as the session card's buttons call them.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElmeZo.Tests {
    public class SessionTests {
        static object Call(MainForm m, string name) {
            return typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(m, null);
        }
        static object Field(MainForm m, string name) {
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m);
        }
        static void Press(CodeBoxes cb, string code) {
            foreach (char c in code)
                typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cb, new object[] { new KeyPressEventArgs(c) });
        }

        // Answers the unlock dialog with the next code each time its boxes are idle again; out of codes, it closes it.
        static bool Unlock(MainForm m, params string[] codes) {
            int next = 0;
            var t = new Timer { Interval = 100 };
            t.Tick += delegate {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
                    if (f == m || !f.Visible) continue;
                    var cb = f.Controls.OfType<CodeBoxes>().FirstOrDefault();
                    if (cb == null) { f.Close(); continue; }            // the sign-out notice
                    if (cb.State == CodeBoxes.Idle && cb.Code.Length == 0) { if (next < codes.Length) Press(cb, codes[next++]); else f.Close(); }
                }
            };
            t.Start();
            try { return (bool)Call(m, "ShowUnlockDialog"); } finally { t.Stop(); t.Dispose(); }
        }

        [Fact]
        public void Locked_session_opens_with_the_code_and_five_wrong_codes_sign_out() {
            string secret = Totp.NewSecret();
            string good = Totp.Code(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            string bad = good == "000000" ? "111111" : "000000";
            using (var m = new MainForm()) {
                m.Show(); Application.DoEvents();
                m.authedUser = new AuthUser { Email = "kilit@ornek.com", FirstName = "Kilit", Role = AuthRole.Yetkili, Secret = secret };
                Call(m, "LockSession");
                Assert.NotNull(Field(m, "lockOverlay"));

                Assert.True(Unlock(m, bad, good));
                Call(m, "UnlockSession");
                Assert.Null(Field(m, "lockOverlay"));
                Assert.NotNull(m.authedUser);

                Call(m, "LockSession");
                Assert.False(Unlock(m, bad, bad, bad, bad, bad));
                Assert.Null(m.authedUser);
                Assert.Null(Field(m, "lockOverlay"));
            }
        }
    }
}
