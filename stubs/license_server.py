#!/usr/bin/env python3
"""Stand-in for the licence server, which is not part of this program.

It always refuses: POST /api/v1/validate and POST /api/v1/activate answer 200 with
{"valid": false}, whatever key is sent. Anything else gets 404.
Usage: python3 stubs/license_server.py [port]   (default 8787, on 127.0.0.1)
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/api/v1/validate", "/api/v1/activate"):
            body = b'{"valid": false}'
            self.send_response(200)
            self.send_header("Content-Type", "application/json")
        else:
            body = b""
            self.send_response(404)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
