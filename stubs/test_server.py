#!/usr/bin/env python3
"""Stand-in for the outside servers of the check dialogs and tool windows:
 - the speed-test server:   GET /speed?bytes=N sends N bytes; POST /speed reads the body and says how
                            many bytes arrived (settings key speedtesturl = http://127.0.0.1:PORT/speed?bytes=N)
 - the download host:       GET /files/NAME sends FILES_DIR/NAME (helperappsurl = http://127.0.0.1:PORT/files,
                            webview2url = http://127.0.0.1:PORT/files/MicrosoftEdgeWebview2Setup.exe)
 - an HTTP proxy (CCProxy): a request for an absolute http:// URL is fetched and relayed
                            (proxytestaddress = 127.0.0.1:PORT)
Usage: python3 test_server.py PORT [FILES_DIR]     (binds 127.0.0.1)
"""
import os, sys, urllib.error, urllib.parse, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FILES = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else os.getcwd()
NO_PROXY = urllib.request.build_opener(urllib.request.ProxyHandler({}))


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, ctype="application/octet-stream"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.startswith("http://"):
            return self.relay()
        url = urllib.parse.urlparse(self.path)
        if url.path == "/speed":
            n = int(urllib.parse.parse_qs(url.query).get("bytes", ["10485760"])[0])
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(n))
            self.end_headers()
            chunk = os.urandom(65536)
            while n > 0:
                self.wfile.write(chunk[:min(n, len(chunk))])
                n -= len(chunk)
        elif url.path.startswith("/files/"):
            path = os.path.join(FILES, os.path.basename(urllib.parse.unquote(url.path)))
            if not os.path.isfile(path):
                return self.send(404, b"not found", "text/plain")
            with open(path, "rb") as f:
                self.send(200, f.read())
        else:
            self.send(404, b"not found", "text/plain")

    def do_POST(self):
        n, left = 0, int(self.headers.get("Content-Length", "0"))
        while left > 0:
            got = len(self.rfile.read(min(left, 65536)))
            if got == 0:
                break
            n += got
            left -= got
        self.send(200, ('{"received": %d}' % n).encode(), "application/json")

    def relay(self):
        try:
            with NO_PROXY.open(urllib.request.Request(self.path, headers={"User-Agent": "test_server-proxy"}), timeout=15) as r:
                self.send(r.status, r.read(), r.headers.get("Content-Type", "application/octet-stream"))
        except urllib.error.HTTPError as e:
            self.send(e.code, e.read())
        except Exception as e:
            self.send(502, str(e).encode(), "text/plain")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
