/*
 * Drives the folder lock feature on real temp folders. NewFolder builds a tree of random bytes,
 * including an empty file and a subfolder, and records each file's content so results can be
 * compared byte for byte. FolderLockCore derives an entry from a password and encrypts or decrypts
 * the folder while reporting counts, FolderLockStore persists entry state, and MainForm's private
 * lock and unlock methods, reached by reflection, tie them together. Each test deletes its folder,
 * and any store entry it added, in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ElmeZo.Tests {
    public class FolderLockTests {
        static string NewFolder(out Dictionary<string, byte[]> data) {
            string dir = Path.Combine(Path.GetTempPath(), "elz_fl_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "alt"));
            // Seed 7 makes sizes and contents repeatable; there are five files, each 1 to 69999
            // bytes except empty.dat, which is always 0 bytes.
            var rnd = new Random(7); data = new Dictionary<string, byte[]>();
            foreach (var n in new[] { "a.txt", "b.bin", "empty.dat", Path.Combine("alt", "c.docx"), Path.Combine("alt", "d.jpg") }) {
                var b = new byte[n == "empty.dat" ? 0 : rnd.Next(1, 70000)]; rnd.NextBytes(b);
                File.WriteAllBytes(Path.Combine(dir, n), b); data[Path.Combine(dir, n)] = b;
            }
            return dir;
        }

        static object Call(object o, string name, params object[] a) {
            // Invokes a private instance method of MainForm by name, unwrapping nothing, so
            // exceptions arrive as TargetInvocationException.
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a);
        }

        [Fact]
        public void Page_lock_and_UnlockFolderEntry_encrypt_and_restore_every_file() {
            Dictionary<string, byte[]> data; string dir = NewFolder(out data);
            try {
                using (var m = new MainForm()) {
                    var e = FolderLockCore.NewEntry(dir, "enc", "gizli-123");
                    FolderLockStore.Upsert(e);
                    // LockFolderEntry returns true on success, and the stored entry for the path
                    // changes to locked.
                    Assert.True((bool)Call(m, "LockFolderEntry", e, "gizli-123"));
                    Assert.Equal("locked", FolderLockStore.Load().Single(x => x.Path == dir).State);
                    Assert.All(data.Keys, f => Assert.False(File.Exists(f)));
                    var locked = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                    Assert.Equal(data.Count, locked.Length);
                    // Each file is replaced by one file with an .ezlock suffix, so cutting the
                    // suffix maps back to the original key, and the encrypted bytes must differ
                    // from the original ones.
                    Assert.All(locked, f => Assert.NotEqual(data[f.Substring(0, f.Length - ".ezlock".Length)], File.ReadAllBytes(f)));

                    Assert.True((bool)Call(m, "UnlockFolderEntry", e, "gizli-123"));
                    Assert.Equal("unlocked", FolderLockStore.Load().Single(x => x.Path == dir).State);
                    Assert.Equal(data.Count, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
                    // After unlocking, the file count and every byte match the originals,
                    // including the empty file.
                    Assert.All(data, kv => Assert.Equal(kv.Value, File.ReadAllBytes(kv.Key)));
                }
            } finally { FolderLockStore.Remove(dir); Directory.Delete(dir, true); }
        }

        [Fact]
        public void Wrong_password_is_refused_and_touches_nothing() {
            Dictionary<string, byte[]> data; string dir = NewFolder(out data);
            try {
                var e = FolderLockCore.NewEntry(dir, "enc", "dogru-sifre");
                // No stored field of the entry may hold the password as plain text.
                Assert.DoesNotContain("dogru-sifre", new[] { e.Path, e.Name, e.State, e.Salt, e.Check });
                Assert.True(FolderLockCore.VerifyPassword(e, "dogru-sifre"));
                Assert.False(FolderLockCore.VerifyPassword(e, "yanlis-sifre"));
                // The folder is encrypted first so that the decrypt below has real files to
                // refuse.
                Assert.True(FolderLockCore.EncryptFolder(e, "dogru-sifre", null, () => false).Complete);
                var before = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
                // A wrong password throws before any file changes, and the byte comparison that
                // follows confirms this.
                Assert.Throws<UnauthorizedAccessException>(() => FolderLockCore.DecryptFolder(e, "yanlis-sifre", null, () => false));
                Assert.All(before, kv => Assert.Equal(kv.Value, File.ReadAllBytes(kv.Key)));
            } finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Stopped_run_reports_files_left_failed_file_is_skipped_and_second_run_finishes() {
            Dictionary<string, byte[]> data; string dir = NewFolder(out data);
            try {
                var e = FolderLockCore.NewEntry(dir, "enc", "parola99");
                var seen = new List<int>(); int asked = 0;
                // The stop callback returns true from its third call onward; progress was reported
                // at 0, 1 and 2 done, so two of the five files were finished when the run stopped.
                var r = FolderLockCore.EncryptFolder(e, "parola99", (c, t, f) => { seen.Add(c); Assert.Equal(5, t); }, () => ++asked > 2);
                Assert.True(r.Cancelled); Assert.False(r.Complete);
                Assert.Equal(2, r.Done); Assert.Equal(5, r.Total);
                Assert.Equal(new[] { 0, 1, 2 }, seen);
                // The second run only finds the three files still in plain form, so both its total
                // and its done count are 3.
                r = FolderLockCore.EncryptFolder(e, "parola99", null, () => false);
                Assert.True(r.Complete); Assert.Equal(3, r.Done); Assert.Equal(3, r.Total);

                // A damaged file fails, the rest are decrypted; the damaged one stays for a later run.
                string bad = Path.Combine(dir, "b.bin.ezlock");
                // Five zero bytes replace one encrypted file, so decrypting that file fails.
                File.WriteAllBytes(bad, new byte[5]);
                r = FolderLockCore.DecryptFolder(e, "parola99", null, () => false);
                Assert.False(r.Complete); Assert.False(r.Cancelled);
                // One failure and four files done out of five gives a run that is neither complete
                // nor cancelled, and its single error names the file.
                Assert.Equal(1, r.Failed); Assert.Equal(4, r.Done); Assert.Equal(5, r.Total);
                Assert.Contains("b.bin.ezlock", r.Errors.Single());
                // The damaged file stays for a later run, and no partial b.bin is left behind.
                Assert.True(File.Exists(bad)); Assert.False(File.Exists(Path.Combine(dir, "b.bin")));
                Assert.All(data.Where(kv => !kv.Key.EndsWith("b.bin")), kv => Assert.Equal(kv.Value, File.ReadAllBytes(kv.Key)));
            } finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Validate_accepts_a_plain_folder_and_refuses_the_rest() {
            Dictionary<string, byte[]> data; string dir = NewFolder(out data);
            try {
                var list = new List<FolderLockEntry>();
                // Validate returns null for an acceptable folder and an error message otherwise.
                Assert.Null(FolderLockCore.Validate(dir, list));
                Assert.Equal("Klasör bulunamadı.", FolderLockCore.Validate(dir + "_yok", list));
                Assert.Equal("Sürücünün kökü kilitlenemez.", FolderLockCore.Validate(Path.GetPathRoot(dir), list));
                // The test's own base directory counts as a program folder.
                Assert.Equal("Sistem ve program klasörleri kilitlenemez.", FolderLockCore.Validate(AppDomain.CurrentDomain.BaseDirectory, list));
                list.Add(new FolderLockEntry { Path = dir });
                // A trailing separator still matches the listed path, so the duplicate is caught.
                Assert.Equal("Bu klasör zaten listede.", FolderLockCore.Validate(dir + Path.DirectorySeparatorChar, list));
                Assert.StartsWith("Listedeki bir klasörün içinde", FolderLockCore.Validate(Path.Combine(dir, "alt"), list));
                list[0].Path = Path.Combine(dir, "alt");
                // Nesting is refused both ways: a folder inside a listed one, and a folder that
                // contains a listed one.
                Assert.StartsWith("Listedeki bir klasörün içinde", FolderLockCore.Validate(dir, list));
            } finally { Directory.Delete(dir, true); }
        }
    }
}
