// Update and maintenance jobs, driven through MainForm's own methods against stubs/update_server.py.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;
using Xunit;

namespace ElmeZo.Tests
{
    public class UpdateTests : IDisposable
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        readonly string tmp = Path.Combine(Path.GetTempPath(), "h7t_" + Guid.NewGuid().ToString("N"));
        readonly string www;
        Process server;

        public UpdateTests() { www = Path.Combine(tmp, "www"); Directory.CreateDirectory(www); }

        public void Dispose()
        {
            try { if (server != null && !server.HasExited) server.Kill(); } catch { }
            try { Directory.Delete(tmp, true); } catch { }
        }

        static string Stubs()
        {
            for (var d = new DirectoryInfo(Path.GetDirectoryName(typeof(MainForm).Assembly.Location)); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "update_server.py"))) return Path.Combine(d.FullName, "stubs", "update_server.py");
            throw new FileNotFoundException("stubs/update_server.py");
        }

        static void Python(string args)
        {
            using (var p = Process.Start(new ProcessStartInfo("python3", "\"" + Stubs() + "\" " + args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>Starts the update server on a free port over www and returns its base address.</summary>
        string Serve()
        {
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0); l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Stubs() + "\" " + port + " \"" + www + "\"") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
                try { using (new TcpClient("127.0.0.1", port)) break; } catch { System.Threading.Thread.Sleep(100); }
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>A MainForm whose in-memory settings hold the given key/value pairs (the ini file is not written).</summary>
        static MainForm Form(params string[] kv)
        {
            var f = new MainForm();
            Put(f, kv);
            return f;
        }

        static void Put(MainForm f, params string[] kv)
        {
            object s = typeof(MainForm).GetField("settings", Any).GetValue(f);
            var values = (Dictionary<string, string>)typeof(Settings).GetField("values", Any).GetValue(s);
            for (int i = 0; i < kv.Length; i += 2) values[kv[i]] = kv[i + 1];
        }

        static object Call(object o, string name, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(name, Any).Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>Runs the async method on the thread pool: the test thread has the form's context but no message loop.</summary>
        static T Await<T>(object o, string name, params object[] args) { return Task.Run(() => (Task<T>)Call(o, name, args)).GetAwaiter().GetResult(); }

        static object Field(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }

        static void BuildExe(string path, string fileVersion)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = path },
                "[assembly: System.Reflection.AssemblyFileVersion(\"" + fileVersion + "\")] class P { static void Main() { } }");
            Assert.False(r.Errors.HasErrors);
        }

        [Fact]
        public void NewerVersionOnServer_IsFoundDownloadedAndUnpacked_PrimaryFallsBackToBackup()
        {
            BuildExe(Path.Combine(tmp, "build", "ElmeZo.exe"), "9.9.9.9");
            Python("pack \"" + Path.Combine(tmp, "build") + "\" \"" + www + "\" 9.9.9");
            string url = Serve();
            var f = Form("selfupdateurl", url + "yok.zip", "selfupdateurlbackup", url + "ElmeZo.zip");

            Assert.Equal(new Version(9, 9, 9), Await<Version>(f, "ReadRemoteVersion", url + "yok.txt", url + "version.txt"));
            var got = Await<Tuple<string, bool, string, Version>>(f, "DownloadLiveUpdate");
            Assert.NotNull(got);
            Assert.Equal(Path.Combine(got.Item3, "dosyalar", "ElmeZo", "ElmeZo.exe"), got.Item1);
            Assert.False(got.Item2);
            Assert.Equal(new Version(9, 9, 9, 9), got.Item4);
            Directory.Delete(got.Item3, true);

            Put(f, "selfupdateurlbackup", "");
            Assert.Null(Await<Tuple<string, bool, string, Version>>(f, "DownloadLiveUpdate"));
        }

        [Fact]
        public void EqualVersionOnServer_ReportsUpToDate_WithoutDownloading()
        {
            var v = typeof(MainForm).Assembly.GetName().Version;
            File.WriteAllText(Path.Combine(www, "version.txt"), v.Major + "." + v.Minor + "." + v.Build + "\n");
            string url = Serve();
            var f = Form("selfupdateversionurl", url + "version.txt", "selfupdateurl", url + "yok.zip");
            var splash = new BusySplash(f, false, null);

            Assert.False(Await<bool>(f, "CheckSelfUpdate", splash, Stopwatch.StartNew()));
            Assert.Equal("Programınız güncel", Field(splash, "title"));
        }

        [Fact]
        public void DoUpdate_SameProgramOnServer_StopsAsLatest()
        {
            Directory.CreateDirectory(Path.Combine(tmp, "build"));
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "ElmeZo.exe"), Path.Combine(tmp, "build", "ElmeZo.exe"));
            Python("pack \"" + Path.Combine(tmp, "build") + "\" \"" + www + "\" 1.0");
            var f = Form("selfupdateurl", Serve() + "ElmeZo.zip");

            Task.Run(() => (Task)Call(f, "DoUpdate")).GetAwaiter().GetResult();
            Application.DoEvents();
            Assert.Equal("Uygulama zaten en son sürümde.", ((Label)Field(f, "lblStatus")).Text);
            var v = typeof(MainForm).Assembly.GetName().Version;
            string log = ((Control)Field(f, "logView")).Text, shortV = v.Major + "." + v.Minor + "." + v.Build;
            Assert.Contains("Yüklü sürüm: " + shortV, log);
            Assert.Contains("Son sürüm:   " + shortV, log);
        }

        [Fact]
        public void ProgramUpdateStep_MapsCountFailureAndMissingAddress()
        {
            string pkg = Path.Combine(tmp, "pkg", "Cynotix");
            Directory.CreateDirectory(Path.Combine(pkg, "veri"));
            File.WriteAllText(Path.Combine(pkg, "Cynotix.exe.config"), "<configuration />");
            File.WriteAllText(Path.Combine(pkg, "veri", "x.txt"), "yeni");
            using (var a = ZipArchive.Create())
            {
                a.AddAllFromDirectory(Path.Combine(tmp, "pkg"));
                a.SaveTo(Path.Combine(www, "Program.zip"), new WriterOptions(CompressionType.Deflate));
            }
            string url = Serve(), target = Path.Combine(tmp, "hedef");
            var f = Form("updateurl", url + "yok.zip", "updateurlbackup", url + "Program.zip", "targetdir", target);

            var ok = Await<MaintOutcome>(f, "RunProgramUpdateStep");
            Assert.Equal(MaintStatus.Ok, ok.Status);
            Assert.Equal("2 dosya güncellendi.", ok.Summary);
            Assert.Equal("yeni", File.ReadAllText(Path.Combine(target, "veri", "x.txt")));

            Put(f, "updateurlbackup", "");
            Assert.Equal(MaintStatus.Warn, Await<MaintOutcome>(f, "RunProgramUpdateStep").Status);
            Put(f, "updateurl", "");
            Assert.Equal(MaintStatus.Skipped, Await<MaintOutcome>(f, "RunProgramUpdateStep").Status);
        }

        [Fact]
        public void ArchiveExtraction_ZipIntoSingleRoot_PasswordZipNeedsItsPassword()
        {
            string plain = Path.Combine(tmp, "p.zip"), pw = Path.Combine(tmp, "pw.zip");
            Directory.CreateDirectory(Path.Combine(tmp, "src", "Kok"));
            File.WriteAllText(Path.Combine(tmp, "src", "Kok", "a.txt"), "düz");
            using (var a = ZipArchive.Create()) { a.AddAllFromDirectory(Path.Combine(tmp, "src")); a.SaveTo(plain, new WriterOptions(CompressionType.Deflate)); }
            // "zip -P gizli": Top/a.txt = "merhaba", ZipCrypto.
            File.WriteAllBytes(pw, Convert.FromBase64String("UEsDBAoACQAAAIYhkl0N+d92EwAAAAcAAAAJAAAAVG9wL2EudHh054+BFMDEN3lxqDE+pSVpeGoRSFBLBwgN+d92EwAAAAcAAABQSwECHgMKAAkAAACGIZJdDfnfdhMAAAAHAAAACQAAAAAAAAABAAAApIEAAAAAVG9wL2EudHh0UEsFBgAAAAABAAEANwAAAEoAAAAAAA=="));

            Call(null, "ExtractArchive", plain, Path.Combine(tmp, "o1"));
            string root = (string)Call(null, "SingleRootFolder", Path.Combine(tmp, "o1"));
            Assert.Equal("düz", File.ReadAllText(Path.Combine(root, "a.txt")));

            Call(null, "ExtractArchiveWithPassword", pw, Path.Combine(tmp, "o2"), "gizli");
            Assert.Equal("merhaba", File.ReadAllText(Path.Combine(tmp, "o2", "Top", "a.txt")));
            Assert.ThrowsAny<Exception>(() => Call(null, "ExtractArchiveWithPassword", pw, Path.Combine(tmp, "o3"), "yanlis"));
        }

        [Fact]
        public void CleanInstall_WithoutWindowsInstaller_FailsAfterFallback()
        {
            File.WriteAllText(Path.Combine(www, "kurulum.msi"), "msi");
            var f = Form("msiurl", Serve() + "kurulum.msi", "setupexeurl", "", "targetdir", Path.Combine(tmp, "a", "b", "Cynotix"));

            var o = Await<MaintOutcome>(f, "RunCleanInstall");
            Assert.Equal(MaintStatus.Fail, o.Status);
            Assert.Equal("Kurulum başarısız.", o.Summary);
        }

        [Fact]
        public void FrameworkReport_AndSmartAppControl_MapRegistryState()
        {
            if (Type.GetType("Mono.Runtime") == null) return; // Mono's own registry store only, never a real Windows one
            const string fx = @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App", ci = @"SYSTEM\CurrentControlSet\Control\CI\Policy";
            var f = Form("frameworkminversion", "8.0.5");
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(fx, false);
                Registry.LocalMachine.DeleteSubKeyTree(ci, false);
                Assert.Equal(MaintStatus.Fail, ((MaintOutcome)Call(f, "FrameworkCheckReport")).Status);
                Assert.Equal(MaintStatus.Skipped, ((MaintOutcome)Call(f, "SmartAppControlSilent")).Status);
                using (var k = Registry.LocalMachine.CreateSubKey(fx)) k.SetValue("8.0.3", 1);
                Assert.Equal(MaintStatus.Warn, ((MaintOutcome)Call(f, "FrameworkCheckReport")).Status);
                using (var k = Registry.LocalMachine.CreateSubKey(fx)) k.SetValue("8.0.11", 1);
                Assert.Equal(MaintStatus.Ok, ((MaintOutcome)Call(f, "FrameworkCheckReport")).Status);

                using (var k = Registry.LocalMachine.CreateSubKey(ci)) k.SetValue("VerifiedAndReputablePolicyState", 1);
                Assert.Equal(MaintStatus.Warn, ((MaintOutcome)Call(f, "SmartAppControlSilent")).Status);
                Assert.Equal(MaintStatus.Ok, ((MaintOutcome)Call(f, "SmartAppControlSilent")).Status);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(fx, false);
                Registry.LocalMachine.DeleteSubKeyTree(ci, false);
            }
        }

        [Fact]
        public void HtmlAgilityValue_IsWrittenToTheProgramConfig()
        {
            string cfg = Path.Combine(tmp, "Cynotix.exe.config");
            File.WriteAllText(cfg, "<configuration />");
            var f = Form("targetdir", tmp);

            Call(f, "SetHtmlAgilityValue", 1);
            Call(f, "SetHtmlAgilityValue", 0);
            var doc = new System.Xml.XmlDocument();
            doc.Load(cfg);
            var adds = doc.SelectNodes("/configuration/appSettings/add[@key='HtmlAgility']");
            Assert.Equal(1, adds.Count);
            Assert.Equal("0", adds[0].Attributes["value"].Value);
        }
    }
}
