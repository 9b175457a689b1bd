#!/usr/bin/env python3
"""Stand-in for the program's update server (the version file and the packages on the update
hosts). Python 3 standard library only; binds 127.0.0.1.

Serve:  python3 update_server.py PORT FOLDER
    GET /NAME returns FOLDER/NAME (404 when missing), never a listing and nothing outside
    FOLDER. The program reads these settings keys (settings.ini, key=value):
      selfupdateversionurl=http://127.0.0.1:PORT/version.txt   first line: version, e.g. 2.9.131
      selfupdateurl=http://127.0.0.1:PORT/ElmeZo.zip           ZIP/RAR of the program (or a bare .exe)
      updateurl=http://127.0.0.1:PORT/Program.zip              package of the main program (targetdir)
      ...backup keys (selfupdateurlbackup, ...) may point at a second path or a second server;
      msiurl, setupexeurl, frameworkurl point at installers placed in FOLDER.

Prepare: python3 update_server.py pack BUILD_DIR FOLDER VERSION
    writes FOLDER/ElmeZo.zip (BUILD_DIR's files under one top folder "ElmeZo", as the program's
    packages come) and FOLDER/version.txt holding VERSION.
"""
import http.server
import os
import sys
import zipfile


def pack(build_dir, folder, version):
    os.makedirs(folder, exist_ok=True)
    with zipfile.ZipFile(os.path.join(folder, "ElmeZo.zip"), "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(build_dir):
            for f in files:
                full = os.path.join(root, f)
                z.write(full, os.path.join("ElmeZo", os.path.relpath(full, build_dir)))
    with open(os.path.join(folder, "version.txt"), "w") as f:
        f.write(version + "\n")


def serve(port, folder):
    root = os.path.realpath(folder)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path = os.path.realpath(os.path.join(root, self.path.split("?")[0].lstrip("/")))
            if not path.startswith(root + os.sep) or not os.path.isfile(path):
                self.send_error(404)
                return
            with open(path, "rb") as f:
                data = f.read()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    if len(sys.argv) == 5 and sys.argv[1] == "pack":
        pack(sys.argv[2], sys.argv[3], sys.argv[4])
    elif len(sys.argv) == 3:
        serve(int(sys.argv[1]), sys.argv[2])
    else:
        sys.exit(__doc__)
