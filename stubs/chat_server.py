#!/usr/bin/env python3
"""Stand-in for the chat server (the central relay that ElmeZo's ChatClient talks to; the account
server gives clients its address as ChatUrl).

    python3 stubs/chat_server.py PORT ACCOUNT_SERVER_URL

Binds 127.0.0.1:PORT. Every request is a POST with a JSON body whose "phone" is the caller's own
number and the header "Authorization: Bearer <token>". The token is checked on every request
against the account server stand-in: GET ACCOUNT_SERVER_URL/api/me with the same header must answer
200 with the signed-in user as JSON ({"phone": ...}, also accepted inside "user"), and the caller's
phone must be that user's phone (digits only); otherwise 401.

  /poll   {[wait]}                  -> {"events": [...]}  waits up to 25 s (or "wait" s) for events
  /send   {to, name, text, mid, ts} -> {"status": "delivered" | "offline"}
  /nudge  {to, name}                -> {"status": ...}
  /photo  {to, name, png (base64)}  -> {"status": ...}

Events: {"type": "msg"|"nudge"|"photo", "from": phone, "name", ...the sent fields}. A number is
online while it polls (last poll started or ended under 30 s ago); events are held in memory only
for online numbers until their next poll, and nothing is kept after that or written to disk. A new
poll of a number ends its older one (a restarted client), so events never go to a dead connection.
"""
import json
import sys
import threading
import time
import urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ACCOUNT = sys.argv[2].rstrip("/") if len(sys.argv) > 2 else ""
ONLINE_S, POLL_S = 30, 25
cond = threading.Condition()
queues, seen, gen = {}, {}, {}


def digits(s):
    return "".join(c for c in str(s or "") if c.isdigit())


def phone_of(token):
    """Asks the account server who the token belongs to; None if it is not valid."""
    try:
        req = urllib.request.Request(ACCOUNT + "/api/me", headers={"Authorization": "Bearer " + token})
        with urllib.request.urlopen(req, timeout=10) as r:
            u = json.load(r)
    except Exception:
        return None
    return digits(u.get("phone")) or None


def online(phone):
    return time.time() - seen.get(phone, 0) < ONLINE_S


def push(to, ev):
    with cond:
        if not to or not online(to):
            return "offline"
        queues.setdefault(to, []).append(ev)
        cond.notify_all()
    return "delivered"


def poll(me, wait):
    end = time.time() + min(POLL_S, max(0.0, float(wait)))
    with cond:
        if not online(me):
            queues.pop(me, None)
        seen[me] = time.time()
        gen[me] = mine = gen.get(me, 0) + 1      # a newer poll of the same number replaces this one
        cond.notify_all()
        while not queues.get(me) and time.time() < end and gen[me] == mine:
            cond.wait(end - time.time())
        seen[me] = time.time()
        return queues.pop(me, []) if gen[me] == mine else []


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        try:
            self.wfile.write(data)
        except OSError:     # the client stopped (aborted poll)
            pass

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.reply(400, {"error": "bad json"})
        auth = self.headers.get("Authorization", "")
        me = phone_of(auth[7:]) if auth.startswith("Bearer ") else None
        if not me or me != digits(body.get("phone")):
            return self.reply(401, {"error": "unauthorized"})
        path = self.path.rstrip("/")
        if path == "/poll":
            return self.reply(200, {"events": poll(me, body.get("wait", POLL_S))})
        if path in ("/send", "/nudge", "/photo"):
            ev = {k: body[k] for k in ("name", "text", "mid", "ts", "png") if k in body}
            ev.update(type="msg" if path == "/send" else path[1:], **{"from": me})
            return self.reply(200, {"status": push(digits(body.get("to")), ev)})
        self.reply(404, {"error": "not found"})

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
