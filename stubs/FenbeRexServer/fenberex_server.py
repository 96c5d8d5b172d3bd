#!/usr/bin/env python3
"""Stand-in for the FenbeRex management server (not rebuilt): listens on 127.0.0.1 only,
answers 200 to every POST and prints one line per request: method, path, content type and
body (line breaks shown as \\n). Usage: fenberex_server.py [port]; port 0 picks a free one.
The first line printed is "listening on 127.0.0.1:<port>"."""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        text = body.decode("utf-8", "replace").replace("\r", "").replace("\n", "\\n")
        print(self.command, self.path, self.headers.get("Content-Type"), text, flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def log_message(self, format, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8787), Handler)
print("listening on 127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
