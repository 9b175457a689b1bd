#!/usr/bin/env python3
"""Stand-in for the central account server that ElmeZo's Accounts class talks to.

    python3 stubs/account_server.py PORT DATA_DIR [CHAT_URL]

Binds 127.0.0.1:PORT; settings key accountserverurl = http://127.0.0.1:PORT. Users (salted PBKDF2
hashes, TOTP secrets, role, status, names, phone) are kept in DATA_DIR/users.json. While no account
is active, a one-time setup code sits in DATA_DIR/bootstrap.txt for /bootstrap. CHAT_URL is handed
to signed-in clients as their chat server address.

Every call is a POST of a JSON object that answers 200 with {"code": ...}; "ok" or one of notfound,
badpw, badcode, expired, pending, rejected, disabled, locked, exists, phone, forbidden, bad.
Five wrong passwords or codes lock the e-mail for 15 minutes. Calls marked * take "token".
  /login      {email, password}         -> challenge, user (secret only before first pairing),
                                            approvedAt (once, after an approval), serverEmpty
  /verify     {challenge, code}         -> token, user, first (first pairing), chatUrl
  /logout *   {}                        /ip {} -> ip (the caller's address)
  /register   {user fields, password}   -> user (status Pending, with its secret)
  /bootstrap  {bootstrap, user fields, password, secret, activated}  first Super Admin, active
  /resetsecret * {email, password}      -> user with a new secret     /password * {email, password, newPassword}
  /profile *  {firstName, lastName, phone}
  /admin/users * -> users   /admin/create * {user fields, password, status}
  /admin/update * {email, firstName, lastName, phone, gender, role, status}
  /admin/approve * {email}  /admin/reject * {email}  /admin/delete * {email}   (Super Admin only)
User fields: email, role (SuperAdmin | Yetkili/Admin | Kullanici/User), status (Active | Pending |
Rejected), firstName, lastName, phone, gender, kvkk, secret, activated.

For the chat server: GET /api/me with "Authorization: Bearer <token>" answers 200
{"code": "ok", "email", "phone" (digits only), "name"} for a live session token, else 401.
Session tokens live 12 hours, in memory only.
"""
import base64, hashlib, hmac, json, os, secrets, struct, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1])
DATA = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else "data")
CHAT_URL = sys.argv[3] if len(sys.argv) > 3 else ""
USERS = os.path.join(DATA, "users.json")
BOOT = os.path.join(DATA, "bootstrap.txt")
TOKEN_S, CHALLENGE_S, LOCK_S, MAX_FAILS = 12 * 3600, 300, 900, 5
lock = threading.Lock()
tokens, challenges, fails = {}, {}, {}      # token -> (email, until); id -> (email, until); email -> [count, until]


