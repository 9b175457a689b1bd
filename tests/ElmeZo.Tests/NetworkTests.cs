using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace ElmeZo.Tests {
    // The netsh and cmd.exe stand-ins of stubs/ go first on PATH; their call logs and state live in a temp folder.
    public sealed class NetshStub : IDisposable {
        readonly string oldPath = Environment.GetEnvironmentVariable("PATH"), dir = Path.Combine(Path.GetTempPath(), "elz_netsh_" + Guid.NewGuid().ToString("N"));
        public NetshStub([CallerFilePath] string src = "") {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Path.GetDirectoryName(src), "..", "..", "stubs")) + Path.PathSeparator + oldPath);
            Environment.SetEnvironmentVariable("NETSH_LOG", Path.Combine(dir, "netsh.log"));
            Environment.SetEnvironmentVariable("NETSH_STATE", Path.Combine(dir, "netsh.json"));
            Environment.SetEnvironmentVariable("CMD_LOG", Path.Combine(dir, "cmd.log"));
        }
        public string[] Calls { get { var f = Path.Combine(dir, "netsh.log"); return File.Exists(f) ? File.ReadAllLines(f) : new string[0]; } }
        public string State { get { var f = Path.Combine(dir, "netsh.json"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }
        public void Dispose() { Environment.SetEnvironmentVariable("PATH", oldPath); try { Directory.Delete(dir, true); } catch { } }
    }

    public class NetworkTests {
        static object Call(object o, string name, params object[] a) {
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(o, a);
        }
        // Run off the test thread: MainForm installs a WinForms context the awaits would wait on.
        static T Run<T>(Func<object> f) { return Task.Run(() => (Task<T>)f()).Result; }

        [Fact]
        public void IsPrivateIp_and_PrivateIp_take_only_private_IPv4() {
            foreach (var ip in new[] { "10.0.0.5", "172.16.0.1", "172.31.255.254", "192.168.1.10" }) Assert.True(MainForm.IsPrivateIp(ip), ip);
            foreach (var ip in new[] { "8.8.8.8", "172.32.0.1", "172.15.0.1", "192.169.0.1", "10.1", "fe80::1", "", null, "abc" }) Assert.False(MainForm.IsPrivateIp(ip), ip);
            Assert.Equal("192.168.0.1", MainForm.PrivateIp(new[] { "fe80::1", "203.0.113.1", " 192.168.0.1 ", "10.0.0.1" }));
            Assert.Null(MainForm.PrivateIp(new[] { "8.8.8.8", null }));
        }

        [Fact]
        public void InferMaskFromGateway_gives_the_classful_mask() {
            Assert.Equal("255.0.0.0", MainForm.InferMaskFromGateway("10.0.0.1"));
            Assert.Equal("255.255.0.0", MainForm.InferMaskFromGateway("172.16.0.1"));
            Assert.Equal("255.255.255.0", MainForm.InferMaskFromGateway("192.168.1.1"));
            Assert.Null(MainForm.InferMaskFromGateway("224.0.0.1"));
            Assert.Null(MainForm.InferMaskFromGateway(""));
        }

        [Fact]
        public void DoSetStaticIp_retries_once_with_the_mask_netsh_names_then_sets_dns() {
            using (var stub = new NetshStub()) using (var m = new MainForm()) {
                var a = new NetAdapterInfo { Name = "Test LAN", Display = "Ethernet  —  Test LAN", Gateway = "10.1.0.1" };
                Assert.True(Run<bool>(() => Call(m, "DoSetStaticIp", a, "10.1.2.50", "Google", "8.8.8.8", "8.8.4.4")));
                var c = stub.Calls;
                Assert.Equal(4, c.Length);
                Assert.Equal("interface ip set address Test LAN source=static address=10.1.2.50 mask=255.255.255.0 gateway=10.1.0.1 gwmetric=1", c[0]);
                Assert.Contains("mask=255.255.252.0 gateway=10.1.0.1", c[1]);
                Assert.Equal("interface ip set dns name=Test LAN source=static address=8.8.8.8 register=primary", c[2]);
                Assert.Equal("interface ip add dns name=Test LAN address=8.8.4.4 index=2", c[3]);
                Assert.Contains("255.255.252.0", stub.State);
            }
        }

        [Fact]
        public void Dns_presets_reach_every_usable_adapter_through_netsh() {
            var names = NetworkInterface.GetAllNetworkInterfaces().Where(n => (bool)Call(null, "IsUsableIpv4Interface", n)).Select(n => n.Name).ToList();
            using (var stub = new NetshStub()) using (var m = new MainForm()) {
                Func<object> google = () => Call(m, "GoogleDns"), auto = () => Call(m, "AutomaticDns");
                if (names.Count == 0) { Assert.ThrowsAny<Exception>(() => Task.Run(() => (Task)google()).Wait()); return; }
                Task.Run(() => (Task)google()).Wait();
                Task.Run(() => (Task)auto()).Wait();
                foreach (var n in names) {
                    Assert.Contains("interface ip set dns name=" + n + " source=static address=8.8.8.8 register=primary", stub.Calls);
                    Assert.Contains("interface ip add dns name=" + n + " address=8.8.4.4 index=2", stub.Calls);
                    Assert.Contains("interface ip set dns name=" + n + " source=dhcp", stub.Calls);
                }
            }
        }

        [Fact]
        public void DoOpenFirewallPort_reports_what_the_rule_script_did() {
            using (var stub = new NetshStub()) using (var m = new MainForm()) {
                Assert.True(Run<bool>(() => Call(m, "DoOpenFirewallPort", "Eylem-Proxy-TCP-8080 (CCProxy)", @"C:\CCProxy\CCProxy.exe", "8080")));
                Assert.Contains(@"advfirewall firewall add rule name=Eylem-Proxy-TCP-8080 (CCProxy) program=C:\CCProxy\CCProxy.exe dir=in action=allow protocol=tcp localport=8080", stub.Calls);
                // With no cmd or netsh to run the script, the dialog must hear "failed", not "opened".
                Environment.SetEnvironmentVariable("PATH", "");
                Assert.False(Run<bool>(() => Call(m, "DoOpenFirewallPort", "Eylem-Proxy-TCP-8080 (CCProxy)", @"C:\CCProxy\CCProxy.exe", "8080")));
            }
        }

        [Fact]
        public void DownloadApk_saves_the_package_from_ApkUrl_under_logDir() {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            var apk = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            using (var http = new HttpListener()) using (var m = new MainForm()) {
                http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
                Task.Run(() => { while (http.IsListening) try { var ctx = http.GetContext(); bool ok = ctx.Request.Url.AbsolutePath == "/files/ElmeZo.apk";
                    ctx.Response.StatusCode = ok ? 200 : 404; if (ok) ctx.Response.OutputStream.Write(apk, 0, apk.Length); ctx.Response.Close(); } catch { } });
                var values = (Dictionary<string, string>)typeof(Settings).GetField("values", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(typeof(MainForm).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m));
                values["apkurl"] = "http://127.0.0.1:" + port + "/files/ElmeZo.apk";
                string file = Run<string>(() => Call(m, "DownloadApk", new object[] { null }));
                Assert.Equal(Path.Combine((string)typeof(MainForm).GetField("logDir", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m), "ElmeZo.apk"), file);
                Assert.Equal(apk, File.ReadAllBytes(file));
                File.Delete(file);
                values["apkurl"] = "http://127.0.0.1:" + port + "/yok.apk";
                Assert.Null(Run<string>(() => Call(m, "DownloadApk", new object[] { null })));
            }
        }
    }
}
