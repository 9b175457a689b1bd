#!/usr/bin/env python3
"""Stand-in for the SMTP server that Mailer (System.Net.Mail.SmtpClient) sends through.

    python3 stubs/smtp_server.py PORT OUT_DIR

Binds 127.0.0.1:PORT, speaks plain SMTP (no TLS: settings smtpssl=0, smtphost=127.0.0.1,
smtpport=PORT; any smtpuser/smtppass is accepted by AUTH PLAIN or LOGIN) and stores each accepted
mail as OUT_DIR/<time>-<n>.eml: "X-Mail-From:" and "X-Rcpt-To:" lines, then the message as sent.
"""
import itertools, os, socketserver, sys, time

PORT = int(sys.argv[1])
OUT = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else "mail")
counter = itertools.count(1)


class Handler(socketserver.StreamRequestHandler):
    def say(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        self.say("220 localhost ESMTP stand-in")
        sender, rcpts = "", []
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            line = raw.decode("utf-8", "replace").rstrip("\r\n")
            cmd = line[:4].upper()
            if cmd == "EHLO":
                self.say("250-localhost")
                self.say("250-AUTH PLAIN LOGIN")
                self.say("250 8BITMIME")
            elif cmd == "HELO":
                self.say("250 localhost")
            elif cmd == "AUTH":
                parts = line.split()
                if len(parts) > 1 and parts[1].upper() == "LOGIN":
                    # user and password are asked for unless given on the AUTH line
                    for prompt in (["VXNlcm5hbWU6"] if len(parts) == 2 else []) + ["UGFzc3dvcmQ6"]:
                        self.say("334 " + prompt)
                        self.rfile.readline()
                elif len(parts) == 2:
                    self.say("334 ")
                    self.rfile.readline()
                self.say("235 2.7.0 Authentication successful")
            elif cmd == "MAIL":
                sender, rcpts = line.split(":", 1)[1].strip(), []
                self.say("250 OK")
            elif cmd == "RCPT":
                rcpts.append(line.split(":", 1)[1].strip())
                self.say("250 OK")
            elif cmd == "DATA":
                self.say("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    d = self.rfile.readline()
                    if not d or d.rstrip(b"\r\n") == b".":
                        break
                    lines.append(d[1:] if d.startswith(b"..") else d)
                name = os.path.join(OUT, "%s-%d.eml" % (time.strftime("%Y%m%d-%H%M%S"), next(counter)))
                with open(name, "wb") as f:
                    f.write(("X-Mail-From: %s\r\nX-Rcpt-To: %s\r\n" % (sender, ", ".join(rcpts))).encode())
                    f.writelines(lines)
                self.say("250 OK queued")
            elif cmd == "RSET":
                sender, rcpts = "", []
                self.say("250 OK")
            elif cmd == "QUIT":
                self.say("221 Bye")
                return
            else:
                self.say("250 OK")


if __name__ == "__main__":
    os.makedirs(OUT, exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler).serve_forever()
