#!/usr/bin/env python3
"""Stand-in for the licence server (not the real one): listens on 127.0.0.1 and refuses every
request with HTTP 403 and {"error":"refused","message":...}, the form HttpErpLicClient reads as a
refusal. Port: first argument, else VERICEK_LISANS_STUB_PORT, else 5080."""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Reddet(BaseHTTPRequestHandler):
    def _reddet(self):
        uzunluk = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(uzunluk)
        govde = json.dumps({"error": "refused",
                            "message": "licence server stand-in refuses every request"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(govde)))
        self.end_headers()
        self.wfile.write(govde)

    do_GET = do_POST = do_PUT = do_DELETE = _reddet

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("VERICEK_LISANS_STUB_PORT", "5080"))
    ThreadingHTTPServer(("127.0.0.1", port), Reddet).serve_forever()
