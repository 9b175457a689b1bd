/*
 * Gathers hardware facts from the registry, WMI, a kernel32 call and DriveInfo, and turns them
 * into four verdicts: processor, memory, graphics and storage. Steps gives the caller an ordered
 * list of labels, each paired with a check delegate. Each check runs on its own and shares nothing
 * but the constants and the CPU score table. Each one builds a list of Turkish detail lines and
 * joins them with newlines into a CheckResult. The processor check looks the model up in the score
 * table first, and only when that fails does it run a two-second all-core test, so it can block
 * its caller for about that long.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

/*
 * Donanım performans kontrolleri (saf performans metrikleri).
 * Her kontrol CheckResult döndürür: Tamam (tavsiye), Uyarı, Başarısız.
 */
namespace ElmeZo
{
    /// <summary>
    /// Holds no mutable state, so the four checks can be called in any order and more than once;
    /// the only shared data are the read-only constants and the score table.
    /// </summary>
    internal static class PerformanceChecks
    {
        // Yerel işçi testinin sonucunu yaklaşık PassMark puanına çeviren çarpan.
        // Tabloda olmayan tüm CPU'lar için geri düşüş.
        private const double BenchFactor = 3.31;

        // Sistem sürücüsünde 20 GB'ın altında boş alan kritik sayılır.
        private const long CriticalFreeBytes = 20L * 1024 * 1024 * 1024;

