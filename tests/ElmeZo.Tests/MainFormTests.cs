using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElmeZo.Tests {
    public class MainFormTests {
        static void Pump(int ms) { var end = DateTime.Now.AddMilliseconds(ms); while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } }

        [Fact]
        public void NavigateTo_swaps_the_page_and_keeps_shared_tiles_alive() {
            using (var m = new MainForm()) {
                m.Show(); Pump(100);
                Assert.Equal("Ana Sayfa", m.currentPage);
                m.NavigateTo("Sistem Kontrolleri");
                Assert.Equal("Sistem Kontrolleri", m.currentPage);
                Assert.True(m.Contains(m.btnSecurity));
                // Leaving the page disposes it but not the tiles, which come back on the next visit.
                m.NavigateTo("İşlem Kayıtları");
                Assert.Equal("İşlem Kayıtları", m.currentPage);
                Assert.False(m.btnSecurity.IsDisposed);
                Assert.False(m.Contains(m.btnSecurity));
                m.NavigateTo("Sistem Kontrolleri");
                Assert.True(m.Contains(m.btnSecurity));
                // A key with no page (EnterAfterLogin's "Yönetici Girişi") changes nothing.
                m.NavigateTo("Yönetici Girişi");
                Assert.Equal("Sistem Kontrolleri", m.currentPage);
            }
        }

        [Fact]
        public void Os_info_names_the_machines_processor_also_from_a_32_bit_process() {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", "AMD64");
            try {
                var rows = (List<Tuple<string, string>>)typeof(MainForm).GetMethod("OsInfoRows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                Assert.EndsWith(", x64 tabanlı işlemci", rows.Single(r => r.Item1 == "Sistem türü").Item2);
            } finally {
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
            }
        }

        [Fact]
        public void Tile_asks_for_sign_in_when_signed_out_and_runs_its_handler_when_signed_in() {
            using (var m = new MainForm()) {
                m.Show();
                m.NavigateTo("Ağ ve İnternet"); Pump(100);
                // Modal dialogs are recorded and closed from a timer that ticks inside their loop.
                var seen = new List<string>();
                var t = new Timer { Interval = 150 };
                t.Tick += delegate {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        if (f != m && f.Visible && !(f is BusySplash)) {
                            bool login = f.Controls.OfType<Label>().Any(l => l.Text == "Oturum Gerekli");
                            seen.Add(login ? "login" : f.Text); f.Close();
                        }
                };
                t.Start();
                try {
                    m.btnFirewall.PerformClick();
                    Assert.Equal(new[] { "login" }, seen);
                    Assert.Equal("Ağ ve İnternet", m.currentPage);   // Kapat: no navigation

                    seen.Clear();
                    m.authedUser = new AuthUser { Email = "test@ornek.com", FirstName = "Test", Role = AuthRole.Yetkili };
                    m.lastFeatureClick = DateTime.MinValue;          // past the double-click filter
                    m.btnFirewall.PerformClick();
                    Assert.Equal(new[] { "Güvenlik Duvarı Port Açma" }, seen);
                } finally { t.Stop(); t.Dispose(); }
            }
        }
    }
}
