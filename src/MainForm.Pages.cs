/*
 * The main window's own pages and its tiles. CreateTiles makes every btn* tile once, wires each
 * shown tile to its handler through ToolFeatureGate (tool windows) or MaintFeatureGate (jobs that
 * change the system), and sets the info strip hint on hover. The tool pages place the tiles in
 * MakeGroup cards; the home page holds the header cards, the security chip, shortcuts to the
 * sections and the support bar; the log page holds the shared log view.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Accent colours shared by the tiles, the group cards and the home page shortcuts.
        /// </summary>
        static readonly Color TealC = Color.FromArgb(0, 137, 123), PurpleC = Color.FromArgb(103, 58, 183),
            OrangeC = Color.FromArgb(226, 98, 28), SlateC = Color.FromArgb(71, 85, 105), CyanC = Color.FromArgb(8, 145, 178);

        /// <summary>
        /// Creates every btn* field; the page builders pass these fields to MakeGroup, so this has
        /// to run before them. Click handlers go through ToolGate for tool windows and through
        /// MaintGate, Guarded or Choose (which all use MaintFeatureGate) for jobs that change the
        /// system.
        /// </summary>
        void CreateTiles()
        {
            // Kurulum ve Güncelleme
            btnUpdate = Tile("Güncelleme Yap", '\uE896', FlBlue, "Cynotix Hızlı Teklif programını son sürüme günceller.", Guarded("Güncelleme", DoUpdate));
            // Guarded checks MaintFeatureGate and then awaits RunGuarded with the given name.
            btnFramework = Tile(".NET Framework", '\uE943', FlBlue, ".NET Desktop Runtime sürümünü denetler; eksik ya da eskiyse indirip kurar.", Guarded(".NET Framework", CheckFramework));
            btnWebView2 = Tile("WebView2 Kontrolü", '\uE774', TealC, "Microsoft Edge WebView2 bileşeninin kurulu ve güncel olduğunu denetler.", ToolGate(WebView2CheckClick));
            btnHelperApps = Tile("Yardımcı Programlar", '\uE71D', TealC, "Destek için gereken yardımcı programları indirir ve kurar.", ToolGate(HelperAppsClick));
            // The gate is checked once, when the menu opens; choosing a value runs its handler
            // directly.
            btnHtmlAgility = Tile("HtmlAgility Ayarı", '\uE90F', TealC, "Programın yapılandırmasındaki HtmlAgility değerini 0 ya da 1 yapar.",
                Choose(Tuple.Create("HtmlAgility değeri: 0", (EventHandler)HtmlAgilityValue0Click), Tuple.Create("HtmlAgility değeri: 1", (EventHandler)HtmlAgilityValue1Click)));
            btnApk = Tile("Android Uygulaması", '\uE8EA', FlGreen, "Cynotix Sigorta Android uygulamasının bağlantısını paylaşır ya da APK'yı indirir.", ToolGate(ApkClick));
            // The APK tile is disabled when no ApkUrl is set, so its handler cannot run.
            btnApk.Enabled = !string.IsNullOrEmpty(settings.ApkUrl);
            // Bakım ve Optimizasyon
            btnFull = Tile("Tam Bakım", '\uE713', OrangeC, "Programı günceller ya da temiz kurar, ardından bileşen, güvenlik ve performans adımlarını çalıştırır.", MaintGate(FullMaintenanceClick));
            btnSmartApp = Tile("Smart App Control", '\uE83D', OrangeC, "Programların engellenmemesi için Smart App Control'ü kapatır.", MaintGate(SmartAppControlClick));
            btnDisk = Tile("Disk Analizi", '\uEDA2', OrangeC, "Diskte en çok yer kaplayan klasörleri bulur.", ToolGate(DiskAnalysisClick));
            btnPerf = Tile("Performans Kontrolü", '\uEC4A', PurpleC, "İşlemci, bellek, disk ve güç ayarlarını denetler.", ToolGate(PerformanceChecksClick));
            btnPerfSpeed = Tile("Performans ve Hız Testi", '\uEC48', PurpleC, "Performans kontrollerini ve internet hız testini birlikte çalıştırır.", ToolGate(PerformanceSpeedClick));
            btnStartup = Tile("Başlangıç Programları", '\uE7B5', PurpleC, "Windows ile birlikte açılan programları listeler.", ToolGate(StartupCheckClick));
            // Sistem Kontrolleri
            btnSecurity = Tile("Windows Güvenlik Kontrolü", '\uEA18', PurpleC, "Antivirüs, güvenlik duvarı, güncellemeler ve UAC durumunu denetler.", ToolGate(SecurityChecksClick));
            btnPorts = Tile("Port Güvenliği", '\uE968', PurpleC, "Dinlemedeki portları ve riskli açık portları gösterir.", ToolGate(PortSecurityClick));
            btnResources = Tile("Kaynak Kullanımı", '\uE9D9', BlIndigo, "İşlemci ve belleği en çok kullanan programları gösterir.", ToolGate(ResourceUsageClick));
            btnDisplay = Tile("Ekran Kontrolü", '\uE7F4', BlIndigo, "Ekran çözünürlüğü, ölçekleme ve ekran kartı sürücüsünü denetler.", ToolGate(DisplayChecksClick));
            // Ağ ve İnternet
            btnSpeed = Tile("Hız Testi", '\uEC48', TealC, "İnternet indirme/yükleme hızını ve gecikmeyi ölçer.", ToolGate(SpeedTestClick));
            btnProxy = Tile("Proxy Testi", '\uE12B', TealC, "Proxy ayarlarını ve proxy üzerinden bağlantıyı dener.", ToolGate(ProxyTestClick));
            btnLocalIp = Tile("Yerel IP Ayarı", '\uE839', TealC, "Ağ bağdaştırıcısına sabit yerel IP ve DNS atar.", ToolGate(LocalIpClick));
            btnNetSec = Tile("Ağ Güvenliği", '\uE72E', FlRed, "Açık bağlantıları ve ağ güvenlik ayarlarını denetler.", ToolGate(NetworkSecurityClick));
            btnFirewall = Tile("Güvenlik Duvarı Portu", '\uE785', FlRed, "Proxy programı için güvenlik duvarında gelen TCP portu açar.", ToolGate(FirewallPortClick));
            // Each preset runs through RunGuarded with a "DNS: " name prefix; the gate is applied
            // by Choose before the menu appears.
            btnDnsSet = Tile("DNS Ayarla", '\uE774', FlRed, "Etkin bağdaştırıcının DNS sunucularını hazır bir seçenekle değiştirir.", Choose(
                DnsChoice("Google DNS (8.8.8.8)", GoogleDns), DnsChoice("Cloudflare DNS (1.1.1.1)", CloudflareDns),
                DnsChoice("Türk Telekom DNS", TurkTelekomDns), DnsChoice("Türk Telekom DNS (alternatif)", TurkTelekomAltDns),
                DnsChoice("Turkcell Superonline DNS", SuperonlineDns), DnsChoice("Turkcell Superonline DNS (alternatif)", SuperonlineAltDns),
                DnsChoice("Otomatik (DHCP)", AutomaticDns)));
            // These exist for SetBusy only and are never shown.
            btnDns = MakeButton("DNS", '\uE774', FlRed); btnGeneralSec = MakeButton("Genel Güvenlik", '\uEA18', PurpleC);
            btnPower = MakeButton("Güç Ayarları", '\uE945', OrangeC); btnClean = MakeButton("Temizlik", '\uE74D', OrangeC);
            btnResetSettings = MakeButton("Ayarları Sıfırla", '\uE777', OrangeC); btnEdgeCache = MakeButton("Edge Önbelleği", '\uE774', OrangeC);
            btnLite = MakeButton("Hafif Mod", '\uE945', OrangeC);
        }

        /// <summary>
        /// Hovering shows "text — hint" in infoLabel, which may not exist yet, hence the null
        /// check; leaving the tile restores it through InfoHintRestore.
        /// </summary>
        Button Tile(string text, char glyph, Color accent, string hint, EventHandler click)
        {
            Button b = MakeButton(text, glyph, accent);
            b.Click += click;
            b.MouseEnter += delegate { if (infoLabel != null) infoLabel.Text = text + " — " + hint; };
            b.MouseLeave += InfoHintRestore;
            return b;
        }

        /// <summary>
        /// Both wrappers call the gate on every click and run the handler only when it returns
        /// true.
        /// </summary>
        EventHandler ToolGate(EventHandler h) { return (s, e) => { if (ToolFeatureGate()) h(s, e); }; }
        EventHandler MaintGate(EventHandler h) { return (s, e) => { if (MaintFeatureGate()) h(s, e); }; }
        /// <summary>
        /// An async lambda used as an EventHandler runs as async void: the click returns at the
        /// first await while RunGuarded continues.
        /// </summary>
        EventHandler Guarded(string name, Func<Task> job) { return async (s, e) => { if (MaintFeatureGate()) await RunGuarded(name, job); }; }
        /// <summary>
        /// No gate here; these handlers are meant to be reached only through the menu Choose opens
        /// after its own gate.
        /// </summary>
        Tuple<string, EventHandler> DnsChoice(string text, Func<Task> job) { return Tuple.Create(text, (EventHandler)(async (s, e) => await RunGuarded("DNS: " + text, job))); }

        /// <summary>Passes the gate, then offers the choices in a menu under the tile.</summary>
        EventHandler Choose(params Tuple<string, EventHandler>[] items)
        {
            return (s, e) =>
            {
                if (!MaintFeatureGate()) return;
                // The sender is cast to Control, so Choose only works when attached to a control's
                // event.
                var b = (Control)s;
                var m = new ContextMenuStrip();
                foreach (var it in items) m.Items.Add(it.Item1, null, it.Item2);
                // Disposal is posted with BeginInvoke so it runs after the Closed event has
                // returned and not inside it.
                m.Closed += delegate { b.BeginInvoke((Action)m.Dispose); };
                // Opens the menu at the tile's bottom-left corner.
                m.Show(b, new Point(0, b.Height));
            };
        }

        // ---------------- Sayfalar ----------------
        static Panel PageHead(string title, string sub)
        {
            // Top-docked controls stack with the last one added on top, so the title added second
            // sits above the subtitle.
            var head = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.Transparent };
            head.Controls.Add(new Label { Text = sub, Tag = "muted", Dock = DockStyle.Top, Height = 24, ForeColor = Theme.MutedText, Font = new Font("Segoe UI", 9.75f), BackColor = Color.Transparent });
            head.Controls.Add(new Label { Text = title, Tag = "title", Dock = DockStyle.Top, Height = 36, ForeColor = Theme.Text, Font = new Font("Segoe UI Semibold", 16f), BackColor = Color.Transparent });
            return head;
        }

        /// <summary>A tool page: the heading and one MakeGroup card per column, rows tall enough for the largest group.</summary>
        Control MakeToolPage(string title, string sub, int rows, params Control[] groups)
        {
            var root = new Panel { BackColor = Theme.Background, Padding = new Padding(22, 14, 22, 14), AutoScroll = true };
            // The grid height is 42 + 16 + rows × 62: rows 3 gives 244 pixels. Columns share the
            // width equally, 33.3% each for three groups.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 42 + 16 + rows * 62, ColumnCount = groups.Length, RowCount = 1, BackColor = Color.Transparent };
            for (int i = 0; i < groups.Length; i++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / groups.Length));
                grid.Controls.Add(groups[i], i, 0);
            }
            // The grid is added before the heading so the heading docks above it.
            root.Controls.Add(grid); root.Controls.Add(PageHead(title, sub));
            return root;
        }

        Control MakeSetupPage()
        {
            // rows is 3 because the largest group here holds three tiles.
            return MakeToolPage("Kurulum ve Güncelleme", "Cynotix Hızlı Teklif'i güncelleyin, gerekli programları kurun ve Android uygulamasını indirin.", 3,
                MakeGroup("Program", FlBlue, '\uE896', btnUpdate, btnFramework),
                MakeGroup("Bileşenler", TealC, '\uE74C', btnWebView2, btnHelperApps, btnHtmlAgility),
                MakeGroup("Mobil", FlGreen, '\uE8EA', btnApk));
        }

        Control MakeMaintPage()
        {
            return MakeToolPage("Bakım ve Optimizasyon", "Sistem bakımı, hız, disk ve performans kontrollerini tek yerden yapın.", 3,
                MakeGroup("Bakım", OrangeC, '\uE713', btnFull, btnSmartApp, btnDisk),
                MakeGroup("Performans", PurpleC, '\uEC4A', btnPerf, btnPerfSpeed, btnStartup));
        }

        Control MakeChecksPage()
        {
            // rows is 2 because each group here holds two tiles.
            return MakeToolPage("Sistem Kontrolleri", "Güvenlik, port, kaynak kullanımı ve ekran durumunu denetleyin.", 2,
                MakeGroup("Güvenlik", PurpleC, '\uEA18', btnSecurity, btnPorts),
                MakeGroup("Donanım ve Kaynaklar", BlIndigo, '\uE7F8', btnResources, btnDisplay));
        }

        Control MakeNetworkPage()
        {
            return MakeToolPage("Ağ ve İnternet", "Bağlantı, hız ve ağ güvenliği testleri; IP ve DNS ayarları.", 3,
                MakeGroup("Bağlantı", TealC, '\uE774', btnSpeed, btnProxy, btnLocalIp),
                MakeGroup("Ağ Güvenliği", FlRed, '\uE72E', btnNetSec, btnFirewall, btnDnsSet));
        }

        Control MakeLogPage()
        {
            // The fill card is added first and the bottom bar and heading after it, so the card
            // takes only the space those two leave.
            var root = new Panel { BackColor = Theme.Background, Padding = new Padding(22, 14, 22, 14) };
            var head = PageHead("İşlem Kayıtları", "Yapılan tüm işlemlerin tarihli kaydı.");
            var clear = new Button { Text = "Kayıtları Temizle", Dock = DockStyle.Right, Width = 160 };
            UiFx.StyleButton(clear, false);
            clear.Click += ClearLogClick;
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(0, 8, 0, 0), BackColor = Color.Transparent };
            bar.Controls.Add(clear);
            // The theme is applied first so the card's Fill takes the log view's current
            // background colour.
            logView.ApplyTheme();
            var card = new RoundSurface { Dock = DockStyle.Fill, Radius = 10, Fill = logView.BackColor, Border = Theme.CardBorder, Padding = new Padding(12, 10, 6, 10) };
            // logView is the one shared log control; adding it here moves it from any earlier
            // parent.
            card.Controls.Add(logView);
            root.Controls.Add(card); root.Controls.Add(bar); root.Controls.Add(head);
            return root;
        }

        /// <summary>
        /// Builds the home page: the top band of status cards and the security chip, the support
        /// bar, and the scrollable middle with the section shortcuts.
        /// </summary>
        Control MakeHomePage()
        {
            var root = new Panel { BackColor = Theme.Background };
            var band = new GradientPanel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(14, 12, 14, 12) };
            var cards = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent };
            string ed, det;
            WindowsInfo(out ed, out det);
            // Only the operating system card gets a click action, which opens the OS info dialog.
            cards.Controls.Add(MakeStatusCard('\uE770', FlBlue, 300, 68, "İşletim Sistemi", ed, det, Color.Empty, null, true, delegate { ShowOsInfoDialog(); }));
            cards.Controls.Add(MakeStatusCard('\uE7F8', TealC, 220, 68, "Bilgisayar", Environment.MachineName, Environment.UserName, Color.Empty));
            cards.Controls.Add(MakeStatusCard('\uE8EC', FlBlue, 190, 68, "Sürüm", AppVersion, "WELRETOR Security", Color.Empty));
            // Kept in a field so UpdateWinSecIndicator can update the chip later.
            winSecChip = new SecChip { Margin = new Padding(14, 17, 0, 0) };
            cards.Controls.Add(winSecChip);
            band.Controls.Add(cards);
            // The check's result is dropped while the window has no handle, so the first one waits for Shown.
            if (IsHandleCreated) UpdateWinSecIndicator(); else Shown += delegate { UpdateWinSecIndicator(); };

            var mid = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(22, 14, 22, 8), BackColor = Color.Transparent };
            // Each tuple holds title, glyph, colour and tile icon number; a number above 0 sets a
            // custom icon, and the title is what NavigateTo receives.
            var secs = new[] {
                Tuple.Create("Kurulum ve Güncelleme", '\uE896', FlBlue, 2), Tuple.Create("Bakım ve Optimizasyon", '\uE713', OrangeC, 5),
                Tuple.Create("Sistem Kontrolleri", '\uEA18', PurpleC, 4), Tuple.Create("Ağ ve İnternet", '\uE774', TealC, 0),
                Tuple.Create("Klasör Kilidi", '\uE72E', Color.FromArgb(21, 101, 192), 0), Tuple.Create("Tarayıcı Kilidi", '\uE785', BlIndigo, 0),
                Tuple.Create("İşlem Kayıtları", '\uE7C3', SlateC, 0), Tuple.Create("Destek", '\uE95B', CyanC, 0) };
            // Eight sections on a 4 × 2 grid: index i goes to column i % 4 and row i / 4, so index
            // 5 lands in column 1 of row 1.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 2 * 70, ColumnCount = 4, RowCount = 2, BackColor = Theme.Background };
            for (int i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            for (int i = 0; i < 2; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            for (int i = 0; i < secs.Length; i++)
            {
                var sec = secs[i];
                Button b = MakeButton(sec.Item1, sec.Item2, sec.Item3);
                if (sec.Item4 > 0) SetTileIcon(b, sec.Item4);
                b.Dock = DockStyle.Fill; b.Margin = new Padding(5);
                // sec is declared inside the loop body, so each handler captures its own section
                // and not the last one.
                b.Click += delegate { NavigateTo(sec.Item1); };
                grid.Controls.Add(b, i % 4, i / 4);
            }
            mid.Controls.Add(grid);
            mid.Controls.Add(PageHead("Ana Sayfa", "Bilgisayarınızın kurulum, bakım, güvenlik ve ağ işlemlerini tek yerden yapın."));

            // The band is added last so it docks at the very top; the support bar docks at the
            // bottom and mid fills the rest.
            root.Controls.Add(mid); root.Controls.Add(MakeSupportBarModern()); root.Controls.Add(band);
            return root;
        }
    }
}
