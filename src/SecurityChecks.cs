/*
 * Runs a fixed list of Windows health checks and turns each into a CheckResult carrying a status
 * and Turkish text for the user. Steps pairs each title with a check function and runs nothing
 * itself. Each Check* method gathers raw facts from the registry, WMI, late-bound COM objects or a
 * LogonUser call. Several of them pass those facts as plain values to an internal Evaluate*
 * method, which picks the status and builds the lines, so that logic does not depend on the live
 * machine. QuerySecurityCenter and IsEnabled are shared by the firewall and antivirus checks. No
 * mutable state is shared, so the steps can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;

namespace ElmeZo
{
    /// <summary>
    /// Kullanıcının profilini kontrol ettiği güvenlik maddeleri:
    /// güvenlik duvarı, antivirüs, Windows sürümü ve lisans durumu.
    /// </summary>
    static class SecurityChecks
    {
        /// <summary>
        /// Builds a new array on every call, and the array order is the order a caller walks the
        /// steps. The delegates are only stored here; no check runs until the caller invokes Item2.
        /// </summary>
        public static Tuple<string, Func<CheckResult>>[] Steps()
        {
            return new[]
            {
                Tuple.Create<string, Func<CheckResult>>("Güvenlik Duvarı", CheckFirewall),
                Tuple.Create<string, Func<CheckResult>>("Antivirüs Programı", CheckAntivirus),
                Tuple.Create<string, Func<CheckResult>>("Windows Sürümü", CheckWindowsVersion),
                Tuple.Create<string, Func<CheckResult>>("Windows Update (Otomatik Güncelleme)", CheckWindowsUpdate),
                Tuple.Create<string, Func<CheckResult>>("Windows Lisansı (Etkinleştirme)", CheckActivation),
                Tuple.Create<string, Func<CheckResult>>("Oturum Açma Güvenliği (Parola / PIN)", CheckSignInSecurity),
                Tuple.Create<string, Func<CheckResult>>("Windows Geri Yükleme (Yedekleme)", CheckRestorePoints)
            };
        }

        // ---------- Geri dönüş noktaları (yedekleme) -------------------
        static CheckResult CheckRestorePoints()
        {
            // These defaults mean a missing key, a missing value or a failed registry read counts
            // as "interval zero, not disabled". Unless WMI finds restore points, that ends in
            // Fail.
            int intervalMinutes = 0;
            bool disabled = false;
            try
            {
                // Any exception while opening or reading the key is swallowed by the empty catch
                // below, so the defaults stay in place.
                using (var sr = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore"))
                {
                    if (sr != null)
                    {
                        object v = sr.GetValue("RPSessionInterval");
                        // Only values that come back boxed as int (REG_DWORD) are used; a value of
                        // any other type is ignored.
                        if (v is int) intervalMinutes = (int)v;
                        object d = sr.GetValue("DisableSR");
                        if (d is int && (int)d == 1) disabled = true;
                    }
                }
            }
            catch { }

            int count = 0;
            DateTime? newest = null;
            try
            {
                // Restore points are read from the root\default namespace. A failure to connect or
                // to query is swallowed, which leaves count at zero.
                var scope = new ManagementScope(@"\\.\root\default");
                scope.Connect();
                using (var s = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT CreationTime, Description FROM SystemRestore")))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        // The point is counted before its date is parsed. A point whose
                        // CreationTime fails to convert still counts, but it never becomes newest.
                        count++;
                        try
                        {
                            DateTime dt = ManagementDateTimeConverter.ToDateTime(
                                Convert.ToString(o["CreationTime"]));
                            // Keeps the latest date. For example, points created on the 3rd and
                            // the 10th leave newest on the 10th.
                            if (newest == null || dt > newest.Value) newest = dt;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Existing points take priority over the registry flags. For example, DisableSR=1 with
            // two points present still gives Ok.
            if (count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Windows Geri Yükleme (System Restore): AÇIK");
                if (newest != null) sb.AppendLine("En son geri dönüş noktası: " +
                    newest.Value.ToString("dd.MM.yyyy HH:mm"));
                sb.AppendLine("Mevcut geri dönüş noktası sayısı: " + count);
                sb.AppendLine("Yazılımsal bir sorunda sisteminizi bu tarihe geri yükleyebilirsiniz.");
                return new CheckResult(CheckStatus.Ok, "", sb.ToString().TrimEnd());
            }
            // Warn needs a positive interval and no DisableSR=1. For example, an interval of 1440
            // with DisableSR absent gives Warn.
            if (intervalMinutes > 0 && !disabled)
            {
                return new CheckResult(CheckStatus.Warn, "",
                    "Windows Geri Yükleme açık ancak henüz bir geri dönüş noktası oluşturulmamış.\n" +
                    "Güvenlik için Sistem Koruması'ndan bir geri yükleme noktası oluşturmanız önerilir.");
            }
            // Every other case gives Fail, including the case where both the registry read and the
            // WMI query failed.
            return new CheckResult(CheckStatus.Fail, "",
                "Windows Yedeklemeniz (Geri Yükleme) KAPALI.\n" +
                "Herhangi bir yazılımsal sorun durumunda Windows Geri Yükleme özelliğini kullanamazsınız.\n" +
                "Açmak için: Denetim Masası → Sistem → Sistem Koruması → Yapılandır → \"Sistem korumasını aç\".");
        }

        // ---------- Oturum açma güvenliği (parola / PIN) ----------------
        static CheckResult CheckSignInSecurity()
        {
            string full = System.Security.Principal.WindowsIdentity.GetCurrent().Name; // DOMAIN\user
            // For example, "PC\ali" becomes "ali", and a name with no backslash is kept whole.
            string user = full.Contains("\\") ? full.Substring(full.IndexOf('\\') + 1) : full;

            // Runs three independent probes. EvaluateSignIn combines them from plain values, so
            // its rules can be exercised without touching the machine.
            bool? blankPassword = HasBlankPassword(user);
            bool hasPin = HasWindowsHelloPin();
            bool autoLogon = IsAutoLogonEnabled();

            return EvaluateSignIn(user, blankPassword, hasPin, autoLogon);
        }

        internal static CheckResult EvaluateSignIn(string user, bool? blankPassword, bool hasPin, bool autoLogon)
        {
            var lines = new List<string>();
            lines.Add("Kullanıcı hesabı: " + user);
            lines.Add("Oturum parolası: " +
                (blankPassword == null ? "belirlenemedi" : (blankPassword.Value ? "YOK (boş)" : "var")));
            lines.Add("Windows Hello PIN: " + (hasPin ? "var" : "yok"));
            if (autoLogon)
                lines.Add("Otomatik oturum açma: AÇIK (bilgisayar açılışta parola sormadan giriyor)");

            // Auto logon alone is enough for Fail. A blank password gives Fail only when no PIN
            // was found. For example, blankPassword=true, hasPin=true, autoLogon=false is not
            // weak, while true, false, false is.
            bool weak = autoLogon || (blankPassword == true && !hasPin);
            if (weak)
            {
                lines.Add("");
                lines.Add("Bilgisayarınız açılışta parola veya PIN sormuyor. Bu, Windows güvenliğini riske atan bir durumdur;");
                lines.Add("bilgisayarınıza fiziksel olarak erişen herkes dosyalarınıza ulaşabilir.");
                lines.Add("Ayarlar → Hesaplar → Oturum açma seçenekleri bölümünden bir parola ve PIN ekleyin.");
                return new CheckResult(CheckStatus.Fail, "", string.Join("\n", lines));
            }
            // An undetermined password without auto logon gives Warn even when a PIN exists,
            // because the blank-password case could not be ruled out.
            if (blankPassword == null)
            {
                lines.Add("Oturum açma güvenliği tam olarak doğrulanamadı.");
                return new CheckResult(CheckStatus.Warn, "", string.Join("\n", lines));
            }
            // Reached only when the password is known to exist, or when it is blank but a PIN was
            // found.
            lines.Add("Sonuç: Açılışta parola veya PIN korumalı.");
            return new CheckResult(CheckStatus.Ok, "", string.Join("\n", lines));
        }

        // Boş parolayla oturum açma denenir; ERROR_LOGON_FAILURE (1326) parolanın var olduğunu gösterir.
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        /// <summary>
        /// Used only to release the token that a successful LogonUser hands back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// The interactive logon type and the default provider are passed to LogonUser, and "." as
        /// the domain points it at the local account database.
        /// </summary>
        const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Returns a three-way answer: true means the empty password was accepted, or refused only
        /// by the blank-password logon restriction (error 1327), and false means error 1326. Any
        /// other error code, or any thrown exception, gives null, which EvaluateSignIn reports as
        /// undetermined.
        /// </summary>
        static bool? HasBlankPassword(string user)
        {
            try
            {
                IntPtr token;
                if (LogonUser(user, ".", "", LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    // The token from a successful logon is closed right away, because only the
                    // success itself is needed.
                    CloseHandle(token);
                    return true; // boş parolayla başarılı → parola yok
                }
                // GetLastWin32Error is reliable here only because the import is declared with
                // SetLastError = true.
                int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                if (err == 1326 /* ERROR_LOGON_FAILURE */)
                    return false; // parola mevcut
                if (err == 1327 /* ERROR_ACCOUNT_RESTRICTION */)
                    return true; // boş parola doğru, yalnızca boş parolayla oturum kısıtı engelledi
                return null;
            }
            catch
            {
                return null;
            }
        }

        // Windows Hello PIN, LocalService'e ait Ngc klasöründe tutulur; içerik
        // okunamasa da klasörün dolu olması PIN'in kurulu olduğunu gösterir.
        static bool HasWindowsHelloPin()
        {
            // A PIN counts only when at least one subfolder of Ngc holds an entry. A missing Ngc
            // folder, or one with only empty subfolders, gives false. A subfolder that cannot be
            // read is skipped and the next one is tried. Ngc itself can be listed by SYSTEM alone:
            // when that is refused, the PIN credential provider's key for this user's SID tells.
            // Any other error on Ngc ends in false.
            try
            {
                string ngc = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    @"ServiceProfiles\LocalService\AppData\Local\Microsoft\Ngc");
                if (!System.IO.Directory.Exists(ngc)) return false;
                foreach (string d in System.IO.Directory.GetDirectories(ngc))
                {
                    try
                    {
                        if (System.IO.Directory.GetFileSystemEntries(d).Length > 0) return true;
                    }
                    catch { }
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{D6886603-9D2F-4EB2-B667-1971041FA96B}\"
                    + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value))
                    return k != null && Convert.ToString(k.GetValue("LogonCredsAvailable")) == "1";
            }
            catch { return false; }
        }

        /// <summary>
        /// The value is compared as a string, so both a "1" string and a DWORD 1 match. A missing
        /// value converts to "" and gives false, and so does a missing key.
        /// </summary>
        static bool IsAutoLogonEnabled()
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"))
            {
                if (k == null) return false;
                return Convert.ToString(k.GetValue("AutoAdminLogon")) == "1";
            }
        }

        // ---------- Windows lisansı (etkinleştirme) ----------------------
        static CheckResult CheckActivation()
        {
            // The query keeps only products with the given ApplicationID that also have a partial
            // product key, so only products with an installed key are returned. The first match is
            // used; with no match, every argument is null and the result is Fail.
            using (var s = new ManagementObjectSearcher(
                "SELECT Name, LicenseStatus, ProductKeyChannel FROM SoftwareLicensingProduct " +
                "WHERE ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"))
            {
                var o = s.Get().Cast<ManagementObject>().FirstOrDefault();
                if (o == null) return EvaluateActivation(null, null, null);
                return EvaluateActivation(Convert.ToInt32(o["LicenseStatus"]),
                    Convert.ToString(o["Name"]), Convert.ToString(o["ProductKeyChannel"]));
            }
        }

        /// <summary>
        /// Turns a LicenseStatus number into a text label and a status. Nothing here reads the
        /// machine, so the method can be called with any values.
        /// </summary>
        internal static CheckResult EvaluateActivation(int? licenseStatus, string name, string channel)
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(name))
                lines.Add("Ürün: " + name + (string.IsNullOrEmpty(channel) ? "" : " (" + channel + ")"));
            // The array is indexed directly by LicenseStatus. For example, 1 gives
            // "Etkinleştirildi", 5 gives the notification-mode text, and 9 falls outside the array
            // and prints "Bilinmiyor (9)".
            string[] names = { "Lisanssız", "Etkinleştirildi", "Deneme süresinde (etkinleştirilmedi)",
                               "Ek deneme süresinde (etkinleştirilmedi)", "Orijinal olmayan lisans süresinde",
                               "Bildirim modunda (etkinleştirilmedi)", "Uzatılmış deneme süresinde (etkinleştirilmedi)" };
            lines.Add("Lisans durumu: " +
                (licenseStatus == null
                    ? "Ürün anahtarı yüklü değil"
                    : (licenseStatus.Value >= 0 && licenseStatus.Value < names.Length
                        ? names[licenseStatus.Value] : "Bilinmiyor (" + licenseStatus + ")")));

            // Only status 1 passes. Null, every other known status and every out-of-range value
            // all give Fail.
            if (licenseStatus == null || licenseStatus.Value != 1)
            {
                lines.Add("Windows lisansınız etkinleştirilmemiş!");
                lines.Add("Windows güvenlik seçeneklerini ve işletim sisteminin bütün özelliklerini kullanmak istiyorsanız Windows işletim sisteminizi etkinleştirin (Ayarlar → Sistem → Etkinleştirme).");
                return new CheckResult(CheckStatus.Fail, "", string.Join("\n", lines));
            }
            lines.Add("Sonuç: Windows etkinleştirilmiş.");
            return new CheckResult(CheckStatus.Ok, "", string.Join("\n", lines));
        }

        // ---------- Windows Update durumu --------------------------------
        static CheckResult CheckWindowsUpdate()
        {
            // Returns a value only when it is stored as an int. A missing key, a missing value or
            // any other type gives null, which EvaluateWindowsUpdate treats as "no problem found".
            Func<string, string, int?> getReg = (path, name) =>
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return v is int ? (int?)v : null;
                }
            };

            // Güncellemelerin duraklatılıp duraklatılmadığı
            DateTime? pausedUntil = null;
            using (var ux = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings"))
            {
                // Both pause values are read, and the later of the two parsed dates is kept as
                // pausedUntil.
                foreach (string valueName in new[] { "PauseUpdatesExpiryTime", "PauseQualityUpdatesEndTime" })
                {
                    object v = ux == null ? null : ux.GetValue(valueName);
                    DateTime dt;
                    // Values that DateTime.TryParse rejects are skipped. AdjustToUniversal turns
                    // parsed strings that carry an offset into UTC so they can be compared with
                    // the UTC clock.
                    if (v != null && DateTime.TryParse(Convert.ToString(v),
                        null, System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
                    {
                        if (pausedUntil == null || dt > pausedUntil.Value) pausedUntil = dt;
                    }
                }
            }

            // Son başarılı kurulum (Otomatik güncelleme hizmeti üzerinden)
            DateTime? lastInstall = null;
            try
            {
                // The COM object is created late-bound through its ProgID. If the ProgID is not
                // registered, or any member call fails, the catch leaves lastInstall null.
                Type t = Type.GetTypeFromProgID("Microsoft.Update.AutoUpdate");
                object au = Activator.CreateInstance(t);
                object results = t.InvokeMember("Results", BindingFlags.GetProperty, null, au, null);
                object lastDate = results.GetType().InvokeMember(
                    "LastInstallationSuccessDate", BindingFlags.GetProperty, null, results, null);
                // Dates in the year 2000 or earlier are treated as absent. The kind is set to Utc
                // so that the later ToLocalTime call converts the date.
                if (lastDate is DateTime && ((DateTime)lastDate).Year > 2000)
                    lastInstall = DateTime.SpecifyKind((DateTime)lastDate, DateTimeKind.Utc);
            }
            catch { }

            // Every fact is handed over as a plain value, together with the current UTC time, so
            // the evaluation reads no system state itself.
            return EvaluateWindowsUpdate(
                getReg(@"SYSTEM\CurrentControlSet\Services\wuauserv", "Start"),
                getReg(@"SYSTEM\CurrentControlSet\Services\UsoSvc", "Start"),
                getReg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate"),
                getReg(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "AUOptions"),
                pausedUntil, lastInstall, DateTime.UtcNow);
        }

        /// <summary>
        /// A Start value of 4 means the service is disabled. A pause counts only while it lies in
        /// the future; for example, a pause that ended yesterday is ignored.
        /// </summary>
        internal static CheckResult EvaluateWindowsUpdate(int? wuauservStart, int? usoSvcStart,
            int? noAutoUpdate, int? auOptions, DateTime? pausedUntilUtc, DateTime? lastInstallUtc, DateTime nowUtc)
        {
            var problems = new List<string>();
            if (wuauservStart == 4) problems.Add("Windows Update hizmeti devre dışı bırakılmış.");
            if (usoSvcStart == 4) problems.Add("Güncelleme Düzenleyici hizmeti (UsoSvc) devre dışı bırakılmış.");
            if (noAutoUpdate == 1 || auOptions == 1) problems.Add("Otomatik güncelleme grup ilkesi / kayıt defteri ile kapatılmış.");
            if (pausedUntilUtc != null && pausedUntilUtc.Value > nowUtc)
                problems.Add("Güncellemeler " + pausedUntilUtc.Value.ToLocalTime().ToString("dd.MM.yyyy") + " tarihine kadar duraklatılmış.");

            var lines = new List<string>();
            CheckStatus status;
            // A single problem of any kind gives Fail, and otherwise the result is Ok; this check
            // has no Warn outcome. The last install date is added in both cases when it is known.
            if (problems.Count > 0)
            {
                status = CheckStatus.Fail;
                lines.Add("KRİTİK: Windows otomatik güncelleme KAPALI! Bilgisayar güvenlik güncelleştirmelerini almıyor.");
                lines.AddRange(problems.Select(r => "  • " + r));
                lines.Add("Açmak için: Ayarlar → Windows Update bölümünden güncellemeleri sürdürün / otomatik güncellemeyi açın.");
            }
            else
            {
                status = CheckStatus.Ok;
                lines.Add("Otomatik güncelleme açık.");
            }
            if (lastInstallUtc != null)
                lines.Add("Son başarılı güncelleme kurulumu: " + lastInstallUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            return new CheckResult(status, "", string.Join("\n", lines));
        }

        // ---------- Güvenlik duvarı --------------------------------------
        static CheckResult CheckFirewall()
        {
            // Collects one text line per source that was inspected. The status is decided from the
            // flags afterwards, so every line is shown whatever the outcome.
            var inspected = new List<string>();

            // Windows güvenlik duvarı (HNetCfg.FwPolicy2)
            var profiles = new[] { Tuple.Create(1, "Etki alanı"), Tuple.Create(2, "Özel"), Tuple.Create(4, "Genel") };
            var perProfile = new List<string>();
            bool anyEnabled = false, anyDisabled = false;
            Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            object policy = Activator.CreateInstance(t);
            // CurrentProfileTypes is a bitmask over the flags 1, 2 and 4 listed above. For
            // example, 6 means the private and public profiles are both active.
            int activeProfiles = (int)t.InvokeMember("CurrentProfileTypes", BindingFlags.GetProperty, null, policy, null);
            foreach (var profile in profiles)
            {
                // FirewallEnabled is an indexed property, so the profile flag is passed as its
                // argument.
                bool on = (bool)t.InvokeMember("FirewallEnabled", BindingFlags.GetProperty, null, policy, new object[] { profile.Item1 });
                if (!on) anyDisabled = true;
                // anyDisabled is set by any profile that is off, even one that is not active.
                // anyEnabled needs a profile that is both on and active. For example, with active
                // mask 4, domain off and public on, both flags end up true.
                if (on && (activeProfiles & profile.Item1) != 0) anyEnabled = true;
                perProfile.Add(profile.Item2 + ": " + (on ? "Açık" : "Kapalı") +
                    ((activeProfiles & profile.Item1) != 0 ? " (kullanımda)" : ""));
            }
            inspected.Add("Windows Güvenlik Duvarı → " + string.Join(", ", perProfile));

            // Antivirüs güvenlik duvarı bileşeni
            var av = QuerySecurityCenter("FirewallProduct");
            bool avEnabled = false;
            if (av.Count == 0) inspected.Add("Antivirüs güvenlik duvarı → Yok");
            foreach (var p in av)
            {
                bool e = IsEnabled(p.Item2);
                if (e) avEnabled = true;
                inspected.Add("Antivirüs güvenlik duvarı → " + p.Item1 + " (" + (e ? "Açık" : "Kapalı") + ")");
            }

            CheckStatus status;
            // An enabled third-party firewall alone gives Ok. Otherwise Ok needs an active profile
            // that is on and no profile that is off. Some profiles off with an active one on gives
            // Warn. If no active profile is on, the result is Fail, even when every profile is on
            // but the mask is 0.
            if (avEnabled || (anyEnabled && !anyDisabled)) status = CheckStatus.Ok;
            else if (anyEnabled) status = CheckStatus.Warn;
            else status = CheckStatus.Fail;

            if (status == CheckStatus.Fail) inspected.Add("Güvenlik duvarı KAPALI! Bilgisayar korunmuyor.");
            else if (status == CheckStatus.Warn) inspected.Add("Bazı ağ profillerinde güvenlik duvarı kapalı.");
            return new CheckResult(status, "", string.Join("\n", inspected));
        }

        // ---------- Antivirüs ---------------------------------------------
        static CheckResult CheckAntivirus()
        {
            // Exceptions from the WMI query are not caught here, so they reach whoever runs the
            // step.
            var list = QuerySecurityCenter("AntiVirusProduct");
            if (list.Count == 0)
                return new CheckResult(CheckStatus.Fail, "", "Bilgisayarda antivirüs programı bulunamadı!");

            var lines = new List<string>();
            // anyEnabled is computed before the loop so each line can tell when a disabled
            // Defender product is standing aside for another product that is on.
            bool anyEnabled = list.Any(p => IsEnabled(p.Item2));
            foreach (var p in list)
            {
                bool enabled = IsEnabled(p.Item2);
                // Takes the nibble at bits 4 to 7. For example, 0x61100 gives (0x61100>>4)&0xF =
                // 0, which is up to date, while 0x61110 gives 1, which is shown as ESKİ.
                bool signaturesOk = ((p.Item2 >> 4) & 0xF) == 0; // 0 = güncel
                bool disabledButStandsDown = !enabled && anyEnabled
                    && p.Item1.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0;
                // The signature state is shown only for enabled products, and the license text is
                // added for every product.
                lines.Add(p.Item1 + " → " + (enabled ? "Açık" : (disabledButStandsDown ? "Kapalı (başka antivirüs çalıştığı için normal)" : "Kapalı"))
                    + (enabled ? ", virüs tanımları " + (signaturesOk ? "güncel" : "ESKİ") : "")
                    + "\n    Lisans: " + LicenseType(p.Item1));
            }

            // The status depends only on whether some product is enabled, so stale signatures
            // still leave the result Ok.
            if (!anyEnabled)
            {
                lines.Add("Hiçbir antivirüs programı açık değil!");
                return new CheckResult(CheckStatus.Fail, "", string.Join("\n", lines));
            }
            return new CheckResult(CheckStatus.Ok, "", string.Join("\n", lines));
        }

        /// <summary>
        /// The match is done on the lowercased name with no other source of data. The Defender
        /// names are checked before "free", so a Defender name that also contains "free" still gets
        /// the built-in text.
        /// </summary>
        static string LicenseType(string name)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("windows defender") || n.Contains("microsoft defender"))
                return "Ücretsiz (Windows ile birlikte gelir, lisans gerekmez)";
            if (n.Contains("free") || n.Contains("ücretsiz"))
                return "Ücretsiz sürüm";
            return "Lisanslı (ücretli) sürüm olarak görünüyor; lisans bitiş tarihi programın kendisinden kontrol edilmelidir";
        }

        /// <summary>
        /// The class name is appended straight into the query against root\SecurityCenter2. An
        /// empty list means no product was reported, and query exceptions are passed on to the
        /// caller.
        /// </summary>
        internal static List<Tuple<string, int>> QuerySecurityCenter(string cls)
        {
            var result = new List<Tuple<string, int>>();
            using (var s = new System.Management.ManagementObjectSearcher(
                @"root\SecurityCenter2", "SELECT displayName, productState FROM " + cls))
            {
                foreach (System.Management.ManagementObject o in s.Get())
                {
                    string name = Convert.ToString(o["displayName"]);
                    int state = Convert.ToInt32(o["productState"]);
                    // Aynı ürün birden fazla kez listelenebiliyor; tekrarları atla
                    if (!result.Any(r => r.Item1 == name)) result.Add(Tuple.Create(name, state));
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the nibble at bits 12 to 15. For example, (0x61100&gt;&gt;12)&amp;0xF = 1 means
        /// enabled, while 0x60100 gives 0 and means disabled.
        /// </summary>
        static bool IsEnabled(int productState)
        {
            return ((productState >> 12) & 0xF) == 1;
        }

        // ---------- Windows sürümü ve desteği ----------------------------
        static CheckResult CheckWindowsVersion()
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string product = Convert.ToString(k.GetValue("ProductName", "Windows"));
                string edition = Convert.ToString(k.GetValue("EditionID", ""));
                // DisplayVersion falls back to ReleaseId and then to "", and a CurrentBuildNumber
                // that does not parse leaves the build at 0. UBR is passed through as a raw
                // object, which is null when the value is absent.
                string display = Convert.ToString(k.GetValue("DisplayVersion", k.GetValue("ReleaseId", "")));
                int build = 0;
                int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber", "0")), out build);
                object ubr = k.GetValue("UBR");
                return EvaluateWindows(product, edition, display, build, ubr);
            }
        }

        /// <summary>
        /// Classifies the OS by build number: 22000 and above counts as Windows 11, whatever
        /// ProductName says.
        /// </summary>
        internal static CheckResult EvaluateWindows(string product, string edition,
            string display, int build, object ubr)
        {
            // Windows 11 sürümlerinde ProductName değeri "Windows 10" olarak kalıyor
            bool isWin11 = build >= 22000;
            if (isWin11) product = product.Replace("Windows 10", "Windows 11");

            var lines = new List<string>();
            lines.Add("İşletim sistemi: " + product + (Environment.Is64BitOperatingSystem ? " (64 bit)" : " (32 bit)"));
            // For example, display "23H2", build 22631 and UBR 4317 give "Sürüm: 23H2   Derleme:
            // 22631.4317".
            lines.Add("Sürüm: " + (display.Length > 0 ? display : "-") + "   Derleme: " + build + (ubr != null ? "." + ubr : ""));

            // Windows 10 EOS: 14 Ekim 2025 (güvenlik yamaları dahil standart destek sona erdi)
            if (!isWin11 && build >= 10240 && SupportEnd(false, build, display, edition) != null)
            {
                // Every build from 10240 up to, but not including, 22000 returns Fail here, except
                // the LTSC editions, which are still supported and for which SupportEnd gives no
                // date.
                lines.Add("Normal destek bitiş tarihi: 14 Ekim 2025 (Bu tarihte standart destek, yeni özellik ve hata düzeltmeleri bitti).");
                lines.Add("İlgili işletim sistemi artık güvenlik güncelleştirmeleri almamaktadır.");
                lines.Add("İşletim sisteminizi en kısa zamanda Windows 11 olarak güncelleyin.");
                return new CheckResult(CheckStatus.Fail, "", string.Join("\n", lines));
            }

            // Windows 11 sürüm destek tarihleri
            DateTime? eol = SupportEnd(isWin11, build, display, edition);
            CheckStatus status = CheckStatus.Ok;
            // An unknown end date gives Warn instead of Fail.
            if (eol == null)
            {
                lines.Add("Destek durumu: bilinmiyor");
                status = CheckStatus.Warn;
            }
            else if (eol.Value < DateTime.Today)
            {
                lines.Add("Destek durumu: Microsoft desteği " + eol.Value.ToString("dd.MM.yyyy") + " tarihinde SONA ERDİ. Güvenlik güncellemesi almıyor!");
                status = CheckStatus.Fail;
            }
            else
            {
                if (!isWin11) lines.Add("Destek durumu: Destekleniyor (" + eol.Value.ToString("dd.MM.yyyy") + " tarihine kadar)");
                // Less than 90 days of support left gives Warn; for example, 60 days left is Warn
                // and 120 is Ok. Windows 11 gets no end-date line on this path.
                if ((eol.Value - DateTime.Today).TotalDays < 90) status = CheckStatus.Warn;
            }

            // Only Windows 11 gets a closing line: upgrade advice on Warn or Fail, and the
            // up-to-date result line on Ok.
            if (isWin11 && status != CheckStatus.Ok)
                lines.Add("Windows Update üzerinden Windows 11'in güncel sürümüne yükseltin.");
            else if (isWin11)
                lines.Add("Sonuç: Windows 11 güncel ve destekleniyor.");

            return new CheckResult(status, "", string.Join("\n", lines));
        }

        /// <summary>
        /// Editions starting with Enterprise or Education get the later date in each pair. The
        /// display version is matched without regard to case.
        /// </summary>
        static DateTime? SupportEnd(bool win11, int build, string display, string edition)
        {
            bool enterprise = edition.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
                || edition.StartsWith("Education", StringComparison.OrdinalIgnoreCase);
            // Builds below 10240 get a date that has already passed, which EvaluateWindows turns
            // into Fail. Editions containing LTSC or ending in "S" return null, which means
            // unknown.
            if (!win11)
            {
                // Windows 7/8.x (EOL zaten dolmuş)
                if (build < 10240) return new DateTime(2023, 1, 10);
                // 14 Eki 2025 sonrası LTSC sürümleri desteklenmeye devam ediyor
                if (edition.IndexOf("LTSC", StringComparison.OrdinalIgnoreCase) >= 0 || edition.EndsWith("S"))
                    return null;
                return new DateTime(2025, 10, 14);
            }
            // Any display version not listed returns null, which EvaluateWindows reports as
            // unknown support with Warn.
            switch (display.ToUpperInvariant())
            {
                case "21H2": return enterprise ? new DateTime(2024, 10, 8) : new DateTime(2023, 10, 10);
                case "22H2": return enterprise ? new DateTime(2025, 10, 14) : new DateTime(2024, 10, 8);
                case "23H2": return enterprise ? new DateTime(2026, 11, 10) : new DateTime(2025, 11, 11);
                case "24H2": return enterprise ? new DateTime(2027, 10, 12) : new DateTime(2026, 10, 13);
                case "25H2": return enterprise ? new DateTime(2028, 10, 10) : new DateTime(2027, 10, 12);
                default: return null;
            }
        }
    }
}
