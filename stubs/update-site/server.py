#!/usr/bin/env python3
"""Stand-in for the maker's update site (DralaRexSite.UpdateManifestFor: /updates/<product>.json).

It is not the real site: it offers one version of the product Dralarex with the stand-in installer
(installer.sh beside this file, or the file given). The manifest has the shape UpdateManifestReader reads,
{"payload": "<JSON>", "signature": "<Base64>"}, the payload signed (RSA, SHA-256, PKCS#1 v1.5, openssl CLI)
with the private key file given; a missing key file is made. The service trusts it only when the key's public
half (Base64 SPKI) is in its UpdateTrustedKeys:
  openssl pkey -in KEY -pubout -outform DER | base64 -w0
Usage: server.py KEY [port] [version] [installer]   (listens on 127.0.0.1; defaults 5302, 1.1.0)
"""
import base64
import datetime
import hashlib
import json
import os
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

key = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 5302
version = sys.argv[3] if len(sys.argv) > 3 else "1.1.0"
installer = sys.argv[4] if len(sys.argv) > 4 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "installer.sh")

if not os.path.exists(key):
    subprocess.run(["openssl", "genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:2048", "-out", key], check=True, stderr=subprocess.DEVNULL)

with open(installer, "rb") as f:
    body = f.read()
name = os.path.basename(installer)
now = datetime.datetime.now(datetime.timezone.utc)
payload = json.dumps({
    "expiresAtUtc": (now + datetime.timedelta(days=30)).isoformat(),
    "products": [{
        "product": "Dralarex", "version": version, "releaseDate": now.date().isoformat(), "fileName": name,
        "url": f"http://127.0.0.1:{port}/updates/{name}", "sizeBytes": len(body),
        "sha256": hashlib.sha256(body).hexdigest(),
    }],
})
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=payload.encode(), capture_output=True, check=True).stdout
FILES = {
    "/updates/dralarex.json": (json.dumps({"payload": payload, "signature": base64.b64encode(signature).decode()}).encode(), "application/json"),
    "/updates/" + name: (body, "application/octet-stream"),
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        content, kind = FILES.get(self.path.split("?")[0], (b"", None))
        self.send_response(200 if kind else 404)
        self.send_header("Content-Type", kind or "text/plain")
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
