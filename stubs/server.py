#!/usr/bin/env python3
"""Stand-in for the licence and update server, which can't be had here (standard library only).

python3 stubs/server.py PORT [RELEASE_FOLDER] listens on 127.0.0.1 only and prints one line per
request. api/activate and api/session always answer 403: it never grants a licence and makes no
session or key. api/updates/latest serves RELEASE_FOLDER/release.json and
api/updates/packages/<name>.zip serves RELEASE_FOLDER/<name>.zip; anything else answers 404.
"""
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1])
FOLDER = os.path.abspath(sys.argv[2]) if len(sys.argv) > 2 else None


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=b"", kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def serve_file(self, name, kind):
        path = os.path.join(FOLDER, name) if FOLDER else None
        if path is None or not os.path.isfile(path):
            return self.answer(404)
        with open(path, "rb") as file:
            self.answer(200, file.read(), kind)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/api/activate", "/api/session"):
            return self.answer(403, b'{"error":"stand-in server grants no licence"}')
        self.answer(404)

    def do_GET(self):
        package = re.fullmatch(r"/api/updates/packages/([A-Za-z0-9]{1,128})\.zip", self.path)
        if self.path == "/api/updates/latest":
            self.serve_file("release.json", "application/json")
        elif package:
            self.serve_file(package.group(1) + ".zip", "application/zip")
        else:
            self.answer(404)

    def log_message(self, form, *args):
        print(form % args, flush=True)


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
