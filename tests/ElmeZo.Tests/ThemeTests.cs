using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElmeZo.Tests {
    public class ThemeTests {
        [Fact]
        public void AutoTheme_recolours_tagged_controls_for_the_mode() {
            using (var f = new Form()) {
                var title = new Label { Tag = "title" }; var muted = new Label { Tag = "muted" };
                var box = new TextBox { Tag = "logbg" }; var bar = new Panel { Tag = "surface" }; var plain = new Label { ForeColor = Color.Red };
                bar.Controls.Add(title); bar.Controls.Add(plain);
                f.Controls.AddRange(new Control[] { bar, muted, box });
                try {
                    Theme.Mode = 1;
                    Assert.True(Theme.Dark);
                    Theme.AutoTheme(f);
                    Assert.Equal(Theme.Background, f.BackColor);
                    Assert.Equal(Theme.Text, title.ForeColor);
                    Assert.Equal(Theme.MutedText, muted.ForeColor);
                    Assert.Equal(Theme.LogBg, box.BackColor);
                    Assert.Equal(Theme.SurfaceBar, bar.BackColor);
                    Assert.Equal(Color.Red.ToArgb(), plain.ForeColor.ToArgb());
                    Color darkText = title.ForeColor;
                    Theme.Mode = 0;
                    Assert.False(Theme.Dark);
                    Theme.AutoTheme(f);
                    Assert.NotEqual(darkText, title.ForeColor);
                    Assert.Equal(Theme.Mix(Theme.Card, Theme.Background, 0.5f), box.BackColor);
                } finally { Theme.Mode = 0; }
            }
        }

        static void Press(CodeBoxes cb, char c) {
            typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cb, new object[] { new KeyPressEventArgs(c) });
        }

        [Fact]
        public void CodeBoxes_completes_on_the_sixth_digit_and_reopens_after_an_error() {
            using (var cb = new CodeBoxes()) {
                string got = null; int fired = 0;
                cb.Completed += c => { got = c; fired++; };
                foreach (char c in "12a345") Press(cb, c);
                Assert.Equal(0, fired);
                Assert.Equal("12345", cb.Code);
                Press(cb, '6'); Press(cb, '7');
                Assert.Equal(1, fired);
                Assert.Equal("123456", got);

                cb.ShowVerifying();
                Assert.NotEqual(CodeBoxes.Idle, cb.State);
                cb.ShowError();
                Press(cb, '9');
                Assert.Equal("123456", cb.Code);
                DateTime end = DateTime.Now.AddSeconds(5);
                while (cb.State != CodeBoxes.CodeState.Idle && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                Assert.Equal(CodeBoxes.Idle, cb.State);
                Assert.Equal("", cb.Code);
                Press(cb, '4');
                Assert.Equal("4", cb.Code);
            }
        }
    }
}