        /* Yaklaşık PassMark CPU Mark puanları.
         * Kayıt: "model_adı|puan". Eşleştirmede en uzun ad önce denenir.
         * Bilinmeyen işlemciler yerel teste geri düşer. */
        private static readonly string[] CpuScores = new string[] {
        // Intel Celeron / Pentium Silver
        "N4000|1500","N4020|1600","N4100|2400","N4120|2600","N4500|2000","N5000|2500","N5030|2700",
        "N5100|2500","N5105|4000","N6000|3100",
        // Intel Alder Lake-N / Twin Lake
        "N100|5500","N200|5400","N97|5500","N95|5300",
        "J4125|3000","J1900|1300",
        // Intel Celeron / Pentium (G serisi)
        "G3930|1800","G4400|2400","G4560|3300","G4600|3500","G5400|3700","G5420|3800",
        "G5905|3400","G6400|4300","G7400|6900",
        // Intel Core i3
        "i3-2100|1900","i3-2120|2000","i3-3220|2300","i3-3240|2400",
        "i3-4130|2900","i3-4150|3000","i3-4160|3100","i3-4170|3200",
        "i3-4005U|1800","i3-5005U|2000",
        "i3-6100|3700","i3-6100U|2600","i3-6006U|2400",
        "i3-7100|4100","i3-7020U|2500","i3-7100U|2700",
        "i3-8100|6100","i3-8130U|3800","i3-8145U|3900",
        "i3-9100|6700",
        "i3-10100|8800","i3-10105|8900","i3-10110U|4000",
        "i3-1005G1|5100","i3-1115G4|6200",
        "i3-1215U|11000","i3-1315U|11500",
        "i3-12100|14200","i3-13100|15000","i3-14100|15500",
        "i3-N305|10300","i3-N300|9200",
        // Intel Core i5
        "i5-650|1700",
        "i5-2400|3800","i5-2500|4100","i5-2500K|4200",
        "i5-3330|4300","i5-3470|4700","i5-3570|5000",
        "i5-3210M|3000","i5-3230M|3100","i5-3317U|2300",
        "i5-4440|4900","i5-4460|5000","i5-4570|5300","i5-4590|5300","i5-4690|5600",
        "i5-4200U|2600","i5-4210U|2700","i5-4300U|2800","i5-4200M|3200",
        "i5-5200U|3000",
        "i5-6200U|3300","i5-6300U|3500",
        "i5-6400|5100","i5-6500|5700","i5-6600|6300",
        "i5-7200U|3400","i5-7300U|3700","i5-7400|6000","i5-7500|6500",
        "i5-8250U|6000","i5-8265U|6200","i5-8350U|6400","i5-8365U|6500",
        "i5-8400|9200","i5-8500|9500","i5-8600|10000",
        "i5-9400|9500","i5-9500|10000",
        "i5-10210U|6500","i5-10310U|6700",
        "i5-10400|12000","i5-10500|12800",
        "i5-1035G1|7700","i5-1135G7|10000","i5-1145G7|10300",
        "i5-11400|17000","i5-11400H|17000",
        "i5-1235U|13500","i5-1240P|17500","i5-1245U|13800",
        "i5-12400|19500","i5-12450H|16000","i5-12500H|21000",
        "i5-1335U|14000","i5-1334U|13500","i5-13400|25000","i5-13420H|18000",
        "i5-13500H|24500",
        "i5-14400|25500",
        // Intel Core i7
        "i7-2600|5300",
        "i7-3770|6300","i7-3632QM|5500",
        "i7-4770|7000","i7-4790|7200","i7-4510U|2900","i7-4700MQ|6500",
        "i7-6700|8000","i7-6500U|3500","i7-6700HQ|6900",
        "i7-7700|8600","i7-7500U|3700","i7-7700HQ|7000",
        "i7-8550U|6000","i7-8565U|6500","i7-8650U|6600",
        "i7-8700|13000","i7-8700K|13800","i7-8750H|10000",
        "i7-9700|14000","i7-9750H|11000",
        "i7-10510U|7000",
        "i7-10700|17500","i7-10750H|12500",
        "i7-1065G7|8600","i7-1165G7|10500",
        "i7-11700|20500","i7-11800H|20500",
        "i7-1255U|14000",
        "i7-12700|31000","i7-12700H|26500",
        "i7-1355U|15500",
        "i7-13620H|24500","i7-13700|38000","i7-13700H|28500",
        "i7-14700|47000",
        // Intel Core i9
        "i9-9900K|18800",
        "i9-10900K|23500",
        "i9-12900K|41000",
        "i9-13900K|59000",
        "i9-14900K|60000",
        // Intel Core Ultra
        "Ultra 5 125U|17000","Ultra 5 125H|21500",
        "Ultra 7 155U|17500","Ultra 7 155H|25000",
        "Ultra 5 226V|15500","Ultra 7 258V|17500",
        // AMD A-serisi APU'lar
        "A4-9125|1500","A6-9225|1800","A9-9425|2300","A10-9600P|2800","A12-9720P|3000",
        // AMD Athlon
        "Athlon Silver 3050U|2500","Athlon Gold 3150U|3000","Athlon 3000G|4500","Athlon 200GE|3700",
        // AMD Ryzen 3
        "Ryzen 3 2200G|6800","Ryzen 3 2200U|3600",
        "Ryzen 3 3200G|7200","Ryzen 3 3200U|3800","Ryzen 3 3250U|3900",
        "Ryzen 3 3100|11500","Ryzen 3 4100|11700",
        "Ryzen 3 4300U|8900","Ryzen 3 5300U|11000","Ryzen 3 5425U|11200",
        "Ryzen 3 7320U|7500","Ryzen 3 7330U|11000",
        // AMD Ryzen 5 masaüstü, APU ve dizüstü
        "Ryzen 5 1600|12300","Ryzen 5 2600|13200","Ryzen 5 3600|17700","Ryzen 5 3600X|18300",
        "Ryzen 5 5500|19500","Ryzen 5 5600|21500","Ryzen 5 5600X|22000","Ryzen 5 5600G|19800",
        "Ryzen 5 7600|27000",
        "Ryzen 5 2400G|8700","Ryzen 5 3400G|9400",
        "Ryzen 5 2500U|6600","Ryzen 5 3500U|7000","Ryzen 5 3550H|8000",
        "Ryzen 5 4500U|11000","Ryzen 5 4600H|14700","Ryzen 5 5500U|13000","Ryzen 5 5600H|17000",
        "Ryzen 5 5625U|14000",
        "Ryzen 5 7520U|9500","Ryzen 5 7530U|15500","Ryzen 5 7535HS|20000",
        "Ryzen 5 8600G|29000","Ryzen 5 8645HS|24000",
        // AMD Ryzen 7 masaüstü, APU ve dizüstü
        "Ryzen 7 1700|13800","Ryzen 7 2700|15000","Ryzen 7 3700X|22600","Ryzen 7 5700X|26500",
        "Ryzen 7 5800X|28000","Ryzen 7 5700G|24500","Ryzen 7 7700X|35500",
        "Ryzen 7 2700U|7000","Ryzen 7 3700U|7400","Ryzen 7 3750H|8300",
        "Ryzen 7 4700U|13500","Ryzen 7 4800H|18700","Ryzen 7 4800U|17500",
        "Ryzen 7 5700U|16000","Ryzen 7 5800H|21000","Ryzen 7 5800U|18000",
        "Ryzen 7 7730U|18500","Ryzen 7 7735HS|24000","Ryzen 7 8845HS|29500",
        // AMD Ryzen 9 masaüstü
        "Ryzen 9 5900X|39000","Ryzen 9 5950X|46000","Ryzen 9 7950X|63000",
        // AMD Ryzen 9 dizüstü
        "Ryzen 9 5900HX|23500"};

