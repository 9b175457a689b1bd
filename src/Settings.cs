/*
 * The program's settings: one per-user key=value ini file (UserIniPath). Each key is the name of
 * the member that reads it, in lower case; keys no member reads are kept when the file is written back.
 * The account server, the SMTP account that Mailer sends through, and the update addresses all
 * come from here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElmeZo
{
    internal class Settings
    {
        public static string UserIniPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ElmeZo", "settings.ini");
            }
        }

        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Settings()
        {
            try
            {
                if (File.Exists(UserIniPath))
                    foreach (var line in File.ReadAllLines(UserIniPath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0 || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith(";")) continue;
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
            }
            catch { }
        }

        public string Get(string key, string def = "")
        {
            string v;
            return values.TryGetValue(key, out v) ? v : def;
        }

        public void Set(string key, string value)
        {
            values[key] = value ?? "";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserIniPath));
                var sb = new StringBuilder();
                foreach (var kv in values) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(UserIniPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        public string AccountServerUrl { get { return Get("accountserverurl"); } }
        public string ApkUrl { get { return Get("apkurl"); } }
        public string UpdateUrl { get { return Get("updateurl"); } }
        public string UpdateUrlBackup { get { return Get("updateurlbackup"); } }
        public string SelfUpdateUrl { get { return Get("selfupdateurl"); } }
        public string SelfUpdateUrlBackup { get { return Get("selfupdateurlbackup"); } }
        public string SelfUpdateVersionUrl { get { return Get("selfupdateversionurl"); } }
        public string SelfUpdateVersionUrlBackup { get { return Get("selfupdateversionurlbackup"); } }
        public string SelfUpdatePassword { get { return Get("selfupdatepassword"); } }
        public string FrameworkUrl { get { return Get("frameworkurl"); } }
        public string FrameworkUrlBackup { get { return Get("frameworkurlbackup"); } }
        public string FrameworkMinVersion { get { return Get("frameworkminversion", "8.0"); } }
        public string MsiUrl { get { return Get("msiurl"); } }
        public string SetupExeUrl { get { return Get("setupexeurl"); } }
        public string TargetDir { get { return Get("targetdir"); } }
        public string RestartExe { get { return Get("restartexe"); } }
        public string SpeedTestUrl { get { return Get("speedtesturl"); } }
        public string WebView2Url { get { return Get("webview2url"); } }
        public string HelperAppsUrl { get { return Get("helperappsurl"); } }
        public string ProxyTestAddress { get { return Get("proxytestaddress"); } }
        /// <summary>The outside address the network scan pings (8.8.8.8 unless the ini names another).</summary>
        public string PingTestHost { get { return Get("pingtesthost", "8.8.8.8"); } }
        public string ProxyTestUrl { get { return Get("proxytesturl", "http://www.msftconnecttest.com/connecttest.txt"); } }

        /// <summary>Turns off the fifth-day reminder of the card whose reminder name is given.</summary>
        public void TurnOffReminder(string name) { Set("reminder." + name, "0"); }

        /// <summary>Hands the SMTP settings to Mailer; with no smtpuser/smtppass set, mail stays off.</summary>
        public void ApplyMailer()
        {
            Mailer.Host = Get("smtphost", Mailer.Host);
            int port;
            if (int.TryParse(Get("smtpport"), out port)) Mailer.Port = port;
            Mailer.User = Get("smtpuser");
            Mailer.Pass = Get("smtppass");
            Mailer.From = Get("smtpfrom");
            Mailer.UseSsl = Get("smtpssl", "1") != "0";
            Mailer.AdminEmail = Get("adminemail");
        }
    }
}
