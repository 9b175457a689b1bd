/*
 * Stores sign-in accounts as one Base64-wrapped, pipe-delimited registry value under the current
 * user and re-reads the whole list on every lookup. Because of that, each change follows the same
 * cycle: load, find by lower-cased e-mail, modify, save. Each save replaces every record.
 * Passwords are checked by rehashing with the stored salt, whose prefix chooses PBKDF2 or salted
 * SHA-256. Each account's Base32 secret feeds Totp, which makes and checks six-digit 30-second
 * codes, while approval notices sit as separate values that are read once and deleted and Mailer
 * sends codes and notices over SMTP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ElmeZo
{
    // Kullanıcı (e-posta hesabı, parolayla)
    class AuthUser
    {
        /// <summary>
        /// Hash and Salt hold what AuthStore.Hash and NewSalt produce, and Secret is the Base32 key
        /// that Totp.Code decodes.
        /// </summary>
        public string Email, Hash, Salt, Secret;
        public AuthRole Role;
        public bool Enabled = true;          // geriye dönük (Status Active ile aynı)
        public string Status = "Active";     // Active | Pending | Rejected
        public string FirstName = "", LastName = "";
        public string Phone = "", Gender = ""; // Cinsiyet: Erkek | Kadın | boş
        public bool Kvkk;
        /// <summary>
        /// ResetSecret clears this flag together with the secret, and MarkActivated sets it.
        /// </summary>
        public bool Activated;               // ilk 2FA kaydı (TOTP eşleştirmesi) yapıldı mı

        /// <summary>
        /// Both fields must agree, so a record with Status "Active" but Enabled false still fails
        /// Validate and counts as inactive.
        /// </summary>
        public bool IsActive { get { return Enabled && Status == "Active"; } }
        public string DisplayName
        {
            get
            {
                // Null parts become empty and Trim drops the joining space, so a blank first and
                // last name give "" and the e-mail is shown instead.
                string n = ((FirstName ?? "") + " " + (LastName ?? "")).Trim();
                return n.Length > 0 ? n : Email;
            }
        }
    }

    // Google Authenticator (TOTP, RFC 6238)
    static class Totp
    {
        /// <summary>
        /// The index of a character in this alphabet is its 5-bit value, used both for encoding and
        /// decoding.
        /// </summary>
        const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// The default of 20 random bytes is 160 bits, which encodes to exactly 32 Base32
        /// characters with no partial group.
        /// </summary>
        public static string NewSecret(int bytes = 20)
        {
            byte[] b = new byte[bytes];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return Base32Encode(b);
        }

        public static string Base32Encode(byte[] data)
        {
            var sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte d in data)
            {
                // Only the lowest 12 bits of buffer are ever read again, so high bits pushed out
                // of the int do no harm.
                buffer = (buffer << 8) | d;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    // Takes the top five unread bits; with bits at 3 after the shift, it reads
                    // bits 7..3 of the newest byte.
                    sb.Append(B32[(buffer >> bits) & 31]);
                }
            }
            // The last one to four bits are padded with zeros on the right and no '=' is added, so
            // a single byte encodes to two characters.
            if (bits > 0) sb.Append(B32[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        static byte[] Base32Decode(string s)
        {
            // Grouped, padded or lower-case input, such as the output of Pretty, is normalised
            // before decoding.
            s = (s ?? "").Trim().Replace(" ", "").Replace("=", "").ToUpperInvariant();
            int buffer = 0, bits = 0;
            var outBytes = new List<byte>();
            foreach (char ch in s)
            {
                int val = B32.IndexOf(ch);
                // Characters outside the alphabet are skipped rather than rejected.
                if (val < 0) continue;
                buffer = (buffer << 5) | val;
                bits += 5;
                // A byte is emitted once eight bits are collected, and leftover bits under eight
                // are dropped, which discards the zero padding that Base32Encode added.
                if (bits >= 8)
                {
                    bits -= 8;
                    outBytes.Add((byte)((buffer >> bits) & 255));
                }
            }
            return outBytes.ToArray();
        }

        static long UnixStep()
        {
            // Whole seconds since the Unix epoch are divided by 30 with integer division, so 59 s
            // gives step 1 and 60 s gives step 2.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30L;
        }

        public static string Code(string secret, long step)
        {
            byte[] key = Base32Decode(secret);
            // The step counter must be hashed as an 8-byte big-endian value, so it is reversed on
            // little-endian machines.
            byte[] msg = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(msg);
            using (var hmac = new HMACSHA1(key))
            {
                byte[] h = hmac.ComputeHash(msg);
                // The low nibble of the last HMAC byte (0–15) picks a 4-byte slice; with SHA-1's
                // 20 bytes, off+3 is at most 18 and stays in range.
                int off = h[h.Length - 1] & 0x0f;
                // Masking the first byte with 0x7f clears the sign bit, so code is a non-negative
                // 31-bit integer.
                int code = ((h[off] & 0x7f) << 24) | ((h[off + 1] & 0xff) << 16) | ((h[off + 2] & 0xff) << 8) | (h[off + 3] & 0xff);
                // Keeps the last six decimal digits, zero-padded, so a value ending in ...001234
                // gives "001234".
                return (code % 1000000).ToString("D6");
            }
        }

        public static bool Verify(string secret, string code, int window = 1)
        {
            if (string.IsNullOrEmpty(secret)) return false;
            // Non-digits are removed first, so "123 456" and "123-456" are both accepted as
            // 123456.
            code = new string((code ?? "").Where(char.IsDigit).ToArray());
            if (code.Length != 6) return false;
            long now = UnixStep();
            // With window 1, steps now-1, now and now+1 are tried, which allows roughly 30 seconds
            // of clock drift either way.
            for (long i = -window; i <= window; i++)
            {
                // An exception while computing one step is ignored and the next step is tried.
                try { if (Code(secret, now + i) == code) return true; }
                catch { }
            }
            return false;
        }

        // authenticator uygulamasına eklemek için URI (otpauth)
        public static string ProvisionUri(string issuer, string account, string secret)
        {
            // Issuer and account are escaped together, so the colon in the label becomes %3A,
            // while the Base32 secret is inserted as-is.
            return "otpauth://totp/" + Uri.EscapeDataString(issuer + ":" + account)
                 + "?secret=" + secret + "&issuer=" + Uri.EscapeDataString(issuer)
                 + "&algorithm=SHA1&digits=6&period=30";
        }

        /// <summary>
        /// Inserts a space every four characters, so a 32-character secret becomes eight groups
        /// that Base32Decode can read back unchanged.
        /// </summary>
        public static string Pretty(string secret)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < secret.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append(' ');
                sb.Append(secret[i]);
            }
            return sb.ToString();
        }
    }

    static class AuthStore
    {
        const string RegPath = @"Software\ElmeZo";
        const string ValName = "AuthUsers";
        const string NoticeKey = @"Software\ElmeZo\ApprovalNotice";
        const string Pbkdf2Prefix = "pbkdf2$";
        /// <summary>
        /// The iteration count is not stored with the hash, so changing it makes every existing
        /// pbkdf2 hash stop matching.
        /// </summary>
        const int Pbkdf2Iterations = 100000;

        // E-posta|Hash|Salt|Rol|Gizli|Aktif|Durum|Ad|Soyad|Telefon|Cinsiyet|KVKK|Aktivasyon
        public static List<AuthUser> Load()
        {
            // The list is declared outside the try, so a missing key or value gives an empty list,
            // and an exception returns the records parsed before it.
            var list = new List<AuthUser>();
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (k == null) return list;
                    string raw = k.GetValue(ValName) as string;
                    if (string.IsNullOrEmpty(raw)) return list;
                    // The value is Base64 of UTF-8 text with one record per line, and both \n and
                    // \r\n line endings are accepted.
                    string txt = Encoding.UTF8.GetString(Convert.FromBase64String(raw));
                    foreach (var line in txt.Replace("\r\n", "\n").Split('\n'))
                    {
                        if (line.Length == 0) continue;
                        var p = line.Split('|');
                        // Records with fewer than five fields are skipped, while shorter records
                        // that still have five or more fields get defaults for the missing
                        // trailing fields.
                        if (p.Length < 5) continue;
                        // With no Enabled field the account counts as enabled, and an empty or
                        // missing Status is derived from Enabled as "Active" or "Rejected".
                        bool en = p.Length < 6 || p[5] == "1";
                        var u = new AuthUser
                        {
                            Email = Unesc(p[0]), Hash = p[1], Salt = p[2],
                            Role = AuthRoles.Parse(p[3]), Secret = p[4],
                            Enabled = en, Status = p.Length >= 7 && p[6].Length > 0 ? p[6] : (en ? "Active" : "Rejected")
                        };
                        if (p.Length >= 8)  u.FirstName = Unesc(p[7]);
                        if (p.Length >= 9)  u.LastName = Unesc(p[8]);
                        if (p.Length >= 10) u.Phone = Unesc(p[9]);
                        if (p.Length >= 11) u.Gender = Unesc(p[10]);
                        if (p.Length >= 12) u.Kvkk = p[11] == "1";
                        if (p.Length >= 13) u.Activated = p[12] == "1";
                        list.Add(u);
                    }
                }
            }
            catch { }
            return list;
        }

        public static void Save(List<AuthUser> users)
        {
            try
            {
                // The field order written here must match the indexes Load reads.
                var sb = new StringBuilder();
                foreach (var u in users)
                {
                    // Hash, Salt and Secret are written without Esc, and Role is written with
                    // ToString and read back through AuthRoles.Parse.
                    sb.Append(Esc(u.Email)).Append('|').Append(u.Hash).Append('|').Append(u.Salt).Append('|')
                      .Append(u.Role.ToString()).Append('|').Append(u.Secret).Append('|')
                      .Append(u.Enabled ? "1" : "0").Append('|').Append(string.IsNullOrEmpty(u.Status) ? "Active" : u.Status).Append('|')
                      .Append(Esc(u.FirstName)).Append('|').Append(Esc(u.LastName)).Append('|')
                      .Append(Esc(u.Phone)).Append('|').Append(Esc(u.Gender)).Append('|')
                      .Append(u.Kvkk ? "1" : "0").Append('|').Append(u.Activated ? "1" : "0").Append('\n');
                }
                // CreateSubKey opens the key or creates it, and the whole value is replaced, so
                // the list passed in must be the full one from Load or other accounts are lost.
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                    k.SetValue(ValName, Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString())));
            }
            catch { }
        }

        /// <summary>
        /// Backslash is escaped first so an escaped pipe is not doubled, and line breaks are
        /// flattened because they split records; Unesc reverses in the opposite order, so "a|b\"
        /// becomes "a\pb\b" and then "a|b\" again.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\b").Replace("|", "\\p").Replace("\n", " ").Replace("\r", ""); }
        static string Unesc(string s) { return (s ?? "").Replace("\\p", "|").Replace("\\b", "\\"); }

        public static AuthUser Find(string email)
        {
            // Matching is case-insensitive after trimming the input, and the first record wins if
            // e-mails repeat.
            email = (email ?? "").Trim().ToLowerInvariant();
            return Load().FirstOrDefault(u => (u.Email ?? "").ToLowerInvariant() == email);
        }

        static string NewSalt()
        {
            byte[] b = new byte[16];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            // The prefix marks the salt so that Hash selects PBKDF2 for it.
            return Pbkdf2Prefix + Convert.ToBase64String(b);
        }

        public static string Hash(string pw, string salt)
        {
            if (salt != null && salt.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
            {
                // The random salt bytes are the Base64 text after the prefix.
                byte[] saltBytes = Convert.FromBase64String(salt.Substring(Pbkdf2Prefix.Length));
                // This derives a 32-byte key with 100000 iterations of Rfc2898DeriveBytes.
                using (var kdf = new Rfc2898DeriveBytes(pw ?? "", saltBytes, Pbkdf2Iterations))
                    return Convert.ToBase64String(kdf.GetBytes(32));
            }
            // Salts without the prefix, including null, use SHA-256 of salt + "::" + password, so
            // the stored salt alone decides the scheme.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "::" + (pw ?? ""))));
        }

        public static AuthUser Validate(string email, string pw)
        {
            var u = Find(email);
            // Pending, rejected and disabled accounts return null just like a wrong password, and
            // CheckPassword is the variant that ignores status.
            if (u == null || !u.IsActive) return null;               // askıda = giriş yok
            // The stored salt is reused, so equal Base64 strings mean the password matches.
            return Hash(pw, u.Salt) == u.Hash ? u : null;
        }

        // Aktif/askıda ayırt etmeden: doğru e-posta+şifre mi (hesap halen duruma göre)
        public static AuthUser CheckPassword(string email, string pw)
        {
            var u = Find(email);
            if (u == null) return null;
            return Hash(pw, u.Salt) == u.Hash ? u : null;
        }

        public static bool ChangePassword(string email, string oldPw, string newPw)
        {
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            if (u == null) return false;
            if (Hash(oldPw, u.Salt) != u.Hash) return false;
            // A fresh prefixed salt is always issued, so an account on the SHA-256 scheme moves to
            // PBKDF2 here.
            string s = NewSalt();
            u.Salt = s;
            u.Hash = Hash(newPw, s);
            Save(users);
            return true;
        }

        // eski çağrılar (admin ile ekleme vb.)
        public static AuthUser Upsert(string email, string pw, AuthRole role, string status)
        {
            // For an existing account, Register copies the draft's name, phone, gender and Kvkk,
            // so these are replaced with the draft's empty defaults.
            return Register(new AuthUser { Email = email, Role = role }, pw, status);
        }

        // tam (ad/soyad/tel/cinsiyet/KVKK) kaydı
        public static AuthUser Register(AuthUser draft, string pw, string status)
        {
            // Adds the draft when the e-mail is new, otherwise overwrites the matching account;
            // both paths get a new salt and hash and save the whole list.
            var users = Load();
            string email = (draft.Email ?? "").Trim();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == email.ToLowerInvariant());
            string s = NewSalt();
            if (u == null)
            {
                // The draft object itself is stored and returned, so later changes to it affect
                // the returned account, not the registry.
                draft.Email = email; draft.Salt = s; draft.Hash = Hash(pw, s);
                if (string.IsNullOrEmpty(draft.Secret)) draft.Secret = Totp.NewSecret();
                // Enabled mirrors status, so any status other than "Active" leaves the account
                // unable to sign in.
                draft.Status = status; draft.Enabled = (status == "Active");
                users.Add(draft);
                Save(users);
                return draft;
            }
            // An existing account keeps its Secret and Activated flag, and a secret is created
            // only if it is empty.
            u.Salt = s; u.Hash = Hash(pw, s); u.Role = draft.Role;
            u.FirstName = draft.FirstName; u.LastName = draft.LastName;
            u.Phone = draft.Phone; u.Gender = draft.Gender; u.Kvkk = draft.Kvkk;
            u.Status = status; u.Enabled = (status == "Active");
            if (string.IsNullOrEmpty(u.Secret)) u.Secret = Totp.NewSecret();
            Save(users);
            return u;
        }

        public static bool Approve(string email)
        {
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            if (u == null) return false;
            // Only the account fields change here, and the one-time notice is written separately
            // by MarkApprovalNotice.
            u.Status = "Active"; u.Enabled = true;
            Save(users);
            return true;
        }

        public static bool Reject(string email)
        {
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            if (u == null) return false;
            u.Status = "Rejected"; u.Enabled = false;
            Save(users);
            return true;
        }

        // Admin: yeni Google Authenticator gizli anahtarı (eski telefondan silindiyse)
        public static AuthUser ResetSecret(string email)
        {
            // The updated account is returned so the caller can show the new secret for pairing.
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            if (u == null) return null;
            u.Secret = Totp.NewSecret();
            u.Activated = false;         // yeni numara — ikinci telefon tekrar eşleştirsin
            Save(users);
            return u;
        }

        // Kullanıcı ilk 2FA kaydını (TOTP eşleştirmesini) yaptığında — admin bildirimi için
        public static void MarkActivated(string email)
        {
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            // The list is saved only when the flag actually changes from false to true.
            if (u != null && !u.Activated) { u.Activated = true; Save(users); }
        }

        public static List<AuthUser> Pending()
        {
            // The comparison is exact and case-sensitive, so only the literal "Pending" status is
            // counted.
            return Load().Where(u => u.Status == "Pending").ToList();
        }

        public static int PendingCount() { return Pending().Count; }

        public static bool SeedSuperAdmin(string email, string pw)
        {
            // Does nothing when the e-mail already exists, whatever that account's status or role.
            if (Find(email) != null) return false;
            Register(new AuthUser { Email = email, Role = AuthRole.SuperAdmin, FirstName = "Süper", LastName = "Admin", Kvkk = true }, pw, "Active");
            return true;
        }

        // — Telefon numarası (yalnız rakamlar, tekil) —
        public static string NormPhone(string p)
        {
            // char.IsDigit keeps only digits, so "+12 345" and "12345" normalise to the same
            // value.
            return new string((p ?? "").Where(char.IsDigit).ToArray());
        }
        public static bool PhoneInUse(string phone, string exceptEmail)
        {
            string ph = NormPhone(phone);
            // An empty phone never conflicts with another account.
            if (ph.Length == 0) return false;
            string ex = (exceptEmail ?? "").Trim().ToLowerInvariant();
            // exceptEmail leaves out the account being edited, so its own current number is not
            // reported as in use.
            return Load().Any(u => NormPhone(u.Phone) == ph && (u.Email ?? "").ToLowerInvariant() != ex);
        }
        public static AuthUser FindByPhone(string phone)
        {
            string ph = NormPhone(phone);
            if (ph.Length == 0) return null;
            // When several accounts share the digits, the first stored one is returned.
            return Load().FirstOrDefault(u => NormPhone(u.Phone) == ph);
        }

        // — Admin: kullanıcı sil / düzenle —
        public static bool Delete(string email)
        {
            var users = Load();
            int before = users.Count;
            // Every record with that e-mail is removed, duplicates included, and false means
            // nothing matched.
            users = users.Where(u => (u.Email ?? "").ToLowerInvariant() != (email ?? "").Trim().ToLowerInvariant()).ToList();
            if (users.Count == before) return false;
            Save(users);
            return true;
        }

        public static bool UpdateUser(string email, string firstName, string lastName, string phone, string gender, AuthRole role, string status)
        {
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            if (u == null) return false;
            // Values are stored as given; neither NormPhone nor PhoneInUse is applied here.
            u.FirstName = firstName; u.LastName = lastName; u.Phone = phone;
            u.Gender = gender; u.Role = role; u.Status = status;
            // As in Register, Enabled follows status, so any non-"Active" status blocks sign-in.
            u.Enabled = (status == "Active");
            Save(users);
            return true;
        }

        // Admin onayı olan kullanıcıya bildirim (bir kere gösterilir)
        public static void MarkApprovalNotice(string email)
        {
            try
            {
                // The value name is the trimmed, lower-cased e-mail and the data is local time as
                // "dd.MM.yyyy HH:mm", and a second approval overwrites the first.
                using (var k = Registry.CurrentUser.CreateSubKey(NoticeKey))
                    k.SetValue((email ?? "").Trim().ToLowerInvariant(), DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            }
            catch { }
        }
        // Varsa bildirimi al ve sil: e-posta => onay tarihi
        public static bool TakeApprovalNotice(string email, out string when)
        {
            // when stays empty whenever false is returned.
            when = "";
            string key = (email ?? "").Trim().ToLowerInvariant();
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(NoticeKey, true))
                {
                    if (k == null) return false;
                    string v = k.GetValue(key) as string;
                    if (v == null) return false;
                    when = v;
                    // The value is deleted after it is read, so each notice is returned only once.
                    k.DeleteValue(key, false);
                    return true;
                }
            }
            catch { return false; }
        }

        // kişisel profil düzenleme (rol/durum değişmez)
        public static bool UpdateProfile(string email, string firstName, string lastName, string phone)
        {
            var users = Load();
            var u = users.FirstOrDefault(x => (x.Email ?? "").ToLowerInvariant() == (email ?? "").Trim().ToLowerInvariant());
            if (u == null) return false;
            // Role, Status and Enabled are left untouched here.
            u.FirstName = firstName; u.LastName = lastName; u.Phone = phone;
            Save(users);
            return true;
        }

        // geriye dönük uyumluluk (eski çağrılar)
        public static int Count() { return Load().Count; }
        public static int ActiveCount() { return Load().Count(u => u.IsActive); }
        /// <summary>
        /// Bootstrap is needed when no account can sign in, even if pending or rejected accounts
        /// exist.
        /// </summary>
        public static bool NeedsBootstrap() { return ActiveCount() == 0; }
    }

    // giden e-posta (SMTP) — onay kodu ve bildirimler
    static class Mailer
    {
        // Gmail için: Host=smtp.gmail.com, Port=587, UseSsl=true, User = gönderen gmail, Pass = uygulama şifresi
        public static string Host = "smtp.gmail.com";
        public static int Port = 587;
        public static string User = "";
        public static string Pass = "";
        public static string From = "";           // boşsa User kullanılır (bazı sağlayıcılar gerektirir)
        public static bool UseSsl = true;
        public static string AdminEmail = "";
        public static string Issuer = "WELRETOR Security";

        /// <summary>
        /// Host, User and Pass are all required, while From is optional and falls back to User.
        /// </summary>
        public static bool Configured { get { return !string.IsNullOrEmpty(Host) && !string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Pass); } }

        public static bool Send(string to, string subject, string body, out string error)
        {
            error = "";
            // Failures never throw; they return false with a Turkish message in error.
            if (!Configured) { error = "SMTP ayarları eksik (gönderen hesap/şifre girilmemiş)."; return false; }
            if (string.IsNullOrEmpty(to)) { error = "Alıcı adresi boş."; return false; }
            try
            {
                using (var msg = new System.Net.Mail.MailMessage())
                {
                    // Issuer is used as the sender's display name.
                    msg.From = new System.Net.Mail.MailAddress(string.IsNullOrEmpty(From) ? User : From, Issuer);
                    // An address that cannot be parsed throws, which the catch below turns into
                    // the error text.
                    msg.To.Add(to);
                    msg.Subject = subject;
                    msg.Body = body;
                    msg.BodyEncoding = System.Text.Encoding.UTF8;
                    msg.SubjectEncoding = System.Text.Encoding.UTF8;
                    using (var sc = new System.Net.Mail.SmtpClient(Host, Port))
                    {
                        sc.EnableSsl = UseSsl;
                        sc.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                        sc.UseDefaultCredentials = false;
                        sc.Credentials = new System.Net.NetworkCredential(User, Pass);
                        // The timeout is in milliseconds, so sending gives up after 20 seconds.
                        sc.Timeout = 20000;
                        sc.Send(msg);
                    }
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public static string NewCode()
        {
            byte[] b = new byte[4];
            using (var r = System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(b);
            // Four random bytes are reduced to 0–999999 and zero-padded, so 42 becomes "000042".
            uint n = BitConverter.ToUInt32(b, 0) % 1000000;
            return n.ToString("D6");
        }
    }
}