def load():
    try:
        with open(USERS, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return []


def save(users):
    tmp = USERS + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(users, f, ensure_ascii=False, indent=1)
    os.replace(tmp, USERS)
    ensure_bootstrap(users)


def ensure_bootstrap(users):
    if any(u["status"] == "Active" for u in users):
        if os.path.exists(BOOT):
            os.remove(BOOT)
    elif not os.path.exists(BOOT):
        with open(BOOT, "w") as f:
            f.write("%08d\n" % secrets.randbelow(10 ** 8))


def pw_hash(pw, salt):
    return hashlib.pbkdf2_hmac("sha256", pw.encode("utf-8"), bytes.fromhex(salt), 100000).hex()


def new_secret():
    return base64.b32encode(secrets.token_bytes(20)).decode()


def totp_ok(secret, code):
    code = "".join(c for c in str(code) if c.isdigit())
    if not secret or len(code) != 6:
        return False
    key = base64.b32decode(secret.upper() + "=" * (-len(secret) % 8))
    step = int(time.time()) // 30
    for s in (step - 1, step, step + 1):
        h = hmac.new(key, struct.pack(">Q", s), hashlib.sha1).digest()
        o = h[-1] & 15
        if "%06d" % ((struct.unpack(">I", h[o:o + 4])[0] & 0x7FFFFFFF) % 1000000) == code:
            return True
    return False


def digits(p):
    return "".join(c for c in (p or "") if c.isdigit())


def find(users, email):
    e = (email or "").strip().lower()
    return next((u for u in users if u["email"].lower() == e), None)


def phone_taken(users, phone, email):
    p = digits(phone)
    return bool(p) and any(digits(u.get("phone")) == p and u["email"].lower() != (email or "").strip().lower() for u in users)


def public(u, secret=True):
    keys = ["email", "role", "status", "firstName", "lastName", "phone", "gender", "kvkk", "activated"]
    d = {k: u.get(k, "") for k in keys}
    if secret:
        d["secret"] = u["secret"]
    return d


def make_user(b, status, secret=None):
    salt = secrets.token_hex(16)
    return {"email": (b.get("email") or "").strip(), "salt": salt, "hash": pw_hash(b.get("password") or "", salt),
            "secret": secret or new_secret(), "role": b.get("role") or "Kullanici", "status": status,
            "firstName": b.get("firstName") or "", "lastName": b.get("lastName") or "", "phone": b.get("phone") or "",
            "gender": b.get("gender") or "", "kvkk": bool(b.get("kvkk")), "activated": False, "approvedAt": ""}


def locked(email):
    f = fails.get(email.lower())
    return f is not None and f[1] > time.time()


def failed(email):
    f = fails.setdefault(email.lower(), [0, 0])
    f[0] += 1
    if f[0] >= MAX_FAILS:
        fails[email.lower()] = [0, time.time() + LOCK_S]
        return "locked"
    return None


def session(b):
    t = tokens.get(b.get("token") or "")
    if not t or t[1] < time.time():
        tokens.pop(b.get("token") or "", None)
        return None
    return t[0]


def handle(op, b, client_ip):
    users = load()
    if op == "ip":
        return {"code": "ok", "ip": client_ip}
    if op == "login":
        email = (b.get("email") or "").strip()
        u = find(users, email)
        if u is None:
            return {"code": "notfound", "serverEmpty": not any(x["status"] == "Active" for x in users)}
        if locked(email):
            return {"code": "locked"}
        if pw_hash(b.get("password") or "", u["salt"]) != u["hash"]:
            return {"code": failed(email) or "badpw"}
        if u["status"] != "Active":
            return {"code": {"Pending": "pending", "Rejected": "rejected"}.get(u["status"], "disabled")}
        cid = secrets.token_hex(16)
        challenges[cid] = (u["email"], time.time() + CHALLENGE_S)
        r = {"code": "ok", "challenge": cid, "user": public(u, not u["activated"]), "approvedAt": u.get("approvedAt", "")}
        if u.get("approvedAt"):
            u["approvedAt"] = ""
            save(users)
        return r
    if op == "verify":
        c = challenges.get(b.get("challenge") or "")
        if not c or c[1] < time.time():
            return {"code": "expired"}
        u = find(users, c[0])
        if u is None:
            return {"code": "expired"}
        if locked(u["email"]):
            return {"code": "locked"}
        if not totp_ok(u["secret"], b.get("code")):
            return {"code": failed(u["email"]) or "badcode"}
        challenges.pop(b["challenge"], None)
        fails.pop(u["email"].lower(), None)
        first = not u["activated"]
        if first:
            u["activated"] = True
            save(users)
        tok = secrets.token_hex(24)
        tokens[tok] = (u["email"], time.time() + TOKEN_S)
        return {"code": "ok", "token": tok, "user": public(u), "first": first, "chatUrl": CHAT_URL}
    if op == "register":
        if not (b.get("email") or "").strip():
            return {"code": "bad"}
        old = find(users, b.get("email"))
        if old is not None:
            return {"code": "pending" if old["status"] == "Pending" else "exists"}
        if phone_taken(users, b.get("phone"), b.get("email")):
            return {"code": "phone"}
        u = make_user(b, "Pending")
        users.append(u)
        save(users)
        return {"code": "ok", "user": public(u)}
    if op == "bootstrap":
        if any(x["status"] == "Active" for x in users):
            return {"code": "exists"}
        try:
            with open(BOOT) as f:
                want = f.read().strip()
        except OSError:
            want = ""
        if not want or (b.get("bootstrap") or "").strip() != want:
            return {"code": "badcode"}
        users = [x for x in users if x["email"].lower() != (b.get("email") or "").strip().lower()]
        u = make_user(dict(b, role="SuperAdmin"), "Active", b.get("secret") or None)
        u["activated"] = bool(b.get("activated"))
        users.append(u)
        save(users)
        return {"code": "ok"}

    # ---- oturumlu çağrılar ----
    me_email = session(b)
    if op == "logout":
        tokens.pop(b.get("token") or "", None)
        return {"code": "ok"}
    me = find(users, me_email) if me_email else None
    if me is None:
        return {"code": "expired"}
    if op in ("resetsecret", "password"):
        if (b.get("email") or "").strip().lower() != me["email"].lower():
            return {"code": "forbidden"}
        if pw_hash(b.get("password") or "", me["salt"]) != me["hash"]:
            return {"code": "badpw"}
        if op == "resetsecret":
            me["secret"], me["activated"] = new_secret(), False
        else:
            me["salt"] = secrets.token_hex(16)
            me["hash"] = pw_hash(b.get("newPassword") or "", me["salt"])
        save(users)
        return {"code": "ok", "user": public(me)}
    if op == "profile":
        if phone_taken(users, b.get("phone"), me["email"]):
            return {"code": "phone"}
        for k in ("firstName", "lastName", "phone"):
            me[k] = b.get(k) or ""
        save(users)
        return {"code": "ok", "user": public(me)}
    if not op.startswith("admin/"):
        return {"code": "bad"}
    if me["role"] != "SuperAdmin":
        return {"code": "forbidden"}
    if op == "admin/users":
        return {"code": "ok", "users": [public(u, False) for u in users]}
    if op == "admin/create":
        if find(users, b.get("email")) is not None:
            return {"code": "exists"}
        if phone_taken(users, b.get("phone"), b.get("email")):
            return {"code": "phone"}
        users.append(make_user(b, b.get("status") or "Active"))
        save(users)
        return {"code": "ok"}
    u = find(users, b.get("email"))
    if u is None:
        return {"code": "notfound"}
    if op == "admin/update":
        for k in ("firstName", "lastName", "phone", "gender", "role", "status"):
            u[k] = b.get(k) or ""
    elif op == "admin/approve":
        u["status"], u["approvedAt"] = "Active", time.strftime("%d.%m.%Y %H:%M")
    elif op == "admin/reject":
        u["status"] = "Rejected"
    elif op == "admin/delete":
        users.remove(u)
    else:
        return {"code": "bad"}
    save(users)
    return {"code": "ok"}


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            n = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(n) or b"{}") if n else {}
        except ValueError:
            return self.reply(400, {"code": "bad"})
        with lock:
            self.reply(200, handle(self.path.strip("/"), body if isinstance(body, dict) else {}, self.client_address[0]))

    def do_GET(self):
        if self.path.rstrip("/") != "/api/me":
            return self.reply(404, {"code": "bad"})
        auth = self.headers.get("Authorization") or ""
        with lock:
            email = session({"token": auth[7:].strip() if auth.startswith("Bearer ") else ""})
            u = find(load(), email) if email else None
        if u is None:
            return self.reply(401, {"code": "expired"})
        name = (u["firstName"] + " " + u["lastName"]).strip() or u["email"]
        self.reply(200, {"code": "ok", "email": u["email"], "phone": digits(u["phone"]), "name": name})

    def log_message(self, *a):
        pass


if __name__ == "__main__":
    os.makedirs(DATA, exist_ok=True)
    ensure_bootstrap(load())
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
