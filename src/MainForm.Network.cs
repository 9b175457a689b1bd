/*
 * Network settings behind the local IP dialog and the DNS presets. NetAdapterInfo is one adapter
 * as ListNetAdapters lists it; its DHCP flag, addresses, masks and DNS servers are read live from
 * the adapter of the same name. SetDns writes one adapter's DNS through netsh (no addresses =
 * back to DHCP) and DoSetDns applies a preset to every usable IPv4 adapter. The gateway helpers
 * pick private IPv4 addresses (10/8, 172.16/12, 192.168/16) and infer a classful mask.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace ElmeZo
{
    internal class NetAdapterInfo
    {
        public string Display, Name, Ip, Mask, Gateway;
        public int Index;
        public override string ToString() { return Display; }

        // The live adapter of this name; null once it is gone (then every list below is empty).
        IPInterfaceProperties Props()
        {
            try { var n = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == Name); return n == null ? null : n.GetIPProperties(); }
            catch { return null; }
        }
        UnicastIPAddressInformation[] V4() { var p = Props(); return p == null ? new UnicastIPAddressInformation[0] : p.UnicastAddresses.Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray(); }
        string Dns(int i) { var p = Props(); var d = p == null ? new string[0] : p.DnsAddresses.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Select(x => x.ToString()).ToArray(); return d.Length > i ? d[i] : null; }

        public bool DhcpEnabled { get { try { var p = Props(); return p != null && p.GetIPv4Properties().IsDhcpEnabled; } catch { return false; } } }
        public string[] IpAddresses { get { return V4().Select(u => u.Address.ToString()).ToArray(); } }
        public string[] SubnetMasks { get { return V4().Select(u => { try { return u.IPv4Mask.ToString(); } catch { return null; } }).Where(m => m != null).ToArray(); } }
        public string Dns1 { get { return Dns(0); } }
        public string Dns2 { get { return Dns(1); } }
        public string DefaultGatewayRaw { get { return Gateway; } }
    }

    partial class MainForm
    {
        /// <summary>Applies a DNS preset to every usable IPv4 adapter; throws when none took it, so RunGuarded reports a failure.</summary>
        private Task DoSetDns(string name, string d1, string d2)
        {
            return Task.Run(delegate
            {
                var results = NetworkInterface.GetAllNetworkInterfaces().Where(IsUsableIpv4Interface)
                    .Select(n => SetDns(new NetAdapterInfo { Name = n.Name, Display = n.Name }, name, d1, d2)).ToList();
                if (!results.Contains(true)) throw new Exception("DNS (" + name + ") hiçbir bağdaştırıcıya uygulanamadı.");
            });
        }

        /// <summary>Writes the adapter's DNS with netsh (blocking; call off the UI thread). d1 null = DHCP.</summary>
        private bool SetDns(NetAdapterInfo a, string name, string d1, string d2)
        {
            string netshIp = "interface ip ";
            bool ok = d1 == null
                ? RunCommand("netsh", netshIp + "set dns name=\"" + a.Name + "\" source=dhcp").Result.Item1 == 0
                : RunCommand("netsh", netshIp + "set dns name=\"" + a.Name + "\" source=static address=" + d1 + " register=primary").Result.Item1 == 0
                  && (string.IsNullOrEmpty(d2) || RunCommand("netsh", netshIp + "add dns name=\"" + a.Name + "\" address=" + d2 + " index=2").Result.Item1 == 0);
            Log((ok ? "[✓] DNS " : "[X] DNS atanamadı: ") + name + (d1 == null ? " (otomatik)" : " (" + d1 + " / " + d2 + ")") + "  |  " + a.Name);
            return ok;
        }

        /// <summary>The first private IPv4 gateway of any usable adapter, or null.</summary>
        private static string FindDefaultGateway()
        {
            try { return PrivateIp(NetworkInterface.GetAllNetworkInterfaces().Where(IsUsableIpv4Interface).SelectMany(n => n.GetIPProperties().GatewayAddresses).Select(g => g.Address.ToString()).ToArray()); }
            catch { return null; }
        }

        /// <summary>The adapter's current IPv4 gateways, read live.</summary>
        private static string[] NetworkGateways(NetAdapterInfo a)
        {
            try { var n = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == a.Name);
                  return n == null ? new string[0] : n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()).ToArray(); }
            catch { return new string[0]; }
        }

        /// <summary>The first candidate that is a private IPv4 address, or null.</summary>
        internal static string PrivateIp(string[] candidates)
        {
            return (candidates ?? new string[0]).Select(c => (c ?? "").Trim()).FirstOrDefault(IsPrivateIp);
        }

        internal static bool IsPrivateIp(string ip)
        {
            IPAddress a;
            if ((ip ?? "").Split('.').Length != 4 || !IPAddress.TryParse(ip, out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        /// <summary>The classful mask of the gateway's address (A /8, B /16, C /24); null when it has none.</summary>
        internal static string InferMaskFromGateway(string gw)
        {
            IPAddress a;
            if (!IPAddress.TryParse(gw ?? "", out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
            int b0 = a.GetAddressBytes()[0];
            return b0 == 0 || b0 == 127 || b0 >= 224 ? null : b0 < 128 ? "255.0.0.0" : b0 < 192 ? "255.255.0.0" : "255.255.255.0";
        }
    }
}
