/*
 * Reports disk usage in four ways and formats the byte counts for display. Drives lists every
 * fixed, ready drive with its total and free space. LargestFolders and SubFolders each build a
 * list of folder paths, hand it to DirSizesParallel, and turn the returned size and partial arrays
 * (aligned by index with the input) into DiskItem rows sorted largest first. DirSizesParallel runs
 * worker threads that share one stack of pending folders, and ScanOne lists a single folder
 * through native FindFirstFileExW. LargestApps merges the registry Uninstall entries by display
 * name, and Human turns byte counts into short text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace ElmeZo {
    // Tek bir boyutlu sonuc (kalem): disk analizinin liste satiri.
    internal class DiskItem {
        public string Name;     // gorunen ad
        public string Path;     // mumkunse gercek yol; yoksa null (ör. Uninstall-yalniz kalemler)
        public long Size;       // bayt
        public string Extra;    // yan aciklama (ör. bulundugu sürücü)
        /// <summary>
        /// Set only from DirSizesParallel's partial flags, so it stays false for loose-file rows
        /// and for rows from the Uninstall entries.
        /// </summary>
        public bool Partial;    // taramada erisilemeyen bolum varsa (en az bu kadar)
    }

    internal class DriveSummary {
        public string Name;     // "C:"
        public string Label;
        public long Total;
        public long Free;
        public long Used { get { return Total - Free; } }
        /// <summary>
        /// The product is computed in long before dividing, and the result truncates: Total 1000,
        /// Free 333 gives Used 667, then 66700 / 1000 = 66. A zero Total returns 0 rather than
        /// dividing by zero.
        /// </summary>
        public int UsedPercent { get { return Total > 0 ? (int)(Used * 100L / Total) : 0; } }
    }

    // Disk Analizi: bir disk neyle dolu — sürücü doluluk cubuklari, en buyuk ust-duzey
    // klasorler (kullanici/diger ayrimli), ve bir klasorun alt klasorlerine inme.
    // Klasor boyutlari Windows yerli FindFirstFileEx (buyuk fetch) ile, arka plan
    // is parcaciklarinda paralel taranir (bkz. DirSizesParallel).
    internal static class DiskAnalysis {

        // ---- yerli (native) FindFirstFileEx: temel bilgi duzeyi + buyuk fetch ----
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        // ReSharper disable InconsistentNaming
        private struct WIN32_FIND_DATA {
            /// <summary>
            /// Field order and sizes follow the native find-data record, so reordering or retyping
            /// any field breaks marshalling.
            /// </summary>
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileExW(string lpFileName, int fInfoLevelId,
            out WIN32_FIND_DATA lpFindFileData, int fSearchOp, IntPtr lpSearchFilter,
            int dwAdditionalFlags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFileW(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);
        [DllImport("kernel32.dll")]
        private static extern bool FindClose(IntPtr hFindFile);
        /// <summary>
        /// FindFirstFileExW signals failure with a handle value of -1, not zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);
        private const uint ATTR_DIRECTORY = 0x10;
        private const uint ATTR_REPARSE = 0x400u;
        /// <summary>
        /// The basic info level skips the short 8.3 name, so cAlternateFileName is not filled in.
        /// </summary>
        private const int FindExInfoBasic = 1;
        private const int FIND_FIRST_EX_LARGE_FETCH = 2;
        // ReSharper restore InconsistentNaming

        // ---- surucu doluluk ozeti ----
        public static List<DriveSummary> Drives() {
            List<DriveSummary> list = new List<DriveSummary>();
            foreach (DriveInfo di in DriveInfo.GetDrives()) {
                try {
                    // A drive that throws while being read is skipped on its own, without ending
                    // the loop.
                    if (di.DriveType != DriveType.Fixed || !di.IsReady) continue;
                    list.Add(new DriveSummary {
                        Name = di.Name.TrimEnd('\\'),
                        Label = string.IsNullOrEmpty(di.VolumeLabel) ? "Yerel Disk" : di.VolumeLabel,
                        Total = di.TotalSize,
                        Free = di.TotalFreeSpace
                    });
                } catch { }
            }
            return list;
        }

        // ---- ust-duzey klasorler: sistem surucusu kokundeki klasorler (Users haric) ve
        // kullanici profilindeki klasorler; boyutlar paralel taranir. ----
        public static List<DiskItem> LargestFolders(IProgress<string> progress) {
            List<Tuple<string, string>> work = new List<Tuple<string, string>>(); // yol, gosterim: etiket
            // The system drive root comes from the Windows folder, for example "C:\".
            string rootDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            string myProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string usersParent = null;
            // The parent of the profile, for example C:\Users, is skipped below. Only the current
            // profile's subfolders are measured; other profiles are not.
            try { usersParent = Directory.GetParent(myProfile).FullName; } catch { }
            try {
                foreach (string d in Directory.GetDirectories(rootDrive)) {
                    if (usersParent != null) {
                        string dn = d.TrimEnd('\\');
                        if (string.Equals(dn, usersParent.TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase)) continue; // kullanici klasorleri asagida
                    }
                    // Root folders are labelled with the drive name without its trailing
                    // backslash, for example "C:".
                    work.Add(Tuple.Create(d, rootDrive.TrimEnd('\\'))); // diger: etiket = surucu
                }
            } catch { }
            string who;
            try {
                who = Path.GetFileName(myProfile.TrimEnd('\\'));
                foreach (string d in Directory.GetDirectories(myProfile))
                    work.Add(Tuple.Create(d, "Kullanıcı: " + who)); // kullanici: etiket = kullanici adi
            } catch { }
            // Boyutlar paralel taranir; hepsi bitince siralanir.
            List<string> paths = work.Select(t => t.Item1).ToList();
            // sizes[i] and partial[i] describe work[i], because paths keeps the same order.
            bool[] partial; long[] sizes = DirSizesParallel(paths, progress, out partial);
            List<DiskItem> items = new List<DiskItem>();
            // Zero-size folders are dropped. This also removes reparse-point roots, which
            // DirSizesParallel never scans and leaves at 0.
            for (int i = 0; i < work.Count; i++)
                if (sizes[i] > 0)
                    items.Add(new DiskItem { Name = Path.GetFileName(work[i].Item1.TrimEnd('\\')),
                                             Path = work[i].Item1, Size = sizes[i], Extra = work[i].Item2,
                                             Partial = partial[i] });
            return items.OrderByDescending(x => x.Size).ToList();
        }

        // ---- bir klasorun alt-klasorleri + klasorun kendi dosyalari ----
        public static List<DiskItem> SubFolders(string root, IProgress<string> progress) {
            List<DiskItem> items = new List<DiskItem>();
            string[] dirs;
            // If the folder cannot be listed, the result is an empty list.
            try { dirs = Directory.GetDirectories(root); }
            catch { return items; } // erisilemez klasor — bos liste
            bool[] partial;
            long[] sizes = DirSizesParallel(dirs, progress, out partial); // paralel
            // Unlike LargestFolders, zero-size subfolders are kept, so every child of root
            // appears.
            for (int i = 0; i < dirs.Length; i++)
                items.Add(new DiskItem { Name = Path.GetFileName(dirs[i].TrimEnd('\\')),
                                         Path = dirs[i], Size = sizes[i],
                                         Extra = root.TrimEnd('\\'), Partial = partial[i] });
            try {
                long fileBytes = 0;
                // Only files directly in root are summed. A file whose length cannot be read is
                // skipped. The row has a null Path, so it cannot be opened further.
                foreach (FileInfo f in new DirectoryInfo(root).GetFiles())
                    try { fileBytes += f.Length; } catch { }
                if (fileBytes > 0)
                    items.Add(new DiskItem { Name = "(bu klasördeki dosyalar)", Path = null,
                                             Size = fileBytes, Extra = root.TrimEnd('\\') });
            } catch { }
            return items.OrderByDescending(x => x.Size).ToList();
        }

        // ---- kayitli yazilimlar (Uninstall kayit anahtarlarindan; EstimatedSize KB cinsinden) ----
        public static List<DiskItem> LargestApps() {
            // DisplayName anahtarli; ayni uygulama bazen 32/64 bit iki kayitla var → en buyuk boyut tutulur
            Dictionary<string, DiskItem> byName = new Dictionary<string, DiskItem>(
                StringComparer.OrdinalIgnoreCase);
            // The 64-bit machine view is read first, then the 32-bit view, then the current user.
            // For duplicate names the order only decides which Name and Extra survive, because the
            // size kept is always the largest.
            ReadUninstall(RegistryHive.LocalMachine, RegistryView.Registry64, byName);
            ReadUninstall(RegistryHive.LocalMachine, RegistryView.Registry32, byName);
            ReadUninstall(RegistryHive.CurrentUser, RegistryView.Default, byName);
            return byName.Values.OrderByDescending(x => x.Size).ToList();
        }
        private static void ReadUninstall(RegistryHive hive, RegistryView view,
                Dictionary<string, DiskItem> byName) {
            try {
                using (RegistryKey b = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey un = b.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    if (un == null) return;
                    foreach (string name in un.GetSubKeyNames()) {
                        try {
                            using (RegistryKey k = un.OpenSubKey(name)) {
                                if (k == null) continue;
                                string dn = k.GetValue("DisplayName") as string;
                                if (string.IsNullOrWhiteSpace(dn)) continue;
                                object sc = k.GetValue("SystemComponent");
                                // SystemComponent is read as a DWORD. Only the value 1 hides an
                                // entry; a missing or other value keeps it.
                                if (sc is int && (int)sc == 1) continue; // gizli bilesenler
                                if (k.GetValue("ParentKeyName") != null) continue; // baska kaydin bileseni
                                if ((k.GetValue("ReleaseType") as string) == "Security Update"
                                    || (k.GetValue("ReleaseType") as string) == "Update") continue;
                                long size = 0;
                                object es = k.GetValue("EstimatedSize"); // KB
                                // EstimatedSize is in KB and is multiplied in long: 2048 becomes
                                // 2,097,152 bytes. A missing or non-DWORD value leaves the size at
                                // 0.
                                if (es is int) size = (int)es * 1024L;
                                string loc = k.GetValue("InstallLocation") as string;
                                string pub = k.GetValue("Publisher") as string;
                                DiskItem e;
                                // For a repeated name the size is raised to the larger value, and
                                // a path is filled in only if none was known. Name and Extra keep
                                // the first entry's values.
                                if (byName.TryGetValue(dn, out e)) {
                                    if (size > e.Size) e.Size = size;
                                    if (string.IsNullOrEmpty(e.Path) && !string.IsNullOrEmpty(loc))
                                        e.Path = loc;
                                } else
                                    byName[dn] = new DiskItem {
                                        Name = dn.Trim(), Size = size,
                                        Path = string.IsNullOrWhiteSpace(loc) ? null : loc,
                                        Extra = string.IsNullOrWhiteSpace(pub) ? "" : pub
                                    };
                            }
                        } catch { }
                    }
                }
            } catch { }
        }

        // ---- tek dizin: dogrudan icindeki dosyalarin bayt toplami; reparse noktasi
        // olmayan alt klasorler subs listesine eklenir. Dizin acilamazsa ok = false. ----
        private static long ScanOne(string dir, List<string> subs, out bool ok) {
            ok = true;
            long bytes = 0;
            // The mask always ends with a backslash, so mask + nm forms the child path.
            string mask = (dir.EndsWith("\\") ? dir : dir + "\\");
            // \\?\ oneki: uzun (>260) yollar icin
            string qr = (mask.StartsWith("\\\\?\\") ? mask : "\\\\?\\" + mask) + "*";
            IntPtr h = FindFirstFileExW(qr, FindExInfoBasic, out WIN32_FIND_DATA fd,
                0, IntPtr.Zero, FIND_FIRST_EX_LARGE_FETCH);
            // An unopenable folder counts as 0 bytes, adds no children, and reports ok = false.
            if (h == INVALID_HANDLE) { ok = false; return 0; }
            try {
                // The do-while handles the entry returned by FindFirstFileExW before calling
                // FindNextFileW. The continue for "." and ".." still reaches the loop condition,
                // so enumeration keeps advancing.
                do {
                    string nm = fd.cFileName;
                    if (nm == "." || nm == "..") continue;
                    if ((fd.dwFileAttributes & ATTR_DIRECTORY) != 0) {
                        // Directories that are reparse points, such as junctions and links, are
                        // neither queued nor counted, so they cannot cause loops or count the same
                        // data twice.
                        if ((fd.dwFileAttributes & ATTR_REPARSE) == 0) subs.Add(mask + nm);
                    }
                    else bytes += ((long)fd.nFileSizeHigh << 32) | fd.nFileSizeLow;
                } while (FindNextFileW(h, out fd));
            } finally {
                // The handle is closed even if marshalling or list growth throws inside the loop.
                FindClose(h);
            }
            return bytes;
        }

        // Her kok icin toplam bayt. Ortak is yigini, BelowNormal oncelikli 2-8 arka plan
        // is parcacigi tarafindan bosaltilir; her 1024 klasorde bir ilerleme bildirilir.
        // partial: erisilemeyen bolum iceren kokler.
        public static long[] DirSizesParallel(IList<string> roots, IProgress<string> progress,
                                              out bool[] partial) {
            int n = roots.Count;
            long[] sizes = new long[n];
            bool[] part = new bool[n];
            var work = new ConcurrentStack<Tuple<int, string>>();
            int pending = 0;
            for (int i = 0; i < n; i++) {
                // reparse noktasi olan kok taranmaz; ozniteligi okunamayan kok partial sayilir
                try { if ((File.GetAttributes(roots[i]) & FileAttributes.ReparsePoint) != 0) continue; }
                catch { part[i] = true; continue; }
                // pending counts folders pushed but not yet finished. The workers stop only when
                // it reaches zero.
                Interlocked.Increment(ref pending);
                work.Push(Tuple.Create(i, roots[i]));
            }
            int scanned = 0;
            // The thread count is the processor count limited to the range 2 to 8: 1 core gives 2
            // threads, 4 gives 4, and 16 gives 8.
            int workers = Math.Max(2, Math.Min(8, Environment.ProcessorCount));
            Thread[] ts = new Thread[workers];
            for (int t = 0; t < workers; t++) {
                ts[t] = new Thread(() => {
                    List<string> subs = new List<string>(64);
                    for (;;) {
                        // An empty stack does not mean the work is done, because another worker
                        // may still push the children of a folder. So a worker exits only when
                        // pending is zero, and otherwise polls every millisecond.
                        if (!work.TryPop(out Tuple<int, string> cur)) {
                            if (Volatile.Read(ref pending) == 0) return;
                            Thread.Sleep(1);
                            continue;
                        }
                        subs.Clear();
                        bool ok;
                        long own = ScanOne(cur.Item2, subs, out ok);
                        if (!ok) part[cur.Item1] = true;
                        // Every queued subfolder carries its root's index, so all descendants add
                        // into that root's slot. The add is interlocked because several threads
                        // can add to one slot.
                        if (own > 0) Interlocked.Add(ref sizes[cur.Item1], own);
                        if (subs.Count > 0) {
                            // Children are counted before the current folder is decremented, so
                            // pending never briefly reaches zero while work remains. Otherwise
                            // idle workers could exit early and sizes would come out too small.
                            Interlocked.Add(ref pending, subs.Count); // push'tan once artirilir
                            Tuple<int, string>[] bulk = new Tuple<int, string>[subs.Count];
                            for (int k = 0; k < subs.Count; k++)
                                bulk[k] = Tuple.Create(cur.Item1, subs[k]);
                            work.PushRange(bulk);
                        }
                        Interlocked.Decrement(ref pending);
                        int scannedSoFar = Interlocked.Increment(ref scanned);
                        // The mask 0x3FF makes a report appear on every 1024th folder: 1024, 2048,
                        // and so on. Reports are made from worker threads, not from the caller's
                        // thread.
                        if (progress != null && (scannedSoFar & 0x3FF) == 0)
                            progress.Report("Taranıyor… " + scannedSoFar.ToString("N0") + " klasör");
                    }
                });
                ts[t].IsBackground = true;
                ts[t].Priority = ThreadPriority.BelowNormal;
                ts[t].Start();
            }
            // The caller blocks until every worker has exited, so the returned arrays are complete
            // when this method returns.
            for (int t = 0; t < workers; t++) ts[t].Join();
            partial = part;
            return sizes;
        }

        // ---- okunakli bicim: B/KB/MB/GB/TB (GB ve ustu tek ondalik) ----
        public static string Human(long bytes) {
            // Zero or negative values are shown as a dash.
            if (bytes <= 0) return "—";
            string[] f = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes; int n = 0;
            // Each step divides by 1024 and stops at TB. For example, 500,000 gives 488.28, shown
            // as "488 KB", while 1,610,612,736 reaches the GB unit and is shown as "1.5 GB".
            while (v >= 1024 && n < f.Length - 1) { v /= 1024; n++; }
            return v.ToString(n >= 3 ? "0.0" : "0") + " " + f[n];
        }
    }
}
