/*
 * Three tool windows opened from the system-check tiles. PortSecurityForm and StartupCheckForm
 * share ToolListForm: a header, one list in a card, a summary line and Refresh/Close buttons; the
 * scan runs off the UI thread when the window is first shown and on Refresh, rows come back
 * coloured by status (riskiest first), and the summary goes to the log with the prefix Log colours.
 * PortSecurityForm lists listening TCP ports: owners from NetworkSecurity.Connections, scope from
 * the system's listener table, and a verdict from the port's service. StartupCheckForm lists the
 * Run keys and Startup folders. ProxyTestForm is a CheckForm whose two steps test a proxy (given as
 * address:port, prefilled from proxytestaddress): a TCP connection, then an HTTP request for
 * proxytesturl sent through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElmeZo
{
    internal abstract class ToolListForm : Form
    {
        protected readonly Action<string> log;
        readonly string title;
        readonly ListView list;
        readonly Label summary;
        readonly Button btnRefresh;
        bool busy;

        protected ToolListForm(Action<string> log, Icon icon, string title, string subtitle, char glyph, string[] cols, int[] widths)
        {
            this.log = log; this.title = title;
            Text = title;
            Icon = icon;
            Font = new Font("Segoe UI", 10f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 560);
            MinimumSize = new Size(680, 440);
            BackColor = Theme.Background;

            var header = new GradientPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(66, 9, 20, 8) };
            header.Paint += (s, e) => UiFx.HeaderBadge(e.Graphics, header, glyph);
            header.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Top, Height = 22, ForeColor = Color.FromArgb(200, 222, 255), BackColor = Color.Transparent });
            header.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI Semibold", 15f), ForeColor = Color.White, BackColor = Color.Transparent });

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 6), BackColor = Color.Transparent };
            var shell = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
            list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None, ShowItemToolTips = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = new Font("Segoe UI", 9.75f), BackColor = Color.White };
            for (int i = 0; i < cols.Length; i++) list.Columns.Add(cols[i], widths[i]);
            shell.Controls.Add(list);
            content.Controls.Add(shell);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(16, 8, 16, 12), BackColor = Color.Transparent };
            summary = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 10f), ForeColor = Theme.MutedText, Location = new Point(0, 10) };
            var leftHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }; leftHost.Controls.Add(summary);
            btnRefresh = new Button { Text = "Yenile", Size = new Size(100, 36), Location = new Point(0, 0) };
            UiFx.StyleButton(btnRefresh, true);
            var btnClose = new Button { Text = "Kapat", Size = new Size(100, 36), Location = new Point(110, 0) };
            UiFx.StyleButton(btnClose, false);
            var right = new Panel { Dock = DockStyle.Right, Width = 220, BackColor = Color.Transparent };
            right.Controls.Add(btnClose); right.Controls.Add(btnRefresh);
            bottom.Controls.Add(leftHost); bottom.Controls.Add(right);
            btnClose.Click += (s, e) => Close();
            btnRefresh.Click += async (s, e) => await RunScan();
            CancelButton = btnClose;

            Controls.Add(content); Controls.Add(bottom); Controls.Add(header);
            Shown += async (s, e) => await RunScan();
        }

        /// <summary>Runs off the UI thread: the rows, the worst status and the summary text.</summary>
        protected abstract Tuple<List<ListViewItem>, CheckStatus, string> Scan();

        protected static ListViewItem Item(CheckStatus st, string tip, params string[] cells)
        {
            var it = new ListViewItem(cells) { ToolTipText = tip ?? "" };
            if (st == CheckStatus.Fail) it.ForeColor = Color.FromArgb(185, 28, 28);
            else if (st == CheckStatus.Warn) it.ForeColor = Color.FromArgb(180, 83, 9);
            return it;
        }

        async Task RunScan()
        {
            if (busy) return;
            busy = true; btnRefresh.Enabled = false;
            summary.ForeColor = Theme.MutedText; summary.Text = "Taranıyor...";
            list.Items.Clear();
            Tuple<List<ListViewItem>, CheckStatus, string> r;
            try { r = await Task.Run(() => Scan()); }
            catch (Exception ex) { if (!IsDisposed) { summary.Text = "Tarama yapılamadı: " + ex.Message; busy = false; btnRefresh.Enabled = true; } return; }
            if (IsDisposed) return;
            list.Items.AddRange(r.Item1.ToArray());
            summary.ForeColor = r.Item2 == CheckStatus.Fail ? Color.FromArgb(185, 28, 28) : r.Item2 == CheckStatus.Warn ? Color.FromArgb(180, 83, 9) : Color.FromArgb(21, 128, 61);
            summary.Text = (r.Item2 == CheckStatus.Ok ? "✓ " : "⚠ ") + r.Item3;
            log((r.Item2 == CheckStatus.Ok ? "" : CheckForm.Prefix(r.Item2) + " ") + title + ": " + r.Item3);
            busy = false; btnRefresh.Enabled = true;
        }
    }

    // ---------- Port güvenliği ----------
    internal class PortSecurityForm : ToolListForm
    {
        static readonly Dictionary<int, string> Services = new Dictionary<int, string> {
            { 21, "FTP" }, { 22, "SSH" }, { 23, "Telnet" }, { 25, "SMTP" }, { 53, "DNS" }, { 80, "HTTP (web)" }, { 110, "POP3" },
            { 135, "RPC" }, { 139, "NetBIOS" }, { 443, "HTTPS" }, { 445, "SMB (dosya paylaşımı)" }, { 808, "HTTP proxy (CCProxy)" },
            { 1433, "SQL Server" }, { 3306, "MySQL" }, { 3389, "Uzak Masaüstü (RDP)" }, { 5900, "VNC" }, { 5985, "WinRM" }, { 8080, "HTTP proxy" } };
        /// <summary>Remote-control and clear-text login services: open to the network they are Fail.</summary>
        static readonly int[] Risky = { 21, 23, 3389, 5900 };
        /// <summary>Sharing, management and database services: open to the network they are Warn.</summary>
        static readonly int[] Exposed = { 135, 139, 445, 1433, 3306, 5985 };

        public PortSecurityForm(Action<string> log, Icon icon)
            : base(log, icon, "Port Güvenliği", "Bilgisayarda dinlemede olan (açık) bağlantı noktaları ve onları açan programlar.", '\uE72E',
                new[] { "Port", "Erişim", "Program", "Servis", "Durum" }, new[] { 70, 130, 170, 170, 290 }) { }

        /// <summary>
        /// One row per listening TCP port. The owner comes from NetworkSecurity.Connections (listen
        /// rows) and the scope from the listener table: bound to 0.0.0.0/:: means reachable from the
        /// network. Rows are sorted riskiest first, then by port.
        /// </summary>
        internal static List<PortInfo> ScanPorts()
        {
            var map = new SortedDictionary<int, PortInfo>();
            Func<int, PortInfo> get = port => { PortInfo p; if (!map.TryGetValue(port, out p)) map[port] = p = new PortInfo { Port = port }; return p; };
            try
            {
                foreach (var c in NetworkSecurity.Connections().Where(c => c.State == NetConnState.Listen))
                { var p = get(c.LocalPort); p.Pid = c.Pid; p.Process = c.Process; p.Path = c.Path; }
            }
            catch { }
            foreach (IPEndPoint ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                if (ep.Address.Equals(IPAddress.Any) || ep.Address.Equals(IPAddress.IPv6Any)) get(ep.Port).AllInterfaces = true; else get(ep.Port);
            foreach (var p in map.Values) Rate(p);
            return map.Values.OrderByDescending(p => p.Status).ThenBy(p => p.Port).ToList();
        }

        static void Rate(PortInfo p)
        {
            string svc;
            if (Services.TryGetValue(p.Port, out svc)) p.Service = svc;
            if (p.AllInterfaces && ResourceUsage.FromTempOrDownloads(p.Path))
            { p.Status = CheckStatus.Fail; p.Note = "Geçici/indirilenler klasöründeki program ağa port açmış (şüpheli)"; }
            else if (p.AllInterfaces && Risky.Contains(p.Port))
            { p.Status = CheckStatus.Fail; p.Note = "Uzaktan erişim servisi ağa açık; kullanılmıyorsa kapatın"; }
            else if (p.AllInterfaces && Exposed.Contains(p.Port))
            { p.Status = CheckStatus.Warn; p.Note = "Ağdan erişilebilir; güvenlik duvarıyla sınırlandırın"; }
            else { p.Status = CheckStatus.Ok; p.Note = p.AllInterfaces ? "Ağdan erişilebilir" : "Yalnızca bu bilgisayar"; }
        }

        protected override Tuple<List<ListViewItem>, CheckStatus, string> Scan()
        {
            var ports = ScanPorts();
            var items = ports.Select(p => Item(p.Status, p.Path, p.Port.ToString(), p.AllInterfaces ? "Tüm ağ" : "Yerel",
                p.Process + (p.Pid > 0 ? " (" + p.Pid + ")" : ""), p.Service, p.Note)).ToList();
            int fail = ports.Count(p => p.Status == CheckStatus.Fail), warn = ports.Count(p => p.Status == CheckStatus.Warn);
            var st = fail > 0 ? CheckStatus.Fail : warn > 0 ? CheckStatus.Warn : CheckStatus.Ok;
            return Tuple.Create(items, st, ports.Count + " açık port; " + (st == CheckStatus.Ok ? "riskli port bulunamadı." : fail + " riskli, " + warn + " dikkat gerektiren."));
        }
    }

    // ---------- Başlangıç programları ----------
    internal class StartupItem
    {
        public string Name, Command, Path, Source, Note = "";
        public bool Enabled = true;
        public CheckStatus Status;
    }

    internal class StartupCheckForm : ToolListForm
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public StartupCheckForm(Action<string> log, Icon icon)
            : base(log, icon, "Başlangıç Programları", "Windows açılırken kendiliğinden çalışan programlar ve kayıtların durumu.", '\uE7E8',
                new[] { "Program", "Konum", "Durum", "Komut" }, new[] { 190, 150, 230, 260 }) { }

        /// <summary>
        /// Reads the Run keys of the user and the machine (32 and 64 bit) and the two Startup folders.
        /// An entry is disabled when its StartupApproved value has the low bit of the first byte set.
        /// A program under temp/Downloads is Fail, a program file that no longer exists is Warn.
        /// </summary>
        internal static List<StartupItem> ScanStartup()
        {
            var items = new List<StartupItem>();
            var keys = new[] {
                Tuple.Create(Registry.CurrentUser, RunKey, "Run", "Kullanıcı (Run)"),
                Tuple.Create(Registry.LocalMachine, RunKey, "Run", "Tüm kullanıcılar (Run)"),
                Tuple.Create(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "Tüm kullanıcılar (32 bit)") };
            foreach (var k in keys)
                try
                {
                    using (var key = k.Item1.OpenSubKey(k.Item2))
                        if (key != null)
                            foreach (var n in key.GetValueNames())
                            {
                                string cmd = Convert.ToString(key.GetValue(n));
                                items.Add(new StartupItem { Name = n, Command = cmd, Path = ExePath(cmd), Source = k.Item4, Enabled = IsEnabled(k.Item1, k.Item3, n) });
                            }
                }
                catch { }
            var folders = new[] { Tuple.Create(Environment.SpecialFolder.Startup, Registry.CurrentUser), Tuple.Create(Environment.SpecialFolder.CommonStartup, Registry.LocalMachine) };
            foreach (var f in folders)
                try
                {
                    string dir = Environment.GetFolderPath(f.Item1);
                    if (dir.Length > 0 && Directory.Exists(dir))
                        foreach (var file in Directory.GetFiles(dir).Where(x => !x.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                            items.Add(new StartupItem { Name = System.IO.Path.GetFileNameWithoutExtension(file), Command = file, Path = file, Source = "Başlangıç klasörü",
                                Enabled = IsEnabled(f.Item2, "StartupFolder", System.IO.Path.GetFileName(file)) });
                }
                catch { }
            foreach (var i in items)
            {
                if (ResourceUsage.FromTempOrDownloads(i.Path)) { i.Status = CheckStatus.Fail; i.Note = "Geçici/indirilenler klasöründen çalışıyor (şüpheli)"; }
                else if (i.Path != null && System.IO.Path.IsPathRooted(i.Path) && !File.Exists(i.Path)) { i.Status = CheckStatus.Warn; i.Note = "Dosya bulunamadı (kalıntı kayıt)"; }
                else i.Note = i.Enabled ? "Açılışta çalışıyor" : "Devre dışı";
            }
            return items.OrderByDescending(i => i.Status).ThenBy(i => i.Name).ToList();
        }

        /// <summary>The program path of a command line: the quoted part, or up to ".exe", or the first word.</summary>
        static string ExePath(string cmd)
        {
            cmd = Environment.ExpandEnvironmentVariables(cmd ?? "").Trim();
            if (cmd.StartsWith("\"")) { int q = cmd.IndexOf('"', 1); return q > 0 ? cmd.Substring(1, q - 1) : cmd.Trim('"'); }
            int exe = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return cmd.Substring(0, exe + 4);
            int sp = cmd.IndexOf(' ');
            return sp > 0 ? cmd.Substring(0, sp) : cmd;
        }

        static bool IsEnabled(RegistryKey root, string kind, string name)
        {
            try
            {
                using (var k = root.OpenSubKey(Approved + kind))
                {
                    var b = k == null ? null : k.GetValue(name) as byte[];
                    return b == null || b.Length == 0 || (b[0] & 1) == 0;
                }
            }
            catch { return true; }
        }

        protected override Tuple<List<ListViewItem>, CheckStatus, string> Scan()
        {
            var list = ScanStartup();
            var items = list.Select(i => Item(i.Status, i.Path, i.Name, i.Source, i.Note, i.Command)).ToList();
            int fail = list.Count(i => i.Status == CheckStatus.Fail), warn = list.Count(i => i.Status == CheckStatus.Warn);
            int on = list.Count(i => i.Enabled);
            string text = list.Count + " başlangıç kaydı (" + on + " etkin)";
            if (fail > 0) return Tuple.Create(items, CheckStatus.Fail, text + "; " + fail + " şüpheli, " + warn + " bozuk kayıt.");
            if (warn > 0) return Tuple.Create(items, CheckStatus.Warn, text + "; " + warn + " kaydın dosyası bulunamadı.");
            if (on > 12) return Tuple.Create(items, CheckStatus.Warn, text + "; açılışta çok program çalışıyor, açılış yavaşlayabilir.");
            return Tuple.Create(items, CheckStatus.Ok, text + "; sorun bulunamadı.");
        }
    }

    // ---------- Proxy testi ----------
    internal class ProxyTestForm : CheckForm
    {
        readonly TextBox txtAddr, txtUrl;
        string host, url;
        int port;

        public ProxyTestForm(Action<string> log, Icon icon) : base("Proxy Testi", log, icon, null)
        {
            var s = new Settings();
            steps = new[] {
                Tuple.Create<string, Func<CheckResult>>("Proxy Sunucusuna Bağlantı", () => TestConnect(host, port)),
                Tuple.Create<string, Func<CheckResult>>("Proxy Üzerinden İnternet Erişimi", () => TestFetch(host, port, url)) };
            TopArea.Height = 58;
            TopArea.Padding = new Padding(16, 14, 16, 0);
            txtAddr = new TextBox { Text = s.ProxyTestAddress, Dock = DockStyle.Left, Width = 200 };
            txtUrl = new TextBox { Text = s.ProxyTestUrl, Dock = DockStyle.Fill };
            TopArea.Controls.Add(txtUrl);
            TopArea.Controls.Add(new Label { Text = "Test adresi:", Dock = DockStyle.Left, Width = 96, TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.Text, BackColor = Color.Transparent });
            TopArea.Controls.Add(txtAddr);
            TopArea.Controls.Add(new Label { Text = "Proxy (adres:port):", Dock = DockStyle.Left, Width = 140, ForeColor = Theme.Text, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft });
            BtnRun.Text = "Test Et";
        }

        /// <summary>Reads "address[:port]" (port 808, CCProxy's default, when left out) and the test address.</summary>
        protected override bool BeforeRun()
        {
            string a = txtAddr.Text.Trim();
            int colon = a.LastIndexOf(':');
            host = colon > 0 ? a.Substring(0, colon) : a;
            port = 808;
            url = txtUrl.Text.Trim();
            string err = host.Length == 0 ? "Proxy adresini (ör. SUNUCU:808) girip Test Et'e basın."
                : colon > 0 && !int.TryParse(a.Substring(colon + 1), out port) ? "Port numarası geçersiz."
                : !Uri.IsWellFormedUriString(url, UriKind.Absolute) ? "Test adresi geçersiz." : null;
            if (err != null) { summary.ForeColor = Theme.MutedText; summary.Text = err; }
            return err == null;
        }

        static TcpClient Connect(string host, int port)
        {
            var c = new TcpClient();
            try { if (!c.ConnectAsync(host, port).Wait(4000)) throw new TimeoutException("zaman aşımı"); }
            catch (AggregateException ex) { c.Close(); throw ex.InnerException; }
            catch { c.Close(); throw; }
            return c;
        }

        internal static CheckResult TestConnect(string host, int port)
        {
            string who = "Proxy: " + host + ":" + port + "\n";
            var sw = Stopwatch.StartNew();
            try { using (Connect(host, port)) { } }
            catch (Exception ex)
            {
                return new CheckResult(CheckStatus.Fail, "", who + "Proxy sunucusuna ulaşılamadı: " + ex.Message +
                    "\nSonuç: Proxy programının çalıştığını ve güvenlik duvarında portun açık olduğunu kontrol edin.");
            }
            return new CheckResult(CheckStatus.Ok, "", who + "Bağlantı süresi: " + sw.ElapsedMilliseconds + " ms\nSonuç: Proxy sunucusu bağlantı kabul ediyor.");
        }

        /// <summary>Sends "GET absolute-url" to the proxy; 2xx/3xx is Ok, 407 (login wanted) Warn, anything else Fail.</summary>
        internal static CheckResult TestFetch(string host, int port, string url)
        {
            string who = "Proxy: " + host + ":" + port + "\nTest adresi: " + url + "\n";
            var sw = Stopwatch.StartNew();
            byte[] resp;
            try
            {
                using (var c = Connect(host, port))
                using (var ns = c.GetStream())
                using (var ms = new MemoryStream())
                {
                    var u = new Uri(url);
                    byte[] req = Encoding.ASCII.GetBytes("GET " + u.AbsoluteUri + " HTTP/1.0\r\nHost: " + u.Authority + "\r\nConnection: close\r\n\r\n");
                    ns.ReadTimeout = 15000;
                    ns.Write(req, 0, req.Length);
                    ns.CopyTo(ms);
                    resp = ms.ToArray();
                }
            }
            catch (Exception ex) { return new CheckResult(CheckStatus.Fail, "", who + "Sonuç: Proxy üzerinden istek yapılamadı: " + ex.Message); }
            string text = Encoding.ASCII.GetString(resp);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string[] status = text.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(new[] { ' ' }, 3);
            int code;
            if (status.Length < 2 || !status[0].StartsWith("HTTP/") || !int.TryParse(status[1], out code))
                return new CheckResult(CheckStatus.Fail, "", who + "Sonuç: Proxy geçerli bir HTTP yanıtı vermedi.");
            string info = who + "HTTP yanıtı: " + code + (status.Length > 2 ? " " + status[2] : "") + "\nSüre: " + sw.ElapsedMilliseconds + " ms\n" +
                "Alınan veri: " + (end >= 0 ? resp.Length - end - 4 : 0) + " bayt\n";
            if (code >= 200 && code < 400) return new CheckResult(CheckStatus.Ok, "", info + "Sonuç: Proxy üzerinden internete erişiliyor.");
            if (code == 407) return new CheckResult(CheckStatus.Warn, "", info + "Sonuç: Proxy kullanıcı adı ve parola istiyor.");
            return new CheckResult(CheckStatus.Fail, "", info + "Sonuç: Proxy isteği iletemedi.");
        }
    }
}
