#!/usr/bin/env python3
"""Stand-in for the web console's report endpoint, for runs and tests here (the console platform can't be had).

POST /api/report with {"apiKey": ..., "status": ...}: 401 for a key not enrolled, 400 for a malformed body;
each accepted report is appended to the --out file as "time<TAB>key<TAB>status". Listens on 127.0.0.1 only.
Point the program at it with ConsoleUrl = http://127.0.0.1:PORT (Web console dialog, "Console address").

usage: console_stub.py --port 8084 --keys KEY1,KEY2 --out reports.log
"""
import argparse, datetime, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, required=True)
ap.add_argument("--keys", required=True, help="enrolled device API keys, comma separated")
ap.add_argument("--out", required=True)
opt = ap.parse_args()
KEYS = set(k for k in opt.keys.split(",") if k)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path.rstrip("/") != "/api/report":
            return self.reply(404, {"error": "not found"})
        try:
            r = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
            key, status = r["apiKey"], r["status"]
            if not isinstance(key, str) or not isinstance(status, str):
                raise ValueError
        except (ValueError, KeyError, TypeError):
            return self.reply(400, {"error": "malformed report"})
        if key not in KEYS:
            return self.reply(401, {"error": "unknown device key"})
        with open(opt.out, "a", encoding="utf-8") as f:
            f.write("%s\t%s\t%s\n" % (datetime.datetime.now().isoformat(timespec="seconds"), key, status))
        self.reply(200, {"ok": True})


ThreadingHTTPServer(("127.0.0.1", opt.port), Handler).serve_forever()
