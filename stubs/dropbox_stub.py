#!/usr/bin/env python3
"""Stand-in for the Dropbox HTTP API, for runs and tests here (Dropbox itself can't be had).

Serves only the calls ValleLia & Backup makes, on 127.0.0.1:
  GET  /oauth2/authorize        page showing a fresh code for the client_id given
  POST /oauth2/token            authorization_code -> refresh token (each code once), refresh_token -> access token
  POST /2/files/create_folder_v2, /2/files/upload, /2/files/list_folder, /2/files/delete_v2
Files are kept under the folder given by --dir. Point DropboxAuthUrl at http://127.0.0.1:PORT/oauth2/authorize
and DropboxApiUrl, DropboxContentUrl at http://127.0.0.1:PORT in config.ini.

usage: dropbox_stub.py --port 8083 --dir /tmp/dropbox --app APPKEY:APPSECRET
"""
import argparse, html, json, os, secrets, shutil, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, required=True)
ap.add_argument("--dir", required=True)
ap.add_argument("--app", action="append", required=True, help="app key and secret, KEY:SECRET (repeatable)")
opt = ap.parse_args()
APPS = dict(a.split(":", 1) for a in opt.app)
ROOT = os.path.abspath(opt.dir)
os.makedirs(ROOT, exist_ok=True)
codes, refresh, access = {}, {}, {}  # code -> app key, refresh token -> app key, access token -> app key


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="application/json"):
        data = (json.dumps(body) if ctype == "application/json" else body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def fail(self, code, summary):
        self.reply(code, {"error_summary": summary, "error": {".tag": summary.split("/")[0]}})

    def do_GET(self):
        u = urllib.parse.urlparse(self.path)
        q = urllib.parse.parse_qs(u.query)
        if u.path != "/oauth2/authorize":
            return self.reply(404, "not found", "text/plain")
        key = q.get("client_id", [""])[0]
        if key not in APPS or q.get("response_type", [""])[0] != "code":
            return self.reply(400, "<p>Invalid client_id or response_type.</p>", "text/html")
        code = secrets.token_urlsafe(24)
        codes[code] = key
        self.reply(200, "<h1>Dropbox (stand-in)</h1><p>App %s is allowed. Enter this code into the app:</p>"
                   "<p><code id=\"code\">%s</code></p>" % (html.escape(key), code), "text/html")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/oauth2/token":
            return self.token(urllib.parse.parse_qs(body.decode()))
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in access:
            return self.fail(401, "invalid_access_token/")
        if self.path == "/2/files/upload":
            arg, data = json.loads(self.headers.get("Dropbox-API-Arg") or "{}"), body
        else:
            try:
                arg, data = json.loads(body or b"{}"), None
            except ValueError:
                return self.reply(400, "Error in call: request body is not valid JSON", "text/plain")
        local = self.local(arg.get("path", ""))
        if local is None:
            return self.fail(409, "path/malformed_path/")
        meta = {"name": os.path.basename(local), "path_display": arg.get("path", "")}
        if self.path == "/2/files/create_folder_v2":
            if os.path.exists(local):
                return self.fail(409, "path/conflict/folder/")
            os.makedirs(local)
            return self.reply(200, {"metadata": meta})
        if self.path == "/2/files/upload":
            if not os.path.isdir(os.path.dirname(local)):
                os.makedirs(os.path.dirname(local))
            with open(local, "wb") as f:
                f.write(data)
            return self.reply(200, dict(meta, size=len(data)))
        if self.path == "/2/files/list_folder":
            if not os.path.isdir(local):
                return self.fail(409, "path/not_found/")
            entries = [{".tag": "folder" if os.path.isdir(os.path.join(local, n)) else "file", "name": n,
                        "path_display": arg["path"] + "/" + n} for n in sorted(os.listdir(local))]
            return self.reply(200, {"entries": entries, "cursor": "", "has_more": False})
        if self.path == "/2/files/delete_v2":
            if local == ROOT or not os.path.exists(local):
                return self.fail(409, "path_lookup/not_found/")
            shutil.rmtree(local) if os.path.isdir(local) else os.remove(local)
            return self.reply(200, {"metadata": meta})
        self.reply(404, "Unknown API function", "text/plain")

    def token(self, form):
        f = {k: v[0] for k, v in form.items()}
        key = f.get("client_id", "")
        if APPS.get(key) is None or APPS[key] != f.get("client_secret"):
            return self.reply(400, {"error": "invalid_client", "error_description": "Invalid client_id or client_secret"})
        if f.get("grant_type") == "authorization_code":
            if codes.pop(f.get("code", ""), None) != key:
                return self.reply(400, {"error": "invalid_grant", "error_description": "code doesn't exist or has expired"})
            rt = secrets.token_urlsafe(32)
            refresh[rt] = key
            return self.reply(200, dict(self.new_access(key), refresh_token=rt))
        if f.get("grant_type") == "refresh_token":
            if refresh.get(f.get("refresh_token", "")) != key:
                return self.reply(400, {"error": "invalid_grant", "error_description": "refresh token is invalid or revoked"})
            return self.reply(200, self.new_access(key))
        self.reply(400, {"error": "unsupported_grant_type", "error_description": "unsupported grant_type"})

    def new_access(self, key):
        at = secrets.token_urlsafe(32)
        access[at] = key
        return {"access_token": at, "token_type": "bearer", "expires_in": 14400}

    def local(self, path):
        p = os.path.normpath(os.path.join(ROOT, path.lstrip("/")))
        return p if p == ROOT or p.startswith(ROOT + os.sep) else None


ThreadingHTTPServer(("127.0.0.1", opt.port), Handler).serve_forever()