        /// <summary>
        /// Returns true with the table score when some table model appears in the processor name as
        /// a whole token, ignoring case. Example: 'Core(TM) i5-8250U CPU' loses its '(TM)', then
        /// the key 'i5-8250U' matches because a space sits on both sides, giving 6000. The
        /// lookbehind also rejects a hyphen, so a short key like 'N95' can't match the tail of a
        /// hyphenated model, and the lookahead stops 'i5-2500' from matching inside 'i5-2500K'.
        /// </summary>
        private static bool TryLookupScore(string cpuName, out int score)
        {
            // Removes (R) and (TM) marks, upper or lower case, before any matching.
            string name = Regex.Replace(cpuName, @"\((R|TM|tm|r)\)", "");

            // En uzun model adı önce denenir.
            var entries = CpuScores.Select(e => e.Split('|')).OrderByDescending(p => p[0].Length);
            // Two passes: the name is tried as read first, and only when no key matches is the F
            // or KF suffix removed and the table scanned again.
            foreach (bool stripSuffix in new[] { false, true })
            {
                // İkinci turda "12400F" / "13700KF" gibi adlardaki F / KF eki atılır.
                string n = stripSuffix ? Regex.Replace(name, @"(\d)K?F\b", "$1") : name;
                foreach (var parts in entries)
                {
                    if (Regex.IsMatch(n, @"(?<![\w-])" + Regex.Escape(parts[0]) + @"(?![\w])", RegexOptions.IgnoreCase))
                    { score = int.Parse(parts[1]); return true; }
                }
            }
            // Zero with false tells CheckCpu to fall back to the local test.
            score = 0; return false;
        }


        /// <summary>all-core multiply/xorshift benchmark; ~N skor ≈ PassMark (N=3.31*MOPS)</summary>
        internal static double RunBenchmark()
        {
            // One worker per logical processor, so every hardware thread is loaded, not just
            // physical cores.
            int n = Environment.ProcessorCount;
            long total = 0;
            // This outer stopwatch also covers thread creation and the final joins, which slightly
            // lowers the per-second rate.
            var sw = Stopwatch.StartNew();
            var th = new Thread[n];
            for (int i = 0; i < n; i++)
            {
                // Copied into a local declared inside the loop so each lambda captures its own
                // value rather than the shared loop variable.
                int seed = i + 1;
                th[i] = new Thread(() =>
                {
                    long c = 0;
                    // Derives each thread's starting state from its seed; unchecked lets the
                    // multiplication wrap instead of throwing in a checked build.
                    uint x = unchecked((uint)(seed * -1640531535));
                    double d = seed;
                    var ts = Stopwatch.StartNew();
                    // The clock is read only after each block of 100,000 steps, so every thread
                    // runs a little past 2,000 ms and its count is a multiple of 100,000, apart
                    // from the possible +1 below.
                    while (ts.ElapsedMilliseconds < 2000)
                    {
                        for (int j = 0; j < 100000; j++)
                        {
                            // Shift-xor steps change x on every iteration, and its low byte feeds
                            // the floating-point chain, so each step does both integer and
                            // floating-point work.
                            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                            d = d * 1.0000001 + (x & 255) * 0.5;
                            // Caps growth: once d passes 1e9, its square root brings it back near
                            // 31,623, so it never reaches infinity.
                            if (d > 1e9) d = Math.Sqrt(d);
                        }
                        c += 100000;
                    }
                    if (d == 42) c++; // optimizer'ı engellemek
                    // Atomic add, because all workers write the same total.
                    Interlocked.Add(ref total, c);
                }) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
                th[i].Start();
            }
            // Blocks until every worker has finished, so the call takes at least about two
            // seconds.
            foreach (var t in th) t.Join();
            // Millions of iterations per second across all threads. Example: 2,400,000,000
            // iterations counted over 2.0 s give 1200, which CheckCpu multiplies by BenchFactor to
            // get 3972.
            return total / sw.Elapsed.TotalSeconds / 1e6;
        }

        /// <summary>
        /// Reports installed memory in kilobytes; a false return sends CheckRam to the WMI
        /// fallback.
        /// </summary>
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out long totalKb);

