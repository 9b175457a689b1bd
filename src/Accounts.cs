/*
 * Accounts is the client of the central account server, with AuthStore as its offline cache. The
 * server address is the settings key accountserverurl; calls are HTTP POSTs of JSON to
 * <address>/<op> that always answer {"code": ...}. With no server set, or none reachable, the same
 * calls run on AuthStore and a LoginResult says Offline. Every call leaves its failure text in
 * LastError ("" on success); Message turns a code (ok, notfound, badpw, badcode, expired, pending,
 * locked, rejected, disabled, exists, phone, forbidden, offline) into that text. Signing in takes
 * two steps: Login checks the password and gets a challenge, Verify sends the six-digit code and
 * gets the session token; the account is then cached in AuthStore with the typed password, so the
 * next sign-in on this computer also works without the server. The first Super Admin is made
 * locally and moved to an empty server with Bootstrap. An ended server session ("expired" on a
 * token call) drops the token and calls SessionRevoked. Qr draws the authenticator QR code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Net.Codecrete.QrCodeGenerator;

namespace ElmeZo
{
    // User = Kullanici and Admin = Yetkili are the older names of the same roles.
    enum AuthRole { Kullanici, Yetkili, SuperAdmin, User = Kullanici, Admin = Yetkili }

    // Login's answer: Code "ok" means the password was right and Verify takes the code next.
    class LoginResult
    {
        /// <summary>
        /// Login leaves Code as the server's "code" field when the server answers; on the cache
        /// path it is one of notfound, badpw, pending, rejected, disabled or ok.
        /// </summary>
        public string Code = "";
        public AuthUser User;
        /// <summary>
        /// Offline is set only by Login's cache path. Verify then checks the code against the
        /// cached secret and does not call the server.
        /// </summary>
        public bool ServerEmpty, Offline;     // ServerEmpty: the server holds no active account yet
        public string ApprovedAt;             // "dd.MM.yyyy HH:mm" of an approval not yet shown, else null
        /// <summary>
        /// These carry state from Login to Verify. Challenge goes back to the server in the verify
        /// call. Password is what Verify writes into the AuthStore cache after a server sign-in.
        /// </summary>
        internal string Challenge, Password;
    }

    static class Accounts
    {
        /// <summary>
        /// The initializer runs once, when the class is first used. A later change to the setting
        /// reaches Call only if this public field is assigned again.
        /// </summary>
        public static string ServerUrl = new Settings().AccountServerUrl;
        /// <summary>
        /// Only a successful server Verify sets the token. Logout and an "expired" answer in
        /// Session clear it, and Online depends on it.
        /// </summary>
        public static string Token;
        /// <summary>
        /// ChatUrl is filled from the verify answer and emptied again by Logout.
        /// </summary>
        public static string ChatUrl = "";
        /// <summary>
        /// Session invokes this after it has already cleared Token and current, on whatever thread
        /// made the call.
        /// </summary>
        public static Action SessionRevoked;
        static string lastError = "";
        static AuthUser current;
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The setter turns null into "", so callers can test LastError.Length without a null
        /// check.
        /// </summary>
        public static string LastError { get { return lastError; } private set { lastError = value ?? ""; } }
        /// <summary>
        /// Online needs both a token and a server address. A cache sign-in never sets Token, so the
        /// admin and account calls after it run on AuthStore.
        /// </summary>
        public static bool Online { get { return !string.IsNullOrEmpty(Token) && ServerSet; } }
        static bool ServerSet { get { return !string.IsNullOrEmpty(ServerUrl); } }

        /// <summary>
        /// "ok" maps to "", so LastError = Message(code) empties it on success. Any other unknown
        /// code falls to default, so "xyz" gives "Sunucu hatası (xyz)." and a missing code gives
        /// "Sunucu hatası ().".
        /// </summary>
        public static string Message(string code)
        {
            switch (code)
            {
                case "ok": return "";
                case "notfound": return "Kullanıcı bulunamadı.";
                case "badpw": return "E-posta veya şifre hatalı.";
                case "badcode": return "Doğrulama kodu hatalı.";
                case "expired": return "Oturumun süresi doldu. Lütfen yeniden giriş yapın.";
                case "pending": return "Hesabınız yetkili onayı bekliyor.";
                case "locked": return "Çok fazla yanlış deneme. 15 dakika bekleyip tekrar deneyin.";
                case "rejected": return "Kullanıcı talebiniz reddedildi.";
                case "disabled": return "Hesabınız devre dışı.";
                case "exists": return "Bu e-posta ile kayıtlı bir kullanıcı zaten var.";
                case "phone": return "Bu GSM numarası başka bir hesapta kayıtlı.";
                case "forbidden": return "Bu işlem için yetkiniz yok.";
                case "offline": return "Sunucuya bağlanılamadı.";
                default: return "Sunucu hatası (" + code + ").";
            }
        }

        // ---------- giriş (iki adım) ----------
        public static LoginResult Login(string email, string pw)
        {
            // Clearing LastError first means a stale failure text never survives into this call's
            // result.
            LastError = "";
            email = (email ?? "").Trim();
            // Call returns null on any network or parse failure, so "no server set" and "server
            // unreachable" both drop into the cache branch below.
            var r = ServerSet ? Call("login", new Dictionary<string, object> { { "email", email }, { "password", pw ?? "" } }) : null;
            LoginResult lr;
            if (r != null)
            {
                // JSON booleans come back boxed, so "as bool? == true" makes a missing or
                // non-boolean serverEmpty false. An empty approvedAt becomes null, the field's
                // "nothing to show" value.
                lr = new LoginResult { Code = Str(r, "code"), User = ToUser(Get(r, "user")), ServerEmpty = Get(r, "serverEmpty") as bool? == true,
                    ApprovedAt = Str(r, "approvedAt").Length > 0 ? Str(r, "approvedAt") : null, Challenge = Str(r, "challenge"), Password = pw };
            }
            else
            {
                // Çevrimdışı: bu bilgisayardaki önbellek (şifre önce, durum sonra denetlenir)
                lr = new LoginResult { Offline = true, Password = pw };
                // Checks run in order: the account must exist, then the password must match, then
                // the status must allow sign-in. A wrong password on a pending account gives
                // badpw, not pending. Pending maps to pending, Rejected to rejected, and any other
                // inactive status to disabled.
                AuthUser u = AuthStore.Find(email);
                string when;
                if (u == null) lr.Code = "notfound";
                else if (AuthStore.CheckPassword(email, pw) == null) lr.Code = "badpw";
                else if (!u.IsActive) lr.Code = u.Status == "Pending" ? "pending" : u.Status == "Rejected" ? "rejected" : "disabled";
                else { lr.Code = "ok"; lr.User = u; if (AuthStore.TakeApprovalNotice(email, out when)) lr.ApprovedAt = when; }
            }
            // notfound is the one failure that leaves LastError empty, so callers see it only
            // through Code.
            if (lr.Code != "ok" && lr.Code != "notfound") LastError = Message(lr.Code);
            return lr;
        }

        /// <summary>
        /// A null LoginResult or one without a user is answered as "expired", so Verify must follow
        /// a Login whose Code was ok.
        /// </summary>
        public static AuthUser Verify(LoginResult lr, string code, out bool first)
        {
            first = false; LastError = "";
            if (lr == null || lr.User == null) { LastError = Message("expired"); return null; }
            if (lr.Offline)
            {
                AuthUser u = AuthStore.Find(lr.User.Email);
                if (u == null || !Totp.Verify(u.Secret, code)) { LastError = Message("badcode"); return null; }
                // first is true only for the first correct code on an account whose Activated flag
                // is false. MarkActivated stores the flag, so later sign-ins give false.
                first = !u.Activated;
                if (first) { AuthStore.MarkActivated(u.Email); u.Activated = true; }
                return current = u;
            }
            // The challenge from the server's login answer ties this code to that password check.
            // A null code is sent as "".
            var r = Call("verify", new Dictionary<string, object> { { "challenge", lr.Challenge }, { "code", code ?? "" } });
            if (r == null) { LastError = Message("offline"); return null; }
            if (Str(r, "code") != "ok") { LastError = Message(Str(r, "code")); return null; }
            // Only a successful server verify sets Token.
            Token = Str(r, "token"); ChatUrl = Str(r, "chatUrl");
            first = Get(r, "first") as bool? == true;
            // Önbellek: hesabın yeni bir kopyası bu şifreyle yeniden yazılır (gizli anahtar sunucudaki olur)
            AuthStore.Delete(lr.User.Email);
            AuthUser cached = ToUser(Get(r, "user"));
            AuthStore.Register(cached, lr.Password, cached.Status);
            // The user is parsed a second time, so current and the cached copy are separate
            // objects.
            return current = ToUser(Get(r, "user"));
        }

        /// <summary>
        /// The server is told only when Online, and the answer to that call is ignored. Local
        /// sign-in state is cleared in every case.
        /// </summary>
        public static void Logout()
        {
            if (Online) Call("logout", new Dictionary<string, object> { { "token", Token } });
            Token = null; current = null; ChatUrl = "";
        }

        /// <summary>
        /// Returns "" when nobody is signed in.
        /// </summary>
        public static string CurrentUserName() { return current != null ? current.DisplayName : ""; }

        public static string PublicIp()
        {
            // PublicIp gives "" both when no server is set and when the server cannot be reached.
            var r = ServerSet ? Call("ip", new Dictionary<string, object>()) : null;
            return r == null ? "" : Str(r, "ip");
        }

        // ---------- kayıt ----------
        public static AuthUser Register(AuthUser draft, string pw)
        {
            // The Super Admin check comes before the server call, so while
            // AuthStore.NeedsBootstrap holds, that account is created locally as Active even when
            // a server is set.
            LastError = "";
            // İlk Süper Admin bu bilgisayarda açılır; boş sunucuya Bootstrap ile taşınır.
            if (draft.Role == AuthRole.SuperAdmin && AuthStore.NeedsBootstrap()) return AuthStore.Register(draft, pw, "Active");
            var r = ServerSet ? Call("register", UserDict(draft, pw)) : null;
            // When the server answers, its result is final. A server-created user is not cached
            // here; caching happens at its first server Verify.
            if (r != null)
            {
                if (Str(r, "code") != "ok") { LastError = Message(Str(r, "code")); return null; }
                return ToUser(Get(r, "user"));
            }
            // The offline fallback applies the duplicate e-mail and phone checks itself, then
            // stores the account as Pending.
            string err = LocalCreateError(draft);
            if (err != null) { LastError = Message(err); return null; }
            return AuthStore.Register(draft, pw, "Pending");
        }

        /// <summary>
        /// Bootstrap sends the local account plus the trimmed code under "bootstrap". There is no
        /// ServerSet check, so with no address Call fails and the offline text is left in
        /// LastError.
        /// </summary>
        public static bool Bootstrap(string code, AuthUser local, string pw)
        {
            LastError = "";
            var d = UserDict(local, pw);
            d["bootstrap"] = (code ?? "").Trim();
            var r = Call("bootstrap", d);
            if (r == null) { LastError = Message("offline"); return false; }
            if (Str(r, "code") != "ok") { LastError = Message(Str(r, "code")); return false; }
            return true;
        }

        // ---------- kendi hesabı ----------
        public static AuthUser ResetSecret(string email, string pw)
        {
            LastError = "";
            if (Online)
            {
                // Session adds the token and handles offline, failure and expired answers, leaving
                // LastError set whenever it returns null.
                var r = Session("resetsecret", new Dictionary<string, object> { { "email", email }, { "password", pw } });
                if (r == null) return null;
                AuthUser u = ToUser(Get(r, "user"));
                // Only Secret and Activated are copied into the cached entry, which is matched by
                // e-mail ignoring case. Its password and other fields stay as they were.
                var all = AuthStore.Load();
                var c = all.FirstOrDefault(x => string.Equals(x.Email, u.Email, StringComparison.OrdinalIgnoreCase));
                if (c != null) { c.Secret = u.Secret; c.Activated = u.Activated; AuthStore.Save(all); }
                return u;
            }
            // The cache path checks existence before the password, so the two failures get
            // different texts.
            if (AuthStore.Find(email) == null) { LastError = Message("notfound"); return null; }
            if (AuthStore.CheckPassword(email, pw) == null) { LastError = Message("badpw"); return null; }
            return AuthStore.ResetSecret(email);
        }

        public static bool ChangePassword(string email, string oldPw, string newPw)
        {
            LastError = "";
            if (Online)
            {
                // The server decides. The cache is then changed with the same old and new
                // passwords, and its result is ignored, so a cache out of step does not fail the
                // call.
                if (Session("password", new Dictionary<string, object> { { "email", email }, { "password", oldPw }, { "newPassword", newPw } }) == null) return false;
                AuthStore.ChangePassword(email, oldPw, newPw);
                return true;
            }
            if (AuthStore.ChangePassword(email, oldPw, newPw)) return true;
            // A false from AuthStore is split here into notfound when the e-mail is not cached,
            // and badpw otherwise.
            LastError = Message(AuthStore.Find(email) == null ? "notfound" : "badpw");
            return false;
        }

        public static bool UpdateProfile(string firstName, string lastName, string phone)
        {
            LastError = "";
            // Profile changes have no offline path and need a server session.
            if (!Online) { LastError = Message("offline"); return false; }
            if (Session("profile", new Dictionary<string, object> { { "firstName", firstName }, { "lastName", lastName }, { "phone", phone } }) == null) return false;
            // The in-memory user and the cache are updated only after the server accepted the
            // change, and only when a signed-in user is known.
            if (current != null)
            {
                current.FirstName = firstName; current.LastName = lastName; current.Phone = phone;
                AuthStore.UpdateProfile(current.Email, firstName, lastName, phone);
            }
            return true;
        }

        // ---------- yönetim (Süper Admin) ----------
        public static List<AuthUser> List()
        {
            LastError = "";
            // Offline, the whole local cache is the list. Online, a failed call returns null, and
            // an answer with no users array gives an empty list.
            if (!Online) return AuthStore.Load();
            var r = Session("admin/users", new Dictionary<string, object>());
            if (r == null) return null;
            // Entries that are not JSON objects become null items, because ToUser returns null for
            // them.
            return (Get(r, "users") as IEnumerable ?? new object[0]).Cast<object>().Select(ToUser).ToList();
        }

        public static bool AdminCreate(AuthUser u, string pw, string status)
        {
            LastError = "";
            if (Online)
            {
                var d = UserDict(u, pw);
                // The given status replaces the user's own status that UserDict put under the same
                // key.
                d["status"] = status;
                return Session("admin/create", d) != null;
            }
            string err = LocalCreateError(u);
            if (err != null) { LastError = Message(err); return false; }
            AuthStore.Register(u, pw, status);
            return true;
        }

        public static bool AdminUpdate(string email, string firstName, string lastName, string phone, string gender, AuthRole role, string status)
        {
            LastError = "";
            if (Online)
                return Session("admin/update", new Dictionary<string, object> { { "email", email }, { "firstName", firstName }, { "lastName", lastName },
                    { "phone", phone }, { "gender", gender }, { "role", role.ToString() }, { "status", status } }) != null;
            // Local turns a false from AuthStore into the notfound text.
            return Local(AuthStore.UpdateUser(email, firstName, lastName, phone, gender, role, status));
        }

        public static bool Approve(string email)
        {
            LastError = "";
            if (Online) return Session("admin/approve", new Dictionary<string, object> { { "email", email } }) != null;
            // An offline approval also records a notice, which a later offline Login of that
            // e-mail reports through ApprovedAt. Online approvals leave this to the server.
            if (!Local(AuthStore.Approve(email))) return false;
            AuthStore.MarkApprovalNotice(email);
            return true;
        }

        public static bool Reject(string email)
        {
            LastError = "";
            if (Online) return Session("admin/reject", new Dictionary<string, object> { { "email", email } }) != null;
            return Local(AuthStore.Reject(email));
        }

        public static bool Delete(string email)
        {
            LastError = "";
            if (Online) return Session("admin/delete", new Dictionary<string, object> { { "email", email } }) != null;
            return Local(AuthStore.Delete(email));
        }

        // ---------- yardımcılar ----------
        static bool Local(bool ok) { if (!ok) LastError = Message("notfound"); return ok; }

        /// <summary>
        /// Returns null when neither the e-mail nor the phone is taken. An existing e-mail gives
        /// "pending" if that account still waits for approval and "exists" otherwise.
        /// </summary>
        static string LocalCreateError(AuthUser u)
        {
            AuthUser old = AuthStore.Find(u.Email);
            if (old != null) return old.Status == "Pending" ? "pending" : "exists";
            return AuthStore.PhoneInUse(u.Phone, u.Email) ? "phone" : null;
        }

        // Oturumlu çağrı: başarısızsa null ve LastError; "expired" oturumu bitirir ve SessionRevoked'u çağırır.
        static Dictionary<string, object> Session(string op, Dictionary<string, object> body)
        {
            // The token is written into the caller's dictionary, so the body object is changed.
            body["token"] = Token;
            var r = Call(op, body);
            if (r == null) { LastError = Message("offline"); return null; }
            string code = Str(r, "code");
            if (code == "ok") return r;
            LastError = Message(code);
            // After "expired", Online is false, so later account calls fall back to AuthStore
            // until the next Verify.
            if (code == "expired") { Token = null; current = null; if (SessionRevoked != null) SessionRevoked(); }
            return null;
        }

        // null = sunucuya ulaşılamadı (ağ hatası, zaman aşımı veya JSON olmayan yanıt)
        static Dictionary<string, object> Call(string op, Dictionary<string, object> body)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ServerUrl.TrimEnd('/') + "/" + op);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // Timeout is 8000 ms, so an unreachable server turns into the offline path after
                // at most about 8 seconds per request.
                req.Timeout = 8000;
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(body));
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                // GetResponse throws on HTTP error statuses, so a 500 answer is treated like no
                // server. A JSON answer that is not an object becomes null through the "as" cast.
                using (WebResponse resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Json.DeserializeObject(rd.ReadToEnd()) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null for a null dictionary or a missing key, so chained lookups on a missing
        /// "user" do not throw.
        /// </summary>
        static object Get(Dictionary<string, object> d, string key) { object v; return d != null && d.TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Convert.ToString gives "" for null and the text form otherwise, so a boolean true reads
        /// as "True".
        /// </summary>
        static string Str(Dictionary<string, object> d, string key) { return Convert.ToString(Get(d, key)) ?? ""; }

        /// <summary>
        /// The e-mail is trimmed, a null password or secret is sent as "", and the role goes as its
        /// enum name.
        /// </summary>
        static Dictionary<string, object> UserDict(AuthUser u, string pw)
        {
            return new Dictionary<string, object> {
                { "email", (u.Email ?? "").Trim() }, { "password", pw ?? "" }, { "role", u.Role.ToString() }, { "status", u.Status },
                { "firstName", u.FirstName }, { "lastName", u.LastName }, { "phone", u.Phone }, { "gender", u.Gender },
                { "kvkk", u.Kvkk }, { "secret", u.Secret ?? "" }, { "activated", u.Activated } };
        }

        /// <summary>
        /// Returns null for anything that is not a JSON object. Missing strings become "", and
        /// Enabled is true only for status "Active".
        /// </summary>
        static AuthUser ToUser(object o)
        {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            string status = Str(d, "status");
            return new AuthUser {
                Email = Str(d, "email"), Secret = Str(d, "secret"), Role = AuthRoles.Parse(Str(d, "role")), Status = status, Enabled = status == "Active",
                FirstName = Str(d, "firstName"), LastName = Str(d, "lastName"), Phone = Str(d, "phone"), Gender = Str(d, "gender"),
                Kvkk = Get(d, "kvkk") as bool? == true, Activated = Get(d, "activated") as bool? == true };
        }
    }

    // Authenticator kurulumu için QR kodu (Net.Codecrete.QrCodeGenerator)
    static class Qr
    {
        /// <summary>Each module is scale × scale pixels, with border modules of light colour around.</summary>
        public static Bitmap Render(string text, int scale, int border, Color dark, Color light)
        {
            // Medium error correction. qr.Size is the module count of one side of the symbol.
            QrCode qr = QrCode.EncodeText(text, QrCode.Ecc.Medium);
            // For example, 25 modules with border 4 and scale 8 give (25 + 2·4)·8 = 264 pixels on
            // each side.
            int n = (qr.Size + 2 * border) * scale;
            var bmp = new Bitmap(n, n);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var b = new SolidBrush(dark))
            {
                // The whole bitmap is first filled light, so only dark modules are drawn, and the
                // border is left light.
                g.Clear(light);
                for (int y = 0; y < qr.Size; y++)
                    for (int x = 0; x < qr.Size; x++)
                        if (qr.GetModule(x, y)) g.FillRectangle(b, (x + border) * scale, (y + border) * scale, scale, scale);
            }
            // The caller receives the bitmap and is responsible for disposing it.
            return bmp;
        }
    }
}
