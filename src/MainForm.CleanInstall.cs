/*
 * Runs two maintenance steps and turns each into a MaintOutcome made of a status, a short message
 * and a longer detail text. The update step needs a configured update address and maps the count
 * returned by UpdateFiles to an outcome. The clean install gets an MSI into a temporary work
 * folder and closes the running program. It then uninstalls related products, wipes the target
 * folder, installs silently, applies updates and adds a shortcut. Any failure on the MSI path ends
 * in a wait and an attempt to start the .exe wizard.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Returns Skipped without any download when no update address is set, so callers always
        /// get an outcome rather than an exception.
        /// </summary>
        private async Task<MaintOutcome> RunProgramUpdateStep()
        {
            if (string.IsNullOrEmpty(settings.UpdateUrl))
            {
                return new MaintOutcome(MaintStatus.Skipped,
                    "Güncelleme adresi tanımlı değil, atlandı.",
                    "Program güncellemesi atlandı: merkezi güncelleme adresi (UpdateUrl) tanımlı olmadığından otomatik indirme yapılamadı. Güncellemeyi 'Güncelleme Yap' butonundan elle yapabilirsiniz.");
            }

            int updated = await UpdateFiles();
            // A negative count is the failure signal from UpdateFiles. Zero still counts as
            // success and reports "0" files.
            if (updated < 0)
            {
                return new MaintOutcome(MaintStatus.Warn, "Güncelleme yapılamadı.", "Program güncellemesi tamamlanamadı.");
            }

            return new MaintOutcome(MaintStatus.Ok,
                updated + " dosya güncellendi.",
                "Cynotix Sigorta programı güncellendi (" + updated + " dosya yenilendi).");
        }

        private async Task<MaintOutcome> RunCleanInstall()
        {
            string target = settings.TargetDir;
            // A fresh GUID folder per run keeps the MSI and the msiexec logs of concurrent or
            // earlier runs apart. The finally block removes it again.
            string workDir = Path.Combine(Path.GetTempPath(), "GarmemexKurulum_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDir);
            try
            {
                string msiPath = await AcquireMsi(workDir);
                // A null path means no MSI could be obtained. The .exe wizard then decides between
                // Warn and Fail.
                if (msiPath == null)
                {
                    await WaitBeforeFallback();
                    bool exeStarted = await RunExeInstaller();
                    return exeStarted
                        ? new MaintOutcome(MaintStatus.Warn, "Yedek .exe sihirbazı açıldı.",
                            "MSI alınamadı (yerelde yok, Drive'dan indirilemedi). Yedek kurulum sihirbazı (.exe) açıldı; kurulumu bu pencereden elle tamamlayın.")
                        : new MaintOutcome(MaintStatus.Fail, "Kurulum dosyası alınamadı.",
                            "Temiz kurulum yapılamadı: yerelde .msi yok; Drive .msi ve yedek .exe indirilemedi.");
                }

                Log("Kurulum dosyası: " + msiPath);
                Exception failure = null;
                try
                {
                    Status("Açık programlar kapatılıyor...", 5);
                    await Task.Run(() => CloseRunningProgram(target));

                    // Products that share the package's UpgradeCode are uninstalled one by one.
                    // Exit codes 0, 3010 and 1605 are tolerated, and any other code aborts into
                    // the fallback.
                    string upgradeCode = Msi.GetProperty(msiPath, "UpgradeCode");
                    foreach (string productCode in Msi.RelatedProducts(upgradeCode))
                    {
                        Status("Eski sürüm kaldırılıyor...", 15);
                        int removeCode = (await RunCommand("msiexec.exe", "/x " + productCode + " /qn /norestart /l*v \"" + Path.Combine(workDir, "kaldir.log") + "\"")).Item1;
                        if (removeCode != 0 && removeCode != 3010 && removeCode != 1605)
                        {
                            throw new Exception("Eski sürüm kaldırılamadı (msiexec hata kodu " + removeCode + ").");
                        }
                    }

                    string fullTarget = Path.GetFullPath(target).TrimEnd('\\');
                    // This rejects shallow targets before the recursive delete. For example,
                    // "C:\Program Files\App" splits into three parts and is refused, while
                    // "C:\A\B\C" splits into four and passes.
                    if (fullTarget.Split('\\').Length < 4)
                    {
                        throw new Exception("Program klasörü ayarı hatalı görünüyor: " + fullTarget);
                    }

                    if (Directory.Exists(target))
                    {
                        Status("Eski dosyalar siliniyor...", 25);
                        await Task.Run(() => ForceDeleteDirectory(target));
                    }

                    Status("Program kuruluyor... (birkaç dakika sürebilir)", 35);
                    int installCode = (await RunCommand("msiexec.exe",
                        "/i \"" + msiPath + "\" /qn /norestart ALLUSERS=1 TARGETDIR=\"" + target + "\" /l*v \"" +
                        Path.Combine(workDir, "kurulum.log") + "\"")).Item1;
                    // Exit code 3010 is treated as success, but the outcome is downgraded to Warn
                    // and a restart hint is added.
                    bool rebootNeeded = installCode == 3010;
                    if (installCode != 0 && !rebootNeeded)
                    {
                        throw new Exception("Kurulum başarısız oldu (msiexec hata kodu " + installCode + ").");
                    }

                    int updated = await UpdateFiles();

                    Status("Masaüstü kısayolu oluşturuluyor...", 95);
                    int shortcuts = await Task.Run(() => CreateDesktopShortcut());

                    // Update and shortcut notes appear only for positive counts, so a failed
                    // update (negative) is silently left out of the text.
                    string detail = string.Concat(
                        "Program yeniden kuruldu",
                        updated > 0 ? ", " + updated + " güncelleme dosyası yüklendi" : "",
                        shortcuts > 0 ? ", masaüstü kısayolu oluşturuldu" : "",
                        ".",
                        rebootNeeded ? " Kurulumun tamamlanması için bilgisayarı yeniden başlatın." : "");
                    return new MaintOutcome(rebootNeeded ? MaintStatus.Warn : MaintStatus.Ok, "Temiz kurulum tamamlandı.", detail);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                // Reaching this line means the try block threw, because success returns inside it,
                // so failure is never null here.
                Log("[!] MSI ile kurulum tamamlanamadı: " + failure.Message);
                await WaitBeforeFallback();
                bool fallbackStarted = await RunExeInstaller();
                return fallbackStarted
                    ? new MaintOutcome(MaintStatus.Warn, "Yedek .exe sihirbazı açıldı.",
                        "MSI ile kurulum tamamlanamadı (" + failure.Message + "). Yedek kurulum sihirbazı (.exe) açıldı; kurulumu elle tamamlayın.")
                    : new MaintOutcome(MaintStatus.Fail, "Kurulum başarısız.",
                        "MSI ile kurulum tamamlanamadı ve yedek .exe de çalıştırılamadı: " + failure.Message);
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so that a locked log file cannot replace the
                    // real outcome.
                    Directory.Delete(workDir, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mirrors the Win32 FLASHWINFO layout used by FlashWindowEx. cbSize has to hold the
        /// marshalled size of the struct.
        /// </summary>
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }
    }
}