        /// <summary>
        /// Pairs each Turkish label with its check delegate in display order; no check runs until
        /// the caller invokes its delegate.
        /// </summary>
        public static Tuple<string, Func<CheckResult>>[] Steps()
        {
            return new Tuple<string, Func<CheckResult>>[] {
            Tuple.Create<string,Func<CheckResult>>("İşlemci", CheckCpu),
            Tuple.Create<string,Func<CheckResult>>("Bellek (RAM)", CheckRam),
            Tuple.Create<string,Func<CheckResult>>("Grafik Kartı", CheckGpu),
            Tuple.Create<string,Func<CheckResult>>("Disk ve Depolama", CheckDisk)
        };
        }

        /* ---- İşlemci: model, çekirdek / iş parçacığı ve puan ---- */
        private static CheckResult CheckCpu()
        {
            // Reads the processor name from the first CPU's registry entry and collapses runs of
            // whitespace to one space, so padded names still match table keys; the default text is
            // used when the value is absent.
            string model;
            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                model = Regex.Replace(Convert.ToString(key.GetValue("ProcessorNameString", "Bilinmeyen işlemci")), @"\s+", " ").Trim();
            int cores = 0;
            try
            {
                // Sums NumberOfCores over every processor instance, so machines with several
                // sockets report all their cores; any WMI failure leaves 0, and the core count is
                // then left out of the line.
                using (var s = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor"))
                    foreach (ManagementObject o in s.Get())
                        cores += Convert.ToInt32(o["NumberOfCores"]);
            }
            catch { }
            // Example: 4 cores and 8 logical processors give 'Çekirdek: 4 çekirdek / 8 iş
            // parçacığı'; with cores at 0, only the thread count shows.
            var detail = new List<string> { "İşlemci: " + model,
            "Çekirdek: " + (cores > 0 ? cores + " çekirdek / " : "") + Environment.ProcessorCount + " iş parçacığı" };
            int score; bool estim;
            // Table score first; the slow local test runs only for unlisted models.
            if (TryLookupScore(model, out score))
                estim = false;
            else
            {
                // Scales the test rate to the table's range and truncates; estim changes the label
                // so an estimate can be told from a table value.
                score = (int)(RunBenchmark() * BenchFactor);
                estim = true;
            }
            // N0 formats with the current culture's group separator.
            detail.Add("Benchmark puanı: " + score.ToString("N0") + (estim ? " (yerel testle tahmin edildi)" : " (PassMark CPU Mark, yaklaşık)"));
            CheckStatus status;
            // Bands: up to 4000 fails; 4001–9000 and 9001–14000 both warn, with different text;
            // above 14000 passes. Example: 6000 from the table lands in the first warning band.
            if (score <= 4000) { status = CheckStatus.Fail; detail.Add("Sonuç: YETERSİZ İŞLEMCİ"); }
            else if (score <= 9000) { status = CheckStatus.Warn; detail.Add("Sonuç: Güncelleme tavsiye edilir"); }
            else if (score <= 14000) { status = CheckStatus.Warn; detail.Add("Sonuç: Yeterli (orta seviye)"); }
            else { status = CheckStatus.Ok; detail.Add("Sonuç: Tavsiye edilen"); }
            // The detail lines, joined by newlines, form the result's text.
            return new CheckResult(status, "", string.Join("\n", detail));
        }

        /* ---- Bellek (RAM): boyut, tip (DDR3/DDR4/DDR5), hız, yuva ve yükseltme ---- */
        private static CheckResult CheckRam()
        {
            double gb;
            long kb;
            // Uses the installed amount from the kernel32 call; only when that call fails is the
            // WMI total used.
            if (GetPhysicallyInstalledSystemMemory(out kb))
                gb = kb / 1024.0 / 1024.0; // KB -> GB
            else
            {
                // TotalPhysicalMemory is in bytes, hence three divisions; it is summed across all
                // returned instances.
                using (var s = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    gb = s.Get().Cast<ManagementObject>().Sum(mo => Convert.ToDouble(mo["TotalPhysicalMemory"])) / 1024.0 / 1024 / 1024;
            }
            // Rounded to whole GB before all thresholds, so 15.6 counts as 16 and passes, while
            // 7.4 rounds to 7 and fails.
            int gbRounded = (int)Math.Round(gb);
            var detail = new List<string> { "Takılı bellek: " + gbRounded + " GB" };
            // modules counts WMI memory entries, totalSlots comes from the memory arrays, and ddr
            // and typeSpeed hold the first known values for the summary line.
            int modules = 0, totalSlots = 0, typeSpeed = 0;
            string ddr = null;
            var modLines = new List<string>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, MemoryType, DeviceLocator FROM Win32_PhysicalMemory"))
                    foreach (ManagementObject o in s.Get())
                    {
                        modules++;
                        // An unreadable capacity stays 0, which leaves the size out of that
                        // module's line.
                        long cap = 0;
                        try { cap = Convert.ToInt64(o["Capacity"]); } catch { }
                        int gbMod = (int)Math.Round(cap / 1024.0 / 1024 / 1024);
                        // The configured speed is preferred; the rated Speed is used only when the
                        // configured one is missing or zero.
                        int speed = ToInt(o["ConfiguredClockSpeed"]);
                        if (speed <= 0) speed = ToInt(o["Speed"]);
                        string tipName = DdrName(ToInt(o["SMBIOSMemoryType"]), ToInt(o["MemoryType"]), speed);
                        string loc = Convert.ToString(o["DeviceLocator"]);
                        // Modules without a locator get a numbered label taken from the running
                        // module count.
                        if (string.IsNullOrWhiteSpace(loc)) loc = "Yuva " + modules;
                        // Only the first module with a known type and the first with a known speed
                        // feed the summary line, so mixed modules show the first one's values.
                        if (ddr == null && tipName != null) ddr = tipName;
                        if (typeSpeed == 0 && speed > 0) typeSpeed = speed;
                        modLines.Add("• " + loc.Trim() + ": " + (gbMod > 0 ? gbMod + " GB " : "") + (tipName ?? "DDR (bilinmiyor)")
                        + (speed > 0 ? " " + speed + " MHz" : ""));
                    }
                using (var s = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
                    foreach (ManagementObject o in s.Get())
                        totalSlots += ToInt(o["MemoryDevices"]);
                // Keeps the slot count from dropping below the number of modules found, which
                // would make the free count negative.
                if (totalSlots < modules) totalSlots = modules;
                // These lines are appended only after both queries succeed; a WMI failure skips
                // the type, module and slot lines but keeps the size and the verdict.
                if (ddr != null || typeSpeed > 0)
                    detail.Add("Bellek tipi: " + (ddr ?? "DDR (bilinmiyor)") + (typeSpeed > 0 ? " " + typeSpeed + " MHz" : ""));
                foreach (var ml in modLines) detail.Add(ml);
                if (totalSlots > 0) detail.Add("Yuva kullanımı: " + modules + " / " + totalSlots + " yuva dolu");
            }
            catch { }
            CheckStatus status;
            // 16 GB or more passes, 8–15 GB warns, and below 8 GB fails.
            if (gbRounded >= 16) { status = CheckStatus.Ok; detail.Add("Sonuç: Tavsiye edilen"); }
            else if (gbRounded >= 8) { status = CheckStatus.Warn; detail.Add("Sonuç: Yeterli, 16 GB'a yükseltme tavsiye edilir"); }
            else { status = CheckStatus.Fail; detail.Add("Sonuç: YETERSİZ BELLEK (en az 8 GB önerilir)"); }
            // Example: 2 of 4 slots used gives 2 free and the add-a-module hint, while 4 of 4
            // suggests swapping modules; with no slot data, no upgrade line appears.
            int free = totalSlots - modules;
            if (totalSlots > 0)
                detail.Add(free > 0 ? ("Yükseltme: " + free + " boş yuva var — yeni modül eklenerek bellek ARTTIRILABİLİR (upgrade).")
                                    : "Yükseltme: Tüm yuvalar dolu — belleği arttırmak için mevcut modülleri daha büyük modüllerle değiştirmek gerekir.");
            return new CheckResult(status, "", string.Join("\n", detail));
        }

        /// <summary>
        /// Turns null or unconvertible WMI values into 0, which callers read as unknown.
        /// </summary>
        private static int ToInt(object o)
        {
            try { return o == null ? 0 : Convert.ToInt32(o); }
            catch { return 0; }
        }

        /* SMBIOSMemoryType değerleri:
         *   18 = DDR, 19 = DDR2, 20 = DDR2-FB-DIMM,
         *   24 = DDR3, 26 = DDR4, 27-30 = LPDDRx, 34 = DDR5, 35 = LPDDR5.
         * Bulunamazsa MemoryType, sonra hıza göre tahmin. */
        private static string DdrName(int smbios, int memType, int speed)
        {
            // Precedence: the SMBIOS code first, then the MemoryType code, then a guess from
            // speed.
            string name = SmbiosDdr(smbios);
            if (name != null) return name;
            name = MemTypeDdr(memType);
            if (name != null) return name;
            // Guesses are marked as estimates. Example: with both codes unknown, 2666 MHz gives
            // 'DDR4 (tahmini)', 1600 gives DDR3, and 800 gives null, so the caller prints 'DDR
            // (bilinmiyor)'.
            if (speed >= 4000) return "DDR5 (tahmini)";
            if (speed >= 2100) return "DDR4 (tahmini)";
            if (speed >= 1000) return "DDR3 (tahmini)";
            return null;
        }

        /// <summary>
        /// Any code not listed returns null, so DdrName moves on to the next source.
        /// </summary>
        private static string SmbiosDdr(int t)
        {
            switch (t)
            {
                case 18: return "DDR";
                case 19: return "DDR2";
                case 20: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
                default: return null;
            }
        }

        /// <summary>
        /// MemoryType has its own numbering: here 20 means DDR, while in SmbiosDdr 20 means DDR2
        /// FB-DIMM, so the two tables can't be merged.
        /// </summary>
        private static string MemTypeDdr(int t)
        {
            switch (t)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 22: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 26: return "DDR4";
                default: return null;
            }
        }

        /* ---- Grafik kartı: dahili (onboard) vs harici (ayrık) ---- */

        private static CheckResult CheckGpu()
        {
            // Each controller goes into one of these lists according to IsDiscreteGpu, and each
            // list later becomes its own section.
            var onboard = new List<string>();
            var discrete = new List<string>();
            int driverCount = 0; // temel/sürücüsüz adaptör hariç

            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, AdapterRAM, DriverVersion, AdapterCompatibility, " +
                    "CurrentHorizontalResolution, CurrentVerticalResolution FROM Win32_VideoController"))
                    foreach (ManagementObject o in s.Get())
                    {
                        string name = Convert.ToString(o["Name"]);
                        // Controllers without a name are skipped entirely and count toward neither
                        // list nor the driver count.
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        name = name.Trim();
                        string vendor = Convert.ToString(o["AdapterCompatibility"]);
                        string driver = Convert.ToString(o["DriverVersion"]);
                        long ram = 0;
                        try { ram = Convert.ToInt64(o["AdapterRAM"]); } catch { }
                        int w = ToInt(o["CurrentHorizontalResolution"]);
                        int h = ToInt(o["CurrentVerticalResolution"]);
                        bool basic = IsBasicAdapter(name);
                        // Only adapters that aren't generic ones are counted; if none are, the
                        // result warns about missing drivers.
                        if (!basic) driverCount++;
                        bool isDiscrete = IsDiscreteGpu(name, vendor);
                        string vram = GpuVram(ram, isDiscrete, basic);
                        // Example line: the name, then ' — 2 GB', then '  ·  1920x1080', then the
                        // driver version in parentheses; each part is left out when its value is
                        // missing or zero.
                        string line = name + (vram != null ? " — " + vram : "") +
                        (w > 0 && h > 0 ? "  ·  " + w + "x" + h : "") +
                        (!string.IsNullOrWhiteSpace(driver) ? "  (sürücü " + driver + ")" : "");
                        if (isDiscrete) discrete.Add(line);
                        else onboard.Add(line);
                    }
            }
            catch (Exception ex)
            {
                // Any WMI failure turns the whole check into a warning that carries the exception
                // message.
                return new CheckResult(CheckStatus.Warn, "", "Grafik kartı bilgisi okunamadı: " + ex.Message);
            }

            // A run that yields no named controller also warns.
            if (onboard.Count == 0 && discrete.Count == 0)
                return new CheckResult(CheckStatus.Warn, "", "Ekran kartı bulunamadı veya bilgisi alınamadı.");

            var lines = new List<string>();
            if (onboard.Count > 0) { lines.Add("Dahili (onboard) ekran kartı:"); foreach (var l in onboard) lines.Add("• " + l); }
            if (discrete.Count > 0) { lines.Add("Harici (ayrık) ekran kartı:"); foreach (var l in discrete) lines.Add("• " + l); }

            CheckStatus st;
            // A missing driver outranks everything else; otherwise the result is OK whether the
            // card is discrete or onboard, and only the wording differs.
            if (driverCount == 0)
            {
                st = CheckStatus.Warn;
                lines.Add("Sonuç: Ekran kartı sürücüsü yüklü değil (genel görüntü bağdaştırıcısı kullanılıyor). Sürücü kurulması tavsiye edilir.");
            }
            else
            {
                if (discrete.Count > 0)
                { st = CheckStatus.Ok; lines.Add("Sonuç: Harici ekran kartı mevcut" + (onboard.Count > 0 ? " (dahili kartla birlikte)." : ".")); }
                else { st = CheckStatus.Ok; lines.Add("Sonuç: Dahili ekran kartı kullanılıyor (ofis kullanımı için yeterli)."); }
            }
            return new CheckResult(st, "", string.Join("\n", lines));
        }

        // Temel/sürücüsüz görüntü bağdaştırıcısı (Basic Render/Display)
        private static bool IsBasicAdapter(string name)
        {
            // Case-insensitive substring match on English and Turkish names of generic adapters,
            // e.g. any name containing 'basic display'.
            string n = name.ToLowerInvariant();
            return n.Contains("basic display") || n.Contains("basic render") || n.Contains("temel görüntü") ||
            n.Contains("standart vga") || n.Contains("standard vga");
        }

        // Dedicated/discrete GPU heuristics from the video controller name + vendor.
        // - NVIDIA: GeForce/Quadro/RTX/GTX/MX are discrete-capable; assume discrete.
        // - Intel: only Arc counts as discrete.
        // - AMD/ATI: RX, FirePro/Radeon Pro and Radeon HD 4000-9000 are discrete;
        // anything else is treated as onboard.
        private static bool IsDiscreteGpu(string name, string vendor)
        {
            // Order matters: the 'nvidia' tests run first, and any name or vendor containing
            // 'intel' returns at the next test without reaching the Radeon rules.
            string n = (name ?? "").ToLowerInvariant();
            string v = (vendor ?? "").ToLowerInvariant();

            if (n.Contains("nvidia") || v.Contains("nvidia") || n.Contains("geforce") || n.Contains("quadro") ||
                n.Contains("rtx") || n.Contains("gtx") || n.Contains(" mx")) return true;
            if (n.Contains("intel") || v.Contains("intel")) return n.Contains("arc");
            if (n.Contains("radeon") || n.Contains("amd") || v.Contains("amd") || v.Contains("ati"))
            {
                // Example: 'rx 6600' matches, while 'radeon(tm) graphics' has no RX, Pro or
                // HD-series token and counts as onboard.
                if (Regex.IsMatch(n, @"\brx\s?\d")) return true;                // RX 550/580/6600/7900 ...
                if (n.Contains("firepro") || n.Contains("radeon pro")) return true;
                // The closing word boundary means 'hd 8610g' doesn't match, because the trailing
                // letter continues the word.
                if (Regex.IsMatch(n, @"\bhd\s?[4-9]\d{3}\b")) return true;      // Radeon HD 4000-9000 serisi
                return false; // no other signals — probably onboard
            }
            return false;
        }

        // Bildirilen VRAM: ayrık kartlar için AdapterRAM (4 GB'ta tavan yapar),
        // dahili kartlar için paylaşımlı sistem belleği
        private static string GpuVram(long bytes, bool discrete, bool basic)
        {
            // Basic adapters show no memory, and onboard ones always show the shared-memory text
            // whatever AdapterRAM says.
            if (basic) return null;
            if (!discrete) return "paylaşımlı sistem belleği";
            if (bytes <= 0) return null;
            int mb = (int)(bytes / 1024 / 1024);
            // Example: 4294967295 bytes is 4095 MB and shows '≥ 4 GB (yaklaşık)', 1610612736 bytes
            // is 1536 MB and shows '1.5 GB', and 536870912 bytes shows '512 MB'.
            if (mb >= 4095) return "≥ 4 GB (yaklaşık)";
            if (mb >= 1024) return (mb / 1024.0).ToString("0.#") + " GB";
            return mb + " MB";
        }

        /* ---- Disk ve depolama: SSD mi HDD mi, sürücülerdeki boş alan ve
         * Windows sürücüsünde kritik depolama kontrolü. */
        private static CheckResult CheckDisk()
        {
            // disks maps each physical disk number to its name and SSD flag; driveDisk maps drive
            // letters to disk numbers, so the system drive can be traced to its disk.
            var disks = new Dictionary<int, Tuple<string, bool>>();
            var driveDisk = new Dictionary<char, int>();
            // Both queries use the Storage namespace rather than the default WMI namespace.
            var scope = new ManagementScope(@"root\Microsoft\Windows\Storage");
            using (var s = new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT DeviceId, FriendlyName, MediaType, BusType FROM MSFT_PhysicalDisk")))
                foreach (ManagementObject o in s.Get())
                {
                    int id;
                    // Disks whose DeviceId isn't numeric are skipped, since the key must line up
                    // with the partitions' DiskNumber values.
                    if (!int.TryParse(Convert.ToString(o["DeviceId"]), out id)) continue;
                    int media = Convert.ToInt32(o["MediaType"]);
                    int bus = Convert.ToInt32(o["BusType"]);
                    disks[id] = Tuple.Create(Convert.ToString(o["FriendlyName"]),
                    media == 4 || bus == 17); // 4 = SSD, 17 = NVMe
                }
            using (var s = new ManagementObjectSearcher(scope,
            new ObjectQuery("SELECT DriveLetter, DiskNumber FROM MSFT_Partition")))
                foreach (ManagementObject o in s.Get())
                {
                    object dl = o["DriveLetter"];
                    if (dl == null) continue;
                    // DriveLetter may arrive as a char or as a numeric code, and both become a
                    // char; partitions without a real letter fail the letter test below and are
                    // skipped.
                    char letter = (char)(dl is char ? (char)dl : (ushort)Convert.ToInt32(dl));
                    if (!char.IsLetter(letter)) continue;
                    // Stored in upper case to match the system letter in the comparison.
                    driveDisk[char.ToUpperInvariant(letter)] = Convert.ToInt32(o["DiskNumber"]);
                }

            var detail = new List<string>();
            // Disks are listed in ascending number order.
            foreach (var kv in disks.OrderBy(k => k.Key))
                detail.Add("Disk " + kv.Key + ": " + kv.Value.Item1 + " → " + (kv.Value.Item2 ? "SSD" : "HDD (mekanik disk)"));

            // Example: a system directory under C:\Windows gives the root 'C:\' and the letter C.
            string sysRoot = Path.GetPathRoot(Environment.SystemDirectory);
            char sysLetter = char.ToUpperInvariant(sysRoot[0]);
            bool criticalStorageExceeded = false;
            foreach (var drive in DriveInfo.GetDrives()
            .Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
            {
                char letterDrive = char.ToUpperInvariant(drive.Name[0]);
                // Only strictly less than 20 GB counts. Every fixed drive can get the warning
                // mark, but only the system drive affects the verdict: D: with 10 GB free is
                // marked without changing the status, while C: with 15 GB free fails the check.
                bool criticalDrv = drive.AvailableFreeSpace < CriticalFreeBytes;
                if (criticalDrv && letterDrive == sysLetter) criticalStorageExceeded = true;
                detail.Add(letterDrive + ": sürücüsü → " + Gb(drive.AvailableFreeSpace) + " boş / " + Gb(drive.TotalSize)
                    + (criticalDrv ? "  \u26a0 DEPOLAMA BOYUTU KRİTİK" : ""));
            }

            // anySsd looks at every disk, so a single SSD gives OK even when Windows sits on an
            // HDD; sysOnSsd only changes the wording.
            bool anySsd = disks.Values.Any(v => v.Item2);
            int sysDisk;
            // False when the system letter has no partition entry or its disk number wasn't
            // listed.
            bool sysOnSsd = driveDisk.TryGetValue(sysLetter, out sysDisk) && disks.ContainsKey(sysDisk) && disks[sysDisk].Item2;
            CheckStatus status;
            // Low space on the system drive fails the check before the SSD test is considered.
            if (criticalStorageExceeded)
            {
                status = CheckStatus.Fail;
                detail.Add("Sonuç: Depolama boyutu kritik! " + sysLetter + ": sürücüsünde 20 GB'tan az saklama alanı kaldı.");
            }
            else if (anySsd)
            {
                status = CheckStatus.Ok;
                detail.Add("Sonuç: SSD disk var" + (sysOnSsd ? ", Windows SSD üzerinde çalışıyor." : ", ancak Windows HDD üzerinde kurulu."));
            }
            else
            {
                status = CheckStatus.Warn;
                detail.Add("Sonuç: SSD disk yok. Performans için SSD tavsiye edilir.");
            }
            return new CheckResult(status, "", string.Join("\n", detail));
        }

        private static string Gb(long bytes)
        {
            // Binary gigabytes with one decimal, formatted in the current culture; for example,
            // 21474836480 bytes gives 20.0 GB, and the decimal separator may be a comma.
            return (bytes / 1024.0 / 1024 / 1024).ToString("N1") + " GB";
        }
    }
}
