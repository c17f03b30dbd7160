#!/usr/bin/env python3
"""Stand-in for the release server that LiteCAD-DXF.exe asks for its update manifest.

python3 stubs/update-server.py PORT VERSION PACKAGE serves, on 127.0.0.1:PORT, the manifest
{"version":"VERSION","sha256":"<sha256 of PACKAGE>"} at /downloads/litecad/windows-update.json.
"""
import hashlib, http.server, sys

port, version, package = int(sys.argv[1]), sys.argv[2], sys.argv[3]
with open(package, "rb") as f:
    manifest = ('{"version":"%s","sha256":"%s"}' % (version, hashlib.sha256(f.read()).hexdigest())).encode()

class Manifest(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/downloads/litecad/windows-update.json":
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(manifest)))
        self.end_headers()
        self.wfile.write(manifest)

http.server.HTTPServer(("127.0.0.1", port), Manifest).serve_forever()
