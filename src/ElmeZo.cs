using System;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ElmeZo
{
    // ─────────────────────────────────────────────────────────
    // İNTERNET KESİLMESİ / DDoS / AĞ GÜVENLİĞİ — VERİ MODELLERİ
    // ─────────────────────────────────────────────────────────
    class NetEvent
    {
        /// <summary>
        /// Taken once at the start of Analyze, so all events of one scan share the same time.
        /// </summary>
        public DateTime Time;
        /// <summary>
        /// Remote address of the finding, or "-" when the finding has no single address.
        /// </summary>
        public string Ip;
        public CheckStatus Risk;
        public string Desc;
    }

    /// <summary>
    /// Result of one Analyze call: the nine module results in fixed order, the suspicious
    /// connections without duplicates, and the event log.
    /// </summary>
    class NetReport
    {
        public List<CheckResult> Modules = new List<CheckResult>();
        public List<NetConn> Suspicious = new List<NetConn>();
        public List<NetEvent> Events = new List<NetEvent>();
        /// <summary>
        /// Counts all IPv4 TCP rows in every state, listeners included.
        /// </summary>
        public int ConnCount;
        public bool Online;
    }

    /// <summary>
    /// İnternet bağlantısı / DDoS / ağ güvenliği denetim motoru.
    /// Bağlantıları, süreçleri, ağ geçidi ping'ini, DNS'i ve trafiği izler; bulguları
    /// kayıt listesine (tarih, saat, IP, risk, açıklama) yazar.
    /// </summary>
    static class NetworkSecurity
    {
        // ── Bağlantı listesi (IPv4 TCP) —  iphlpapi GetExtendedTcpTable + süreç adı ──
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            /// <summary>
            /// Field order and the six 32-bit members must match the native row layout of 24 bytes,
            /// since rows are read by offset.
            /// </summary>
            public uint state;
            public uint localAddr;
            /// <summary>
            /// Ports arrive in network byte order in the low 16 bits, and NetPort swaps them.
            /// </summary>
            public uint localPort;
            public uint remoteAddr;
            public uint remotePort;
            public uint owningPid;
        }
        /// <summary>
        /// Class 5 asks for all TCP rows, listeners included, together with the owning process id.
        /// </summary>
        private const int AF_INET = 2, TCP_TABLE_OWNER_PID_ALL = 5;
        /// <summary>
        /// Native TCP state codes, compared against NetConn.State.
        /// </summary>
        private const int ST_LISTEN = 2, ST_SYN_SENT = 3, ST_SYN_RCVD = 4, ST_ESTAB = 5;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int cls, uint reserved);

        /// <summary>Tüm IPv4 TCP bağlantılarını ve sahibi olan süreci listeler.</summary>
        public static List<NetConn> Connections()
        {
            var list = new List<NetConn>();
            int buf = 0;
            // Sizing call: with a null buffer it only writes the required byte count into buf.
            GetExtendedTcpTable(IntPtr.Zero, ref buf, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            IntPtr ptr = Marshal.AllocHGlobal(buf);
            try
            {
                // Any nonzero return code leaves the list empty, and the finally block still frees
                // the buffer.
                if (GetExtendedTcpTable(ptr, ref buf, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0) return list;
                // The table is a 32-bit row count followed directly by the rows, hence the 4-byte
                // offset.
                int n = Marshal.ReadInt32(ptr);
                IntPtr rowPtr = ptr + 4;
                int rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                for (int i = 0; i < n; i++)
                {
                    var row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr + i * rowSize, typeof(MIB_TCPROW_OWNER_PID));
                    list.Add(new NetConn {
                        State = (int)row.state,
                        LocalPort = NetPort(row.localPort),
                        RemotePort = NetPort(row.remotePort),
                        RemoteIp = IpStr(row.remoteAddr),
                        Pid = (int)row.owningPid
                    });
                }
            }
            finally { Marshal.FreeHGlobal(ptr); }

            // Süreç adı + tam yol (PID başına bir kez)
            var cache = new Dictionary<int, Tuple<string, string>>();
            // Processes are looked up once per PID, because many connections usually share one
            // owner.
            foreach (var c in list)
            {
                Tuple<string, string> info;
                if (!cache.TryGetValue(c.Pid, out info))
                {
                    string name = "?", path = null;
                    // MainModule may throw for processes the caller cannot open, so the name is
                    // kept while the path stays null.
                    try { using (var p = Process.GetProcessById(c.Pid)) { name = p.ProcessName; try { path = p.MainModule.FileName; } catch { } } }
                    catch { name = c.Pid == 4 ? "Sistem (System)" : "?"; }
                    info = Tuple.Create(name, path);
                    cache[c.Pid] = info;
                }
                c.Process = info.Item1;
                c.Path = info.Item2;
            }
            return list;
        }

        /// <summary>
        /// Swaps the two low bytes. Port 443 (0x01BB) is stored as 0xBB01; 0xBB01&gt;&gt;8 gives
        /// 0xBB and (0xBB01&lt;&lt;8)&amp;0xFF00 gives 0x0100, which combine to 0x01BB.
        /// </summary>
        private static int NetPort(uint n) { return ((int)n >> 8 & 0xFF) | ((int)n << 8 & 0xFF00); }   // big-endian → host
        private static string IpStr(uint addr)
        {
            // On a little-endian machine GetBytes yields the bytes in memory order, which is
            // already network order, so 0x0101A8C0 becomes 192.168.1.1.
            try { return new IPAddress(BitConverter.GetBytes(addr)).ToString(); } catch { return "0.0.0.0"; }
        }

        /// <summary>Çalışan arayüzlerin toplam alınan/gönderilen bayt sayısı.</summary>
        public static void TrafficSample(out long rx, out long tx)
        {
            // The counters are cumulative since each interface came up, so callers take the
            // difference of two samples.
            rx = 0; tx = 0;
            // An exception ends the loop and keeps whatever was summed so far.
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var s = nic.GetIPv4Statistics();
                    rx += s.BytesReceived; tx += s.BytesSent;
                }
            }
            catch { }
        }

        /// <summary>Ana denetim: internet durumu + 9 ağ modülü + şüpheli IP + kayıt.</summary>
        public static NetReport Analyze()
        {
            // Blocks the caller for at least one second, plus ping timeouts of up to 1.5 s each
            // and the DNS lookup time.
            var r = new NetReport();
            DateTime now = DateTime.Now;
            var conns = Connections();
            r.ConnCount = conns.Count;
            // Only ESTABLISHED rows feed the density, suspicious-address and process checks;
            // SYN_RCVD rows are counted separately as half-open.
            var established = conns.Where(c => c.State == ST_ESTAB).ToList();
            int synRcvd = conns.Count(c => c.State == ST_SYN_RCVD);

            string gw = DefaultGateway();
            long gwMs = Ping(gw);
            long extPingMs = Ping(new Settings().PingTestHost);
            bool dnsRes = false; long dnsMs = -1;
            // Success is judged only by the absence of an exception, and the elapsed time is
            // reported as DNS latency.
            try { var sw = Stopwatch.StartNew(); Dns.GetHostAddresses("www.google.com"); sw.Stop(); dnsRes = true; dnsMs = sw.ElapsedMilliseconds; } catch { }
            // Online if either the external ping or the name lookup works, so a network that
            // blocks ICMP still counts as online.
            bool online = extPingMs >= 0 || dnsRes;
            r.Online = online;

            // ── 1. İnternet bağlantısı izleme ──
            var sb1 = new StringBuilder();
            sb1.AppendLine("İnternet erişimi: " + (online ? "VAR" : "YOK"));
            sb1.AppendLine("Ağ geçidi (" + (gw == null ? "-" : gw) + "): " + (gwMs >= 0 ? gwMs + " ms" : "yanıt yok"));
            sb1.AppendLine("Dış erişim (8.8.8.8): " + (extPingMs >= 0 ? extPingMs + " ms" : "yanıt yok"));
            sb1.AppendLine("DNS çözümleme: " + (dnsRes ? "çalışıyor (" + dnsMs + " ms)" : "BAŞARISIZ"));
            // Fail when offline; Warn when online but the gateway is silent or DNS fails;
            // otherwise Ok.
            var st1 = !online ? CheckStatus.Fail : (gwMs < 0 || !dnsRes ? CheckStatus.Warn : CheckStatus.Ok);
            if (!online) Add(r, now, "-", CheckStatus.Fail, "İnternet bağlantısı yok / kesinti.");
            r.Modules.Add(Res("1. İnternet Bağlantısı İzleme", st1, sb1.ToString()));

            // Dış IP'ye göre bağlantı yoğunluğu
            var byIp = established.Where(c => c.RemoteIp != "0.0.0.0" && c.RemoteIp != "127.0.0.1")
                                  .GroupBy(c => c.RemoteIp).Select(g => new { Ip = g.Key, N = g.Count() })
                                  .OrderByDescending(x => x.N).ToList();
            // byIp is sorted in descending order, so index 0 holds the busiest remote address; the
            // count is 0 when there are no external connections.
            int topIpCount = byIp.Count > 0 ? byIp[0].N : 0;

            // ── 2. DDoS belirti analizi ──
            var sb2 = new StringBuilder();
            sb2.AppendLine("Kurulu (ESTABLISHED) bağlantı: " + established.Count);
            sb2.AppendLine("Yarı açık (SYN_RCVD) bağlantı: " + synRcvd);
            if (byIp.Count > 0) sb2.AppendLine("En yoğun IP: " + byIp[0].Ip + " (" + topIpCount + " bağlantı)");
            var st2 = CheckStatus.Ok;
            // Two tiers: 12 half-open rows and 40 connections to the top address give Warn, while
            // 25 half-open rows or 60 connections to one address give Fail. The event carries the
            // busiest address.
            if (synRcvd >= 25 || topIpCount >= 60) { st2 = CheckStatus.Fail;
                sb2.AppendLine("ŞÜPHE: Olağandışı bağlantı yoğunluğu — DDoS belirtisi olabilir.");
                Add(r, now, byIp.Count > 0 ? byIp[0].Ip : "-", CheckStatus.Fail, "Yüksek bağlantı yoğunluğu (olası DDoS belirtisi)."); }
            else if (synRcvd >= 10 || topIpCount >= 30) { st2 = CheckStatus.Warn;
                sb2.AppendLine("Dikkat: Bağlantı yoğunluğu yüksek. Kesin saldırı tespiti yapılamadı, şüphe olarak raporlandı.");
                Add(r, now, byIp.Count > 0 ? byIp[0].Ip : "-", CheckStatus.Warn, "Bağlantı yoğunluğu yüksek (şüphe)."); }
            else sb2.AppendLine("Olağandışı yoğunluk görülmedi.");
            r.Modules.Add(Res("2. DDoS Belirti Analizi", st2, sb2.ToString()));

            // ── 3. Şüpheli IP analizi (geçici/indirilenler/yoğun IP) ──
            var sb3 = new StringBuilder();
            int sus = 0;
            foreach (var c in established)
            {
                bool fromTemp = FromTempOrDownloads(c.Path);
                // A lower bar than module 2: any address with 20 or more established connections
                // marks every connection to it.
                bool crowded = byIp.Any(x => x.Ip == c.RemoteIp && x.N >= 20);
                if (fromTemp || crowded)
                {
                    // Each remote address and PID pair is added only once, keeping the first
                    // connection, so sus always equals r.Suspicious.Count.
                    if (!r.Suspicious.Any(s => s.RemoteIp == c.RemoteIp && s.Pid == c.Pid))
                    {
                        r.Suspicious.Add(c); sus++;
                        // When both reasons apply, the folder reason is the one reported.
                        string why = fromTemp ? "geçici/indirilenler klasöründen program" : "aynı IP'ye çok sayıda bağlantı";
                        Add(r, now, c.RemoteIp, CheckStatus.Warn, c.Process + " → " + c.RemoteIp + ":" + c.RemotePort + " (" + why + ")");
                    }
                }
            }
            if (sus == 0) sb3.AppendLine("Şüpheli IP bağlantısı tespit edilmedi.");
            else sb3.AppendLine(sus + " şüpheli bağlantı bulundu (listeye bakın).");
            sb3.AppendLine("Toplam dış bağlantı kurulan IP sayısı: " + byIp.Count);
            r.Modules.Add(Res("3. Şüpheli IP Analizi", sus > 0 ? CheckStatus.Warn : CheckStatus.Ok, sb3.ToString()));

            // ── 4. Ağ trafiği (bayt hızı) ──
            long rx1, tx1, rx2, tx2;
            TrafficSample(out rx1, out tx1);
            // The one-second gap turns the byte difference into a per-second rate.
            Thread.Sleep(1000);
            TrafficSample(out rx2, out tx2);
            // Math.Max clamps negative differences to zero. For example, 10,485,760 more bytes
            // received gives 10,240 KB/s, which is above the 8000 threshold.
            double inK = (Math.Max(0, rx2 - rx1)) / 1024.0, outK = (Math.Max(0, tx2 - tx1)) / 1024.0;
            var sb4 = new StringBuilder();
            sb4.AppendLine("Gelen: " + inK.ToString("N0") + " KB/sn");
            sb4.AppendLine("Giden: " + outK.ToString("N0") + " KB/sn");
            var st4 = CheckStatus.Ok;
            if (inK > 8000 || outK > 8000) { st4 = CheckStatus.Warn; sb4.AppendLine("Dikkat: Olağandışı yüksek trafik."); }
            r.Modules.Add(Res("4. Ağ Trafiği İzleme", st4, sb4.ToString()));

            // ── 5. DNS güvenlik kontrolü ──
            var dnsServers = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var props = nic.GetIPProperties();
                    // Only IPv4 servers are listed, each once even when several interfaces share
                    // it.
                    foreach (IPAddress d in props.DnsAddresses)
                        if (d.AddressFamily == AddressFamily.InterNetwork && !dnsServers.Contains(d.ToString()))
                            dnsServers.Add(d.ToString());
                }
            }
            catch { }
            var sb5 = new StringBuilder();
            sb5.AppendLine("Yapılandırılmış DNS sunucuları: " + (dnsServers.Count > 0 ? string.Join(", ", dnsServers) : "otomatik/bilinmiyor"));
            sb5.AppendLine("DNS çözümleme testi: " + (dnsRes ? "başarılı" : "BAŞARISIZ"));
            // Reuses the lookup result from the start of the scan rather than testing each listed
            // server.
            var st5 = !dnsRes ? CheckStatus.Fail : CheckStatus.Ok;
            if (!dnsRes) Add(r, now, "-", CheckStatus.Fail, "DNS çözümleme başarısız.");
            r.Modules.Add(Res("5. DNS Güvenlik Kontrolü", st5, sb5.ToString()));

            // ── 6. Program ve süreç izleme (en çok ağ kullanan işlemler) ──
            var procCounts = established.GroupBy(c => c.Process).Select(g => new { P = g.Key, N = g.Count() })
                                        .OrderByDescending(x => x.N).Take(8).ToList();
            var sb6 = new StringBuilder();
            sb6.AppendLine("Ağ bağlantısı olan program sayısı: " + established.Select(c => c.Process).Distinct().Count());
            foreach (var pcnt in procCounts) sb6.AppendLine("• " + pcnt.P + ": " + pcnt.N + " bağlantı");
            r.Modules.Add(Res("6. Program ve İşlem İzleme", CheckStatus.Ok, sb6.ToString()));

            // ── 7. Zararlı aktivite (Defender + şüpheli davranış) ──
            bool defOn; bool defStatusKnown = DefenderRealtime(out defOn);
            int malSus = r.Suspicious.Count;
            var sb7 = new StringBuilder();
            sb7.AppendLine("Windows Defender gerçek zamanlı koruma: " + (defStatusKnown ? (defOn ? "AÇIK" : "KAPALI") : "bilinmiyor"));
            sb7.AppendLine("Şüpheli ağ davranışı: " + (malSus > 0 ? malSus + " adet" : "yok"));
            // Fail only when the status was read and protection is off. An unreadable status falls
            // through to the suspicious count from module 3, so module 3 must run first.
            var st7 = (defStatusKnown && !defOn) ? CheckStatus.Fail : (malSus > 0 ? CheckStatus.Warn : CheckStatus.Ok);
            if (defStatusKnown && !defOn) Add(r, now, "-", CheckStatus.Fail, "Defender gerçek zamanlı koruma kapalı.");
            r.Modules.Add(Res("7. Zararlı Aktivite Kontrolü", st7, sb7.ToString()));

            // ── 8. Güvenlik duvarı ──
            bool dProfile = FwOn("DomainProfile"), pProfile = FwOn("StandardProfile"), pubProfile = FwOn("PublicProfile");
            var sb8 = new StringBuilder();
            sb8.AppendLine("Etki Alanı profili: " + (dProfile ? "açık" : "KAPALI"));
            sb8.AppendLine("Özel profil: " + (pProfile ? "açık" : "KAPALI"));
            sb8.AppendLine("Genel profil: " + (pubProfile ? "açık" : "KAPALI"));
            bool anyOff = (!dProfile || !pProfile || !pubProfile);
            // Fail when both private and public are off; Warn when any profile is off, including
            // the domain profile alone. An event is logged only for private or public, with this
            // same status.
            var st8 = (!pProfile && !pubProfile) ? CheckStatus.Fail : (anyOff ? CheckStatus.Warn : CheckStatus.Ok);
            if (!pProfile || !pubProfile) Add(r, now, "-", st8, "Güvenlik duvarı bir veya daha fazla profilde kapalı.");
            r.Modules.Add(Res("8. Güvenlik Duvarı Kontrolü", st8, sb8.ToString()));

            // ── 9. Otomatik kayıt (özet) ──
            var sb9 = new StringBuilder();
            // Counts the events added by modules 1 to 8, so this module must stay last.
            sb9.AppendLine("Bu taramada " + r.Events.Count + " olay kaydedildi.");
            sb9.AppendLine("Olaylar; tarih, saat, IP, risk seviyesi ve açıklama ile \"Olaylar\" sekmesinde listelenir.");
            r.Modules.Add(Res("9. Otomatik Kayıt Sistemi", CheckStatus.Ok, sb9.ToString()));
            return r;
        }

        private static void Add(NetReport r, DateTime t, string ip, CheckStatus risk, string desc)
        {
            r.Events.Add(new NetEvent { Time = t, Ip = ip, Risk = risk, Desc = desc });
        }
        private static CheckResult Res(string title, CheckStatus st, string detail)
        {
            // TrimEnd drops the final line break left by AppendLine.
            return new CheckResult(st, title, detail.TrimEnd()) { Title = title };
        }
        private static bool FromTempOrDownloads(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string p = path.ToLowerInvariant();
            string tmp = Path.GetTempPath().ToLowerInvariant().TrimEnd('\\');
            return p.StartsWith(tmp) || p.Contains(@"\temp\") || p.Contains(@"\appdata\local\temp") || p.Contains(@"\downloads\");
        }
        /// <summary>
        /// Returns the first IPv4 gateway of any interface that is up, skipping 0.x.x.x entries; it
        /// returns null when none is found, and Ping turns null into -1.
        /// </summary>
        private static string DefaultGateway()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var props = nic.GetIPProperties();
                    foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
                        if (g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.ToString().StartsWith("0."))
                            return g.Address.ToString();
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Round-trip time in milliseconds, with a 1.5-second timeout; -1 for no host, any status
        /// other than Success, or an exception.
        /// </summary>
        private static long Ping(string host)
        {
            if (string.IsNullOrEmpty(host)) return -1;
            try
            {
                using (var p = new Ping()) { var rep = p.Send(host, 1500); return rep.Status == IPStatus.Success ? rep.RoundtripTime : -1; }
            }
            catch { return -1; }
        }
        private static bool FwOn(string profile)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile))
                {
                    // An integer EnableFirewall value yields true only when it is 1; 0 or any other
                    // number yields false.
                    if (k != null) { object v = k.GetValue("EnableFirewall"); if (v is int) return (int)v == 1; }
                }
            }
            catch { }
            // A missing key, a non-integer value or a read error all count as enabled, so an
            // unknown state is never reported as off.
            return true;
        }
        private static bool DefenderRealtime(out bool enabled)
        {
            enabled = false;
            try
            {
                // Connects to the local Defender WMI namespace; if the connection or query throws,
                // the catch makes the method return false.
                var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus")))
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o["RealTimeProtectionEnabled"];
                        // The first instance with a non-null value decides, and Convert.ToBoolean
                        // unboxes the WMI boolean.
                        if (v != null) { enabled = Convert.ToBoolean(v); return true; }
                    }
            }
            catch { }
            return false;
        }
    }
}
