/*
 * Runs three maintenance jobs from the main form: a startup self-update check, installing the main
 * program package into the target folder, and making sure a minimum .NET Desktop Runtime is
 * present. All three read their URLs and paths from the shared settings object and report progress
 * through Log and Status. Each downloads into its own GUID-named folder under the system temp
 * path, which is then deleted with errors ignored. The self-update check returns true only after
 * it has handed off to the updater and called Application.Exit. A false result tells the caller to
 * go on with the running version.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ElmeZo
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// The splash is kept up until sw shows at least MinSeconds elapsed, so the caller must
        /// start sw before calling; the same wait is used on both up-to-date exits and on the
        /// failure exit.
        /// </summary>
        private async Task<bool> CheckSelfUpdate(BusySplash splash, Stopwatch sw)
        {
            // With no package URL configured, nothing is checked and the splash stage is left
            // unchanged.
            if (string.IsNullOrEmpty(settings.SelfUpdateUrl)) return false;

            var current = typeof(MainForm).Assembly.GetName().Version;
            // The "N" format gives 32 hex digits without hyphens, so concurrent or repeated runs
            // never share a folder.
            var tempDir = Path.Combine(Path.GetTempPath(), "GarmemexSelf_" + Guid.NewGuid().ToString("N"));
            // updateFound and upToDate both staying false is how a failed download or extraction
            // is told apart from "already current" further down.
            var updateFound = false;
            var upToDate = false;
            string exePath = null;
            var isStandaloneExe = false;
            Version newVersion = null;

            // ── Güncelleme kontrol ekranı (en az 5 sn görünür) ──
            const int MinSeconds = 5;
            splash.SetStage('\uE753', Color.FromArgb(6, 182, 212),
                "Güncellemeler kontrol ediliyor",
                "En güncel sürüm bilgisi kontrol ediliyor. Lütfen bekleyin...",
                45,
                "Güncellemeler güvenli bağlantı ile kontrol ediliyor.");

            // önce surum.txt ile hızlı kontrol — gerek yoksa indirme yok
            if (!string.IsNullOrEmpty(settings.SelfUpdateVersionUrl))
            {
                // A null result means the version file could not be read from either URL; that
                // case, like a newer remote version, falls through to the full package download.
                var remote = await ReadRemoteVersion(settings.SelfUpdateVersionUrl,
                    settings.SelfUpdateVersionUrlBackup);
                // Only a known remote version that is not newer skips the download entirely; the
                // temp folder has not been created yet on this path.
                if (remote != null && remote <= current)
                {
                    Log("Yardımcı program güncel (surum.txt: v" + ShortVersion(current) + ") — paket indirilmedi.");
                    splash.SetStage('\uE73E', Color.FromArgb(34, 197, 94),
                        "Programınız güncel",
                        "En güncel sürümü (v" + ShortVersion(current) + ") kullanıyorsunuz. Program açılıyor...",
                        100, "Güncelleme kontrolü başarıyla tamamlandı.");
                    // Example: if sw reads 1200 ms, the splash waits another 3800 ms; past 5000 ms
                    // no delay happens.
                    var waitMs = MinSeconds * 1000 - (int)sw.ElapsedMilliseconds;
                    if (waitMs > 0) await Task.Delay(waitMs);
                    Status("Hazır.", 0);
                    return false;
                }
            }

            try
            {
                // Everything from here to the catch is guarded, so any download, extraction or
                // file error ends as the "update could not be fetched" stage rather than an
                // exception.
                Directory.CreateDirectory(tempDir);
                Log("Yardımcı program sürümü kontrol ediliyor...");

                splash.SetStage('\uE896', Color.FromArgb(59, 130, 246),
                    "Güncelleme indiriliyor",
                    "Yeni sürüm güvenli bir şekilde indiriliyor. Lütfen bekleyin...",
                    78, "Dosyalar güvenli sunucudan indiriliyor.");
                var pkg = Path.Combine(tempDir, "guncelleme.pak");
                // The backup URL is passed alongside the primary one for the package download.
                await DownloadWithBackup(settings.SelfUpdateUrl, settings.SelfUpdateUrlBackup, pkg, "package");

                // Paket arşiv mi (ZIP/RAR) yoksa doğrudan .exe mi?
                var magic = new byte[4];
                // Only the first four bytes are read to sniff the format; the stream is closed
                // before extraction or copying touches the file.
                using (var fs = File.OpenRead(pkg)) fs.Read(magic, 0, 4);
                // "PK" is the ZIP signature and "Rar!" the RAR signature; any other content is
                // treated as a raw executable.
                var isArchive = (magic[0] == 'P' && magic[1] == 'K')
                             || (magic[0] == 'R' && magic[1] == 'a' && magic[2] == 'r' && magic[3] == '!');

                if (isArchive)
                {
                    var extractDir = Path.Combine(tempDir, "dosyalar");
                    await Task.Run(() => ExtractArchive(pkg, extractDir));
                    // SingleRootFolder lets an archive that wraps everything in one top folder be
                    // searched from inside that folder; a null result means no executable was
                    // found.
                    exePath = FindSelfUpdateExe(SingleRootFolder(extractDir), out isStandaloneExe);
                }
                else
                {
                    // A raw package is copied under an .exe name so it can be started later, and
                    // is always marked standalone.
                    exePath = Path.Combine(tempDir, "ElmeZo-Kurulum.exe");
                    File.Copy(pkg, exePath, true);
                    isStandaloneExe = true;
                }

                if (exePath != null)
                {
                    newVersion = ReadExeVersion(exePath);
                    // A version that cannot be read counts as up to date, so an unreadable
                    // executable is never installed.
                    if (newVersion == null || newVersion <= current) upToDate = true;
                    else updateFound = true;
                }
                else Log("Sürüm kontrolü: paket çalıştırılabilir dosya içermiyor.");
            }
            catch (Exception ex)
            {
                // Only the message is logged; both flags stay false, which selects the warning
                // stage below.
                Log("Sürüm kontrolü yapılamadı: " + ex.Message);
            }

            if (!updateFound)
            {
                // güncelleme yok — mevcut sürümle çalışmaya devam
                if (upToDate)
                {
                    Log("Yardımcı program güncel (v" + ShortVersion(current) + ").");
                    splash.SetStage('\uE73E', Color.FromArgb(34, 197, 94),
                        "Programınız güncel",
                        "En güncel sürümü (v" + ShortVersion(current) + ") kullanıyorsunuz. Program açılıyor...",
                        100, "Güncelleme kontrolü başarıyla tamamlandı.");
                }
                else
                {
                    // sunucuya erişilemedi — mevcut sürümle açılıyor
                    splash.SetStage('\uE7BA', Color.FromArgb(234, 160, 0),
                        "Güncelleme alınamadı",
                        "Güncel sürüm şu an indirilemedi. Mevcut sürümünüzle program açılıyor...",
                        100, "İnternet bağlantınızı kontrol edebilirsiniz.");
                }
                var waitMs = MinSeconds * 1000 - (int)sw.ElapsedMilliseconds;
                if (waitMs > 0) await Task.Delay(waitMs);
                // Deletion failures are swallowed so cleanup can never block startup.
                try { Directory.Delete(tempDir, true); } catch { }
                Status("Hazır.", 0);
                return false;
            }

            // ── Güncelleme bulundu — uygula ──
            splash.SetStage('\uE895', Color.FromArgb(59, 130, 246),
                "Güncelleme uygulanıyor",
                "Yeni sürüm (v" + ShortVersion(newVersion) + ") kuruluyor. Lütfen bekleyin...",
                95, "Güncelleme işlemi tamamlanana kadar program kapatılmamalıdır.");
            Status("Güncelleme uygulanıyor...", 90);
            Log("Yardımcı program güncelleniyor: v" + ShortVersion(current) + " → v" + ShortVersion(newVersion));
            // On success the temp folder is not deleted here, because the updater is started with
            // its path.
            if (StartSelfUpdate(exePath, isStandaloneExe, tempDir))
            {
                Application.Exit();
                return true;
            }

            // The updater did not start, so the program continues on the current version after
            // cleaning up and telling the user.
            try { Directory.Delete(tempDir, true); } catch { }
            Status("Hazır.", 0);
            MessageBox.Show(this, "Güncel versiyon anlık bir sorundan kurulamadı.\nProgram bir önceki versiyon ile başlatılıyor.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        // --------------------------------------------- ana program paketi uygulama

        private async Task<int> ApplyMainUpdate()
        {
            // Returns -1 when the user cancels the file picker, otherwise the number of files
            // copied; other failures propagate to the caller after the finally block removes the
            // temp folder.
            var target = settings.TargetDir;
            var root = Path.GetTempPath();
            var tempDir = Path.Combine(root, "ElmeZo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            try
            {
                string zipPath;
                // Without an update URL the user picks a local ZIP or RAR; that file lives outside
                // tempDir and is not deleted.
                if (string.IsNullOrEmpty(settings.UpdateUrl))
                {
                    // URL tanımı yoksa paketi kullanıcıya seçtir
                    using (var dlg = new OpenFileDialog
                    {
                        Title = "Güncelleme paketini seçin",
                        Filter = "Sıkıştırılmış dosya (*.zip;*.rar)|*.zip;*.rar"
                    })
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK)
                        {
                            Log("Güncelleme iptal edildi.");
                            Status("Hazır.", 0);
                            return -1;
                        }
                        zipPath = dlg.FileName;
                    }
                }
                else
                {
                    zipPath = Path.Combine(tempDir, "guncelleme.pak");
                    await DownloadWithBackup(settings.UpdateUrl, settings.UpdateUrlBackup, zipPath, "archive");
                }

                Status("Paket açılıyor...", 40);
                var extractDir = Path.Combine(tempDir, "dosyalar");
                await Task.Run(() => ExtractArchive(zipPath, extractDir));

                // arşivde tek üst klasör varsa (dosyalar\AnaKlasor\...) içine gir
                var sourceDir = SingleRootFolder(extractDir);
                var fileCount = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories).Length;
                // An empty package is rejected before anything in the target folder is touched.
                if (fileCount == 0) throw new Exception("Güncelleme paketi boş.");
                Log("Paket açıldı: " + fileCount + " dosya.");

                Status("Açık programlar kapatılıyor...", 50);
                // Runs before the copy loop, with the target folder passed in.
                await Task.Run(() => CloseRunningProgram(target));

                Status("Dosyalar kopyalanıyor...", 60);
                Directory.CreateDirectory(target);
                var copied = 0;
                await Task.Run(() =>
                {
                    foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
                    {
                        // Example: sourceDir C:\t\dosyalar\App and file
                        // C:\t\dosyalar\App\bin\a.dll give rel "bin\a.dll", copied to
                        // target\bin\a.dll.
                        var rel = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar);
                        var dest = Path.Combine(target, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        CopyWithRetry(file, dest);
                        copied++;
                        // Progress runs from 60 to 98 with integer division; with 10 files, after
                        // the 5th copy it is 60 + 190/10 = 79.
                        Status("Kopyalanıyor: " + rel, 60 + (38 * copied / fileCount));
                    }
                });
                Log(copied + " dosya güncellendi: " + target);

                Status("Klasör izinleri ayarlanıyor...", 99);
                // Runs after every file is copied so the new files are covered too.
                await Task.Run(() => GrantUsersModify(target));

                // RestartExe is relative to the target folder; if that file does not exist the
                // launch is skipped without a log entry.
                if (!string.IsNullOrEmpty(settings.RestartExe))
                {
                    var exe = Path.Combine(target, settings.RestartExe);
                    if (File.Exists(exe))
                    {
                        Log("Program başlatılıyor: " + exe);
                        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = target, UseShellExecute = true });
                    }
                }
                return copied;
            }
            finally
            {
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        // ------------------------------------------------- .NET Desktop Runtime

        private async Task CheckFramework()
        {
            // FrameworkMinVersion must be a valid version string; the Version constructor throws
            // on a malformed value before anything is checked.
            var gerekli = new Version(settings.FrameworkMinVersion);
            Status(".NET Desktop Runtime kontrol ediliyor...", 10);
            // Only runtimes with the same major.minor as the required version are looked up.
            var current = InstalledDesktopRuntime(gerekli.Major, gerekli.Minor);
            Log(".NET Desktop Runtime " + gerekli.Major + "." + gerekli.Minor + ": " +
                (current != null ? current.ToString() : "kurulu değil") + " (gereken en az " + gerekli + ")");

            // An installed runtime at or above the minimum ends the job with a message and no
            // download.
            if (current != null && current >= gerekli)
            {
                var m = ".NET Desktop Runtime " + current + " kurulu. Framework güncel.";
                Log(m);
                Status(m, 100);
                MessageBox.Show(this, m, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Log(current == null ? "Framework kurulu değil, indirilip kurulacak."
                                : "Framework sürümü eski, güncel sürüm indirilip kurulacak.");

            var dir = Path.Combine(Path.GetTempPath(), "GarmemexFramework_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The installer file name is built from the required version string.
                var setup = Path.Combine(dir, "windowsdesktop-runtime-" + gerekli + "-win-x64.exe");
                await DownloadWithBackup(settings.FrameworkUrl, settings.FrameworkUrlBackup, setup, "exe");

                Status(".NET Desktop Runtime kuruluyor... (birkaç dakika sürebilir)", 60);
                Log("> " + Path.GetFileName(setup) + " /install /quiet /norestart");
                // The installer runs silently with no window and is awaited on a pool thread, so
                // only its exit code comes back.
                var code = await Task.Run(() =>
                {
                    using (var p = Process.Start(new ProcessStartInfo(setup, "/install /quiet /norestart")
                    { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                });

                // 1618 = baska bir kurulum calisiyor; anlasilir uyari ver
                if (code == 1618)
                    throw new Exception("Başka bir kurulum devam ediyor. Bitmesini bekleyip tekrar deneyin.");
                // Exit codes 0 and 1638 count as success; 3010 also succeeds but adds a restart
                // notice to the message.
                if (code != 0 && code != 3010 && code != 1638)
                    throw new Exception("Framework kurulumu başarısız oldu (hata kodu " + code + ").");

                // The runtime is queried again; if it still is not found, the message falls back
                // to the required version.
                var sonuc = InstalledDesktopRuntime(gerekli.Major, gerekli.Minor);
                var msg = ".NET Desktop Runtime " + (sonuc != null ? sonuc.ToString() : gerekli.ToString())
                          + " başarıyla yüklendi."
                          + (code == 3010 ? "\nKurulumun tamamlanması için bilgisayarı yeniden başlatın." : "");
                Log(msg);
                Status("Framework yüklendi.", 100);
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // The installer download is removed whether the install succeeded or threw.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
