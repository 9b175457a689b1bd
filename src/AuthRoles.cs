/*
 * Maps roles to Turkish display names and back; Parse accepts SuperAdmin by enum name or display
 * text, Yetkili also by its other enum name Admin, and anything unrecognised, null included, becomes Kullanici.
 */
namespace ElmeZo {
    static class AuthRoles {
        public static string Display(AuthRole r) {
            switch (r) { case AuthRole.SuperAdmin: return "Süper Admin"; case AuthRole.Yetkili: return "Yetkili"; default: return "Kullanıcı"; }
        }
        public static AuthRole Parse(string s) { if (s == "SuperAdmin" || s == "Süper Admin") return AuthRole.SuperAdmin; if (s == "Yetkili" || s == "Admin") return AuthRole.Yetkili; return AuthRole.Kullanici; }
    }
}
