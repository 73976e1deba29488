#!/usr/bin/env python3
"""Stand-in for the site's checks API, for trying the program by hand; sign-in is not rebuilt.

Usage: python3 stubs/site/site.py TOKEN [PORT]    (port 8443 by default; path /api/checks)
It serves HTTPS on 127.0.0.1 on one path: GET lists the checks it holds (q, game, limit);
POST {"action": "submit", "token": TOKEN, ...} stores one. The valid TOKEN is the one given here.
On its first start it makes a self-signed certificate for localhost and 127.0.0.1 with openssl
(in stubs/site/cert/) and adds it to Mono's user trust with cert-sync --user."""
import datetime
import http.server
import json
import os
import ssl
import subprocess
import sys
import urllib.parse

TOKEN = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
CERT_DIR = os.path.join(os.path.dirname(os.path.abspath(__file__)), "cert")
CERT, KEY = os.path.join(CERT_DIR, "cert.pem"), os.path.join(CERT_DIR, "key.pem")
checks = []


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, obj):
        body = json.dumps(obj).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path != "/api/checks":
            return self.send_error(404)
        args = urllib.parse.parse_qs(url.query)
        q = args.get("q", [""])[0].lower()
        game = args.get("game", [""])[0].lower()
        limit = int(args.get("limit", ["300"])[0])
        found = [c for c in checks if q in c["nick"].lower() and (not game or c["game"].lower() == game)]
        self.answer(found[:limit])

    def do_POST(self):
        if urllib.parse.urlparse(self.path).path != "/api/checks":
            return self.send_error(404)
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.answer({"ok": False, "error": "JSON noto'g'ri"})
        if body.get("action") != "submit":
            return self.answer({"ok": False, "error": "Noma'lum action"})
        if body.get("token") != TOKEN:
            return self.answer({"ok": False, "error": "Session token noto'g'ri"})
        details = body.get("details") or []
        check = {
            "id": len(checks) + 1, "nick": body.get("nick", ""), "game": body.get("game", ""),
            "server": body.get("server", ""), "details": details, "total": len(details),
            "app_version": body.get("app_version", ""), "review_status": "needs_review",
            "created_at": datetime.datetime.now().strftime("%Y-%m-%d %H:%M"),
        }
        checks.insert(0, check)
        self.answer({"ok": True, "id": check["id"]})


if not os.path.exists(CERT):
    os.makedirs(CERT_DIR, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1", "-keyout", KEY, "-out", CERT],
                   check=True, stderr=subprocess.DEVNULL)
    subprocess.run(["cert-sync", "--user", CERT], check=True)

server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("Site stand-in: https://127.0.0.1:%d/api/checks" % PORT, flush=True)
server.serve_forever()
