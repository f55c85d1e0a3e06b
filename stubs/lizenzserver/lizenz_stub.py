#!/usr/bin/env python3
# Stand-in für den Pelvevel-Lizenzserver (POST /api/v1/lizenz/pruefen, aufgerufen von LizenzDienst):
# lehnt jede Anfrage ab (403 lizenz_fehlt) und nennt die Lizenzseite auf seiner eigenen Adresse.
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        base = "http://" + (self.headers.get("Host") or "%s:%d" % self.server.server_address)
        daten = json.dumps({"status": "lizenz_fehlt",
                            "meldung": "Keine Lizenz für diese Odoo-Adresse (Lizenzserver-Stand-in lehnt immer ab)",
                            "lizenzseite": base + "/lizenz?c=lizenz_fehlt&p=hardware-bridge"}, ensure_ascii=False).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(daten)))
        self.end_headers()
        self.wfile.write(daten)

    def log_message(self, fmt, *args):
        pass


p = argparse.ArgumentParser(description="Lizenzserver-Stand-in, lehnt immer ab")
p.add_argument("--port", type=int, default=8444)
p.add_argument("--bind", default="127.0.0.1")
a = p.parse_args()
s = ThreadingHTTPServer((a.bind, a.port), Handler)
s.daemon_threads = True
print("bereit http://%s:%d" % (a.bind, s.server_address[1]), flush=True)
s.serve_forever()
