/*
 * The data and step sets behind the check dialogs and tool windows. CheckStatus orders results from
 * good to bad (NetworkSecurityForm sorts events by it). WebView2Check, SpeedTest and DisplayChecks
 * give Steps() in the same shape as SecurityChecks: each label is paired with a check that leaves
 * the title empty. NetConn is one TCP row from NetworkSecurity.Connections. ResourceUsage measures
 * the running applications over a short window and groups processes by name. HelperApp lists the
 * programs the helper-apps window downloads and installs. The MainForm part holds RunCheckGroup,
 * which runs a step set unattended for the maintenance runs, and DirectDownloadUrl, which turns a
 * shared-file link into a direct download. Download addresses come from the settings ini.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElmeZo
{
    /// <summary>Ok &lt; Warn &lt; Fail &lt; Running; the numeric order is used for sorting by risk.</summary>
    enum CheckStatus { Ok, Warn, Fail, Running }

    /// <summary>One IPv4 TCP row; State is the native MIB_TCP_STATE code (2 listen, 5 established).</summary>
    class NetConn
    {
        public int State;
        public int LocalPort, RemotePort;
        public string RemoteIp;
        public int Pid;
        public string Process = "?";
        public string Path;
    }

    static class NetConnState { public const int Established = 5; public const int Listen = 2; }

    /// <summary>One application (all processes of one name) measured by ResourceUsage.</summary>
    internal class ProcUsage
    {
        public string Name, Path;
        public List<int> Pids = new List<int>();
        public int Count { get { return Pids.Count; } }
        public double CpuPercent, RamPercent, DiskPercent, DiskMBs;
        public bool Suspicious;
        public string Note = "";
    }

    internal static class ResourceUsage
    {
        /// <summary>Disk throughput that counts as 100 % in the Disk column (a typical disk's sequential rate).</summary>
        const double DiskRefMBs = 100;

        /// <summary>
        /// Samples CPU time and disk I/O of every process, waits ms, samples again and groups the
        /// differences by process name. Memory is the working set against installed RAM. A row gets
        /// a note when one of its figures is high, and is suspicious when it is high and runs from a
        /// temporary or download folder. Suspicious rows come first, then the heaviest.
        /// </summary>
        public static List<ProcUsage> Measure(int ms)
        {
            // The window runs from before the first sample to after the second, so slow sampling
            // never pushes a figure past 100 %.
            var sw = Stopwatch.StartNew();
            var first = Process.GetProcesses().ToDictionary(p => p.Id, p => Tuple.Create(CpuMs(p), IoBytes(p)));
            Thread.Sleep(ms);
            var procs = Process.GetProcesses();
            var second = procs.ToDictionary(p => p.Id, p => Tuple.Create(CpuMs(p), IoBytes(p)));
            double secs = Math.Max(0.001, sw.Elapsed.TotalSeconds);
            double ram = TotalRam();
            var groups = new Dictionary<string, ProcUsage>(StringComparer.OrdinalIgnoreCase);
            var diskBytes = new Dictionary<ProcUsage, long>();
            foreach (var p in procs)
                using (p)
                {
                    Tuple<double, long> a, b = second[p.Id];
                    if (p.Id == 0 || !first.TryGetValue(p.Id, out a)) continue;
                    string name; long ws;
                    try { name = p.ProcessName; ws = p.WorkingSet64; } catch { continue; }
                    ProcUsage u;
                    if (!groups.TryGetValue(name, out u)) groups[name] = u = new ProcUsage { Name = name };
                    u.Pids.Add(p.Id);
                    u.CpuPercent += Math.Max(0, b.Item1 - a.Item1) / (secs * 10 * Environment.ProcessorCount);
                    if (ram > 0) u.RamPercent += ws * 100.0 / ram;
                    long io; diskBytes.TryGetValue(u, out io);
                    diskBytes[u] = io + Math.Max(0, b.Item2 - a.Item2);
                    if (u.Path == null) try { u.Path = p.MainModule.FileName; } catch { }
                }
            foreach (var u in groups.Values)
            {
                u.DiskMBs = diskBytes[u] / secs / (1024 * 1024);
                u.DiskPercent = Math.Min(100, u.DiskMBs * 100 / DiskRefMBs);
                var notes = new List<string>();
                if (u.CpuPercent >= 30) notes.Add("Yüksek işlemci kullanımı");
                if (u.RamPercent >= 20) notes.Add("Yüksek bellek kullanımı");
                if (u.DiskMBs >= 30) notes.Add("Yüksek disk kullanımı");
                u.Suspicious = notes.Count > 0 && FromTempOrDownloads(u.Path);
                if (u.Suspicious) notes.Add("geçici/indirilenler klasöründen çalışıyor");
                u.Note = string.Join(", ", notes);
            }
            return groups.Values.OrderByDescending(u => u.Suspicious).ThenByDescending(u => u.CpuPercent + u.RamPercent + u.DiskPercent).ToList();
        }

        /// <summary>True for a program under the temp folder or a Downloads folder.</summary>
        internal static bool FromTempOrDownloads(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string p = path.Replace('/', '\\').ToLowerInvariant();
            string tmp = Path.GetTempPath().Replace('/', '\\').ToLowerInvariant().TrimEnd('\\') + "\\";
            return p.StartsWith(tmp) || p.Contains(@"\temp\") || p.Contains(@"\downloads\");
        }

        static double CpuMs(Process p) { try { return p.TotalProcessorTime.TotalMilliseconds; } catch { return 0; } }

        [StructLayout(LayoutKind.Sequential)]
        struct IO_COUNTERS { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
        [DllImport("kernel32.dll")] static extern bool GetProcessIoCounters(IntPtr h, out IO_COUNTERS c);
        [StructLayout(LayoutKind.Sequential)]
        class MEMORYSTATUSEX { public uint Length = 64, Load; public ulong Total, Avail, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt; }
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX m);

        /// <summary>Bytes read + written so far; Windows counters, or /proc/PID/io elsewhere; 0 when unreadable.</summary>
        static long IoBytes(Process p)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    IO_COUNTERS c;
                    return GetProcessIoCounters(p.Handle, out c) ? (long)(c.ReadBytes + c.WriteBytes) : 0;
                }
                return File.ReadAllLines("/proc/" + p.Id + "/io").Where(l => l.StartsWith("read_bytes:") || l.StartsWith("write_bytes:"))
                    .Sum(l => long.Parse(l.Substring(l.IndexOf(':') + 1).Trim()));
            }
            catch { return 0; }
        }

        static double TotalRam()
        {
            try { var m = new MEMORYSTATUSEX(); if (GlobalMemoryStatusEx(m)) return m.Total; } catch { }
            try { return long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value) * 1024.0; } catch { }
            return 0;
        }
    }

    /// <summary>A program offered in the helper-apps window, downloaded from the helperappsurl folder.</summary>
    internal class HelperApp
    {
        public string Name, Description, LogoResource, FileName, Args;
        public bool Interactive;
        public string[] ExePaths;
        public string Url { get { return (new Settings().HelperAppsUrl ?? "").TrimEnd('/') + "/" + FileName; } }
        public string InstallArgs() { return Args; }
        /// <summary>The first known install path that exists, or null when not installed.</summary>
        public string InstalledExe { get { return ExePaths.FirstOrDefault(File.Exists); } }

        /// <summary>The two proxy programs whose firewall ports the main window opens (MainForm.SupportAndFirewall.cs).</summary>
        public static HelperApp[] All()
        {
            return new[]
            {
                new HelperApp { Name = "CCProxy", LogoResource = "ElmeZo.logo_ccproxy.png", FileName = "ccproxysetup.exe",
                    Description = "Ağdaki bilgisayarların internetini tek bağlantı üzerinden paylaştıran proxy sunucusu.",
                    Args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"C:\\CCProxy\"", ExePaths = new[] { @"C:\CCProxy\CCProxy.exe" } },
                new HelperApp { Name = "Eylem Proxy", LogoResource = "ElmeZo.logo_eylemproxy.png", FileName = "EylemProxySetup.exe",
                    Description = "Eylem Proxy sunucusu; kurulum sihirbazı ile kurulur.", Interactive = true,
                    ExePaths = new[] { @"C:\Program Files\Eylem Proxy\EylemProxy.exe", @"C:\Program Files (x86)\Eylem Proxy\EylemProxy.exe" } }
            };
        }
    }

    // ---------- WebView2 ----------
    static class WebView2Check
    {
        const string ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        public static Tuple<string, Func<CheckResult>>[] Steps()
        {
            return new[] { Tuple.Create<string, Func<CheckResult>>("Microsoft Edge WebView2 Runtime", CheckRuntime) };
        }

        /// <summary>The runtime's version from the EdgeUpdate client key (machine-wide or per user); null when absent.</summary>
        internal static string InstalledVersion()
        {
            foreach (var path in new[] { @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\" + ClientKey, @"HKEY_LOCAL_MACHINE\SOFTWARE\" + ClientKey, @"HKEY_CURRENT_USER\Software\" + ClientKey })
            {
                string v = null;
                try { v = Registry.GetValue(path, "pv", null) as string; } catch { }
                if (!string.IsNullOrEmpty(v) && v != "0.0.0.0") return v;
            }
            return null;
        }

        static CheckResult CheckRuntime()
        {
            string v = InstalledVersion();
            if (v != null)
                return new CheckResult(CheckStatus.Ok, "", "Sürüm: " + v + "\nSonuç: WebView2 Runtime kurulu; program sayfaları açılabilir.");
            return new CheckResult(CheckStatus.Fail, "",
                "WebView2 Runtime bulunamadı.\nBu bileşen olmadan programın web tabanlı ekranları açılmaz.")
            { ActionText = "İndir ve Kur", Action = Install, ConfirmText = "WebView2 Runtime indirilip kurulacak. Devam edilsin mi?" };
        }

        /// <summary>Downloads the bootstrapper from webview2url and runs it silently; the check is then repeated.</summary>
        static string Install()
        {
            string file = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            using (var wc = new WebClient()) wc.DownloadFile(MainForm.DirectDownloadUrl(new Settings().WebView2Url), file);
            using (var p = Process.Start(new ProcessStartInfo(file, "/silent /install") { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (!p.WaitForExit(10 * 60 * 1000)) throw new Exception("Kurulum 10 dakika içinde bitmedi.");
                if (p.ExitCode != 0) throw new Exception("Kurulum hata kodu: " + p.ExitCode);
            }
            return "WebView2 Runtime kurulumu tamamlandı.";
        }
    }

    // ---------- Hız testi ----------
    static class SpeedTest
    {
        public static Tuple<string, Func<CheckResult>>[] Steps()
        {
            return new[] { Tuple.Create<string, Func<CheckResult>>("İnternet Hızı", Run) };
        }

        /// <summary>
        /// Measures latency (TCP connect to the test server), download (GET speedtesturl) and upload
        /// (POST to the same address). Under 2 Mbps download is Fail, under 10 Mbps Warn; the gauge
        /// shows the download against 100 Mbps, so its red/orange/green bands match the same limits.
        /// </summary>
        internal static CheckResult Run()
        {
            string url = new Settings().SpeedTestUrl;
            if (string.IsNullOrEmpty(url))
                return new CheckResult(CheckStatus.Fail, "", "Hız testi sunucusu ayarlanmamış (ayarlar: speedtesturl).");
            var uri = new Uri(MainForm.DirectDownloadUrl(url));
            var pings = new List<long>();
            for (int i = 0; i < 4; i++)
                try { var sw = Stopwatch.StartNew(); using (var c = new TcpClient()) { c.Connect(uri.Host, uri.Port); } pings.Add(sw.ElapsedMilliseconds); } catch { }
            double down; long bytes; double secs;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Timeout = 20000;
                var buf = new byte[65536]; bytes = 0;
                var sw = Stopwatch.StartNew();
                using (var resp = req.GetResponse())
                using (var s = resp.GetResponseStream())
                {
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0 && sw.ElapsedMilliseconds < 15000) bytes += n;
                }
                secs = Math.Max(0.001, sw.Elapsed.TotalSeconds);
                down = bytes * 8 / secs / 1e6;
            }
            catch (Exception ex) { return new CheckResult(CheckStatus.Fail, "", "İndirme hızı ölçülemedi: " + ex.Message); }
            double up = -1;
            try
            {
                var data = new byte[2 * 1024 * 1024];
                new Random().NextBytes(data);
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "POST"; req.Timeout = 20000; req.ContentLength = data.Length;
                var sw = Stopwatch.StartNew();
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (req.GetResponse()) { }
                up = data.Length * 8 / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1e6;
            }
            catch { }
            string ping = pings.Count > 0 ? pings.Min().ToString() : "-";
            var r = new CheckResult(down < 2 ? CheckStatus.Fail : down < 10 ? CheckStatus.Warn : CheckStatus.Ok, "",
                "İndirme hızı: " + down.ToString("0.0") + " Mbps\n" +
                "Yükleme hızı: " + (up >= 0 ? up.ToString("0.0") + " Mbps" : "ölçülemedi") + "\n" +
                "Gecikme: " + ping + " ms\n" +
                "Test verisi: " + (bytes / 1048576.0).ToString("0.0") + " MB, " + secs.ToString("0.0") + " sn (" + uri.Host + ")\n" +
                "Sonuç: " + (down < 2 ? "İnternet bağlantısı çok yavaş." : down < 10 ? "İnternet hızı düşük; büyük indirmeler uzun sürebilir." : "İnternet hızı yeterli."));
            r.Gauge = Math.Min(1, down / 100);
            r.Metrics = new List<Tuple<string, string, string, string>> {
                Tuple.Create("İndirme", down.ToString("0.0"), "Mbps", "İndirme hızı"),
                Tuple.Create("Yükleme", up >= 0 ? up.ToString("0.0") : "-", "Mbps", "Yükleme hızı"),
                Tuple.Create("Gecikme", ping, "ms", "Gecikme") };
            return r;
        }
    }

    // ---------- Ekran ----------
    static class DisplayChecks
    {
        public static Tuple<string, Func<CheckResult>>[] Steps()
        {
            return new[] {
                Tuple.Create<string, Func<CheckResult>>("Ekran Çözünürlüğü", CheckResolution),
                Tuple.Create<string, Func<CheckResult>>("Ölçeklendirme (DPI)", CheckScaling),
                Tuple.Create<string, Func<CheckResult>>("Renk Derinliği", CheckColors) };
        }

        static float Scale() { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }

        /// <summary>The program's windows need 1280×720 usable pixels (after scaling); below 1024×600 they do not fit.</summary>
        static CheckResult CheckResolution()
        {
            var lines = Screen.AllScreens.Select((s, i) => "Ekran " + (i + 1) + (s.Primary ? " (ana)" : "") + ": " + s.Bounds.Width + "x" + s.Bounds.Height).ToList();
            var b = Screen.PrimaryScreen.Bounds; float sc = Scale();
            int w = (int)(b.Width / sc), h = (int)(b.Height / sc);
            lines.Add("Kullanılabilir alan (ölçekli): " + w + "x" + h);
            var st = w < 1024 || h < 600 ? CheckStatus.Fail : w < 1280 || h < 720 ? CheckStatus.Warn : CheckStatus.Ok;
            lines.Add("Sonuç: " + (st == CheckStatus.Ok ? "Çözünürlük yeterli." : st == CheckStatus.Warn
                ? "Çözünürlük düşük; bazı pencereler ekrana sığmayabilir. En az 1366x768 tavsiye edilir."
                : "Çözünürlük çok düşük; program pencereleri ekrana sığmaz."));
            return new CheckResult(st, "", string.Join("\n", lines));
        }

        static CheckResult CheckScaling()
        {
            int pct = (int)Math.Round(Scale() * 100);
            var b = Screen.PrimaryScreen.Bounds;
            bool tight = pct > 100 && b.Height / (pct / 100f) < 720;
            return new CheckResult(tight ? CheckStatus.Warn : CheckStatus.Ok, "",
                "Ölçeklendirme: %" + pct + "\nSonuç: " + (tight
                    ? "Bu ölçekte ekran alanı daralıyor; Ayarlar → Ekran → Ölçek ve düzen bölümünden %100 veya %125 seçilmesi tavsiye edilir."
                    : "Ölçeklendirme uygun."));
        }

        static CheckResult CheckColors()
        {
            int bpp = Screen.PrimaryScreen.BitsPerPixel;
            return new CheckResult(bpp < 24 ? CheckStatus.Warn : CheckStatus.Ok, "",
                "Renk derinliği: " + bpp + " bit\nSonuç: " + (bpp < 24 ? "Renkler doğru görünmeyebilir; 32 bit renk seçin (ekran kartı sürücüsünü kontrol edin)." : "Renk derinliği uygun."));
        }
    }

    partial class MainForm
    {
        /// <summary>
        /// Runs a step set off the UI thread for a maintenance run. A result marked AutoRun has its
        /// action run without asking (nobody is there to confirm), then the step is checked again
        /// unless SkipRefresh. Any Fail makes the outcome Fail, else any Warn makes it Warn.
        /// </summary>
        internal static Task<MaintOutcome> RunCheckGroup(Tuple<string, Func<CheckResult>>[] steps)
        {
            return Task.Run(() =>
            {
                var lines = new List<string>();
                var st = new List<CheckStatus>();
                foreach (var s in steps)
                {
                    var r = CheckForm.RunStep(s);
                    if (r.AutoRun && r.Action != null)
                    {
                        try { lines.Add("> " + r.Action()); if (!r.SkipRefresh) r = CheckForm.RunStep(s); }
                        catch (Exception ex) { r = new CheckResult(CheckStatus.Fail, r.Title, "İşlem başarısız: " + ex.Message); }
                    }
                    st.Add(r.Status);
                    lines.Add(CheckForm.LogLine(r));
                }
                int fail = st.Count(x => x == CheckStatus.Fail), warn = st.Count(x => x == CheckStatus.Warn);
                return new MaintOutcome(fail > 0 ? MaintStatus.Fail : warn > 0 ? MaintStatus.Warn : MaintStatus.Ok,
                    CheckForm.SummaryText(st.Count - fail - warn, warn, fail), string.Join("\n", lines));
            });
        }

        /// <summary>
        /// Share links of Google Drive lead to a web page, not the file: they are turned into their
        /// direct-download form. Any other address is returned unchanged.
        /// </summary>
        internal static string DirectDownloadUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            var m = Regex.Match(url, @"drive\.google\.com/(?:file/d/|open\?id=|uc\?(?:.*&)?id=)([\w-]+)");
            if (m.Success) return "https://drive.google.com/uc?export=download&confirm=t&id=" + m.Groups[1].Value;
            return url;
        }
    }
}
