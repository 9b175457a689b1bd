/*
 * Folder lock core. An entry keeps only a salt and a check value for its password: PBKDF2 turns
 * password + salt into an AES-256 key, and the check is the SHA-256 of that key, so the password
 * itself is never stored. "enc" mode encrypts every file of the folder into <name>.ezlock (random
 * IV first, then AES-CBC data) and removes the original; decryption does the reverse. Each run
 * takes only the files still in the other state, so a stopped or partly failed run is finished
 * by running it again. "acl" mode adds (or removes) one deny rule for Everyone on the folder.
 * FolderLockStore keeps the entries of the current user in one JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace ElmeZo
{
    internal class FolderLockEntry
    {
        public string Path, Name, State = "unlocked", Salt, Check;   // State: locked / unlocked / partial
        public bool IsEnc;
    }

    internal class FolderOpResult
    {
        public int Done, Total;
        public bool Cancelled;
        public List<string> Errors = new List<string>();
        public int Failed { get { return Errors.Count; } }
        public bool Complete { get { return !Cancelled && Failed == 0; } }
        public void Add(string file, string error) { Errors.Add(file + " — " + error); }
    }

    internal static class FolderLockCore
    {
        const string Ext = ".ezlock";
        const FileSystemRights Denied = FileSystemRights.ReadData | FileSystemRights.ExecuteFile | FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles;

        /// <summary>A new entry for path whose salt and check value come from pw.</summary>
        public static FolderLockEntry NewEntry(string path, string mode, string pw)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            var e = new FolderLockEntry { Path = path, Name = System.IO.Path.GetFileName(path), IsEnc = mode == "enc", Salt = Convert.ToBase64String(salt) };
            e.Check = CheckOf(Key(e, pw));
            return e;
        }

        static byte[] Key(FolderLockEntry e, string pw)
        {
            using (var kdf = new Rfc2898DeriveBytes(pw ?? "", Convert.FromBase64String(e.Salt), 100000)) return kdf.GetBytes(32);
        }
        static string CheckOf(byte[] key) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(key)); }

        public static bool VerifyPassword(FolderLockEntry e, string pw)
        {
            return e != null && !string.IsNullOrEmpty(e.Salt) && CheckOf(Key(e, pw)) == e.Check;
        }

        static string Norm(string p) { return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/'); }

        /// <summary>null when path may be locked, otherwise the reason shown under the path box.</summary>
        public static string Validate(string path, List<FolderLockEntry> existing)
        {
            if (string.IsNullOrWhiteSpace(path)) return "Önce bir klasör seçin.";
            if (!Directory.Exists(path)) return "Klasör bulunamadı.";
            string p = Norm(path);
            if (p == Norm(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path)))) return "Sürücünün kökü kilitlenemez.";
            Func<string, string, bool> same = (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            Func<string, string, bool> under = (a, b) => a.StartsWith(b + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            Func<Environment.SpecialFolder[], IEnumerable<string>> dirs = fs => fs.Select(Environment.GetFolderPath).Where(d => d != "").Select(Norm);
            // Nothing in, at or around Windows, the program folders or this program; the profile folders themselves stay free.
            var sys = dirs(new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }).Concat(new[] { Norm(AppDomain.CurrentDomain.BaseDirectory) });
            var home = dirs(new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData });
            if (sys.Any(d => same(d, p) || under(p, d) || under(d, p)) || home.Any(d => same(d, p) || under(d, p))) return "Sistem ve program klasörleri kilitlenemez.";
            foreach (var e in existing ?? new List<FolderLockEntry>())
            {
                string q = Norm(e.Path);
                if (same(q, p)) return "Bu klasör zaten listede.";
                if (under(q, p) || under(p, q)) return "Listedeki bir klasörün içinde ya da onu içeriyor: " + e.Path;
            }
            return null;
        }

        public static FolderOpResult EncryptFolder(FolderLockEntry e, string pw, Action<int, int, string> prog, Func<bool> cancel)
        {
            return Run(e, pw, prog, cancel, true);
        }

        public static FolderOpResult DecryptFolder(FolderLockEntry e, string pw, Action<int, int, string> prog, Func<bool> cancel)
        {
            return Run(e, pw, prog, cancel, false);
        }

        // Works through the files still waiting (plain ones to encrypt, .ezlock ones to decrypt), one at
        // a time: the new file is written fully before the old one is deleted, and a failed file is
        // listed and left as it was.
        static FolderOpResult Run(FolderLockEntry e, string pw, Action<int, int, string> prog, Func<bool> cancel, bool enc)
        {
            byte[] key = Key(e, pw);
            if (CheckOf(key) != e.Check) throw new UnauthorizedAccessException("Şifre hatalı.");
            var files = Directory.GetFiles(e.Path, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(Ext, StringComparison.OrdinalIgnoreCase) != enc).ToList();
            var r = new FolderOpResult { Total = files.Count };
            if (prog != null) prog(0, r.Total, null);
            foreach (var f in files)
            {
                if (cancel != null && cancel()) { r.Cancelled = true; break; }
                string dst = enc ? f + Ext : f.Substring(0, f.Length - Ext.Length);
                bool made = false;
                try
                {
                    using (var aes = Aes.Create())
                    using (var src = File.OpenRead(f))
                    using (var outF = new FileStream(dst, FileMode.CreateNew))
                    {
                        made = true; aes.Key = key;
                        if (enc) outF.Write(aes.IV, 0, 16);
                        else { var iv = new byte[16]; if (src.Read(iv, 0, 16) != 16) throw new InvalidDataException("Dosya bozuk."); aes.IV = iv; }
                        using (var cs = new CryptoStream(outF, enc ? aes.CreateEncryptor() : aes.CreateDecryptor(), CryptoStreamMode.Write)) src.CopyTo(cs);
                    }
                    File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(f));
                    File.Delete(f);
                    r.Done++;
                }
                catch (Exception ex)
                {
                    // Our half-written (or not yet swapped) output goes; a file that was already there stays.
                    if (made) try { File.Delete(dst); } catch { }
                    r.Add(f, ex.Message);
                }
                if (prog != null) prog(r.Done + r.Failed, r.Total, f);
            }
            return r;
        }

        static FileSystemAccessRule DenyRule()
        {
            return new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), Denied,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Deny);
        }

        /// <summary>Adds the deny rule for Everyone (Windows ACL; throws PlatformNotSupported elsewhere).</summary>
        public static void AclLock(string path)
        {
            var sec = Directory.GetAccessControl(path);
            sec.AddAccessRule(DenyRule());
            Directory.SetAccessControl(path, sec);
        }

        public static void AclUnlock(string path)
        {
            var sec = Directory.GetAccessControl(path);
            sec.RemoveAccessRule(DenyRule());
            Directory.SetAccessControl(path, sec);
        }
    }

    internal static class FolderLockStore
    {
        static string FilePath { get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Settings.UserIniPath), "folderlocks.json"); } }

        public static List<FolderLockEntry> Load()
        {
            try { return new JavaScriptSerializer().Deserialize<List<FolderLockEntry>>(File.ReadAllText(FilePath)) ?? new List<FolderLockEntry>(); }
            catch { return new List<FolderLockEntry>(); }
        }

        static void Save(List<FolderLockEntry> list)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(list));
        }

        public static void Upsert(FolderLockEntry e)
        {
            var list = Load();
            int i = list.FindIndex(x => string.Equals(x.Path, e.Path, StringComparison.OrdinalIgnoreCase));
            if (i < 0) list.Add(e); else list[i] = e;
            Save(list);
        }

        public static void Remove(string path)
        {
            var list = Load();
            list.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            Save(list);
        }
    }
}
