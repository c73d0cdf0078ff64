#!/usr/bin/env python3
"""Stand-in for the update server behind the ribbon's update check (not the real one): serves the
version feed {"surum": ..., "indirme": ...} that SurumDenetim.Denetle reads, on 127.0.0.1.
Usage: surum_beslemesi.py PORT [VERSION [DOWNLOAD_URL]]"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port = int(sys.argv[1]) if len(sys.argv) > 1 else 5081
surum = sys.argv[2] if len(sys.argv) > 2 else "9.9.0"
indirme = sys.argv[3] if len(sys.argv) > 3 else "http://127.0.0.1:%d/indir" % port


class Besleme(BaseHTTPRequestHandler):
    def do_GET(self):
        govde = json.dumps({"surum": surum, "indirme": indirme}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(govde)))
        self.end_headers()
        self.wfile.write(govde)

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", port), Besleme).serve_forever()
