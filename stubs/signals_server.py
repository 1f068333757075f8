#!/usr/bin/env python3
"""Stand-in for the signals service: serves strategies, deals, instrument lists and token
balances on 127.0.0.1 from a JSON data file, read again on every request.

Usage: signals_server.py DATA_FILE [PORT]   (port 0 picks a free one; the port is printed)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

DATA_FILE = sys.argv[1]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(DATA_FILE, encoding="utf-8") as f:
            data = json.load(f)
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        followed = data["tokens"].get(query.get("token", ""))
        if url.path == "/robots/strategies":
            if followed is None:
                return self.answer(401, {"error": "unknown token"})
            return self.answer(200, [s for s in data["strategies"] if s["code"] in followed])
        if url.path == "/robots/robotdealsall":
            if followed is None or query.get("str") not in followed:
                return self.answer(401, {"error": "strategy not followed"})
            return self.answer(200, data["deals"].get(query["str"], []))
        if url.path == "/robots/stocks":
            return self.answer(200, [s for s in data["stocks"] if s["type"] == query.get("type")])
        if url.path.startswith("/tokens/user/"):
            user = data["users"].get(url.path[len("/tokens/user/"):])
            if user is None:
                return self.answer(404, {"error": "unknown user"})
            return self.answer(200, user)
        self.answer(404, {"error": "not found"})

    def answer(self, code, body):
        payload = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def log_message(self, format, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("PORT", server.server_address[1], flush=True)
server.serve_forever()
