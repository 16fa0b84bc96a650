#!/usr/bin/env python3
"""Stand-in for the licence service (api/v1/trial, api/v1/keys, api/v1/hub/checkin).

It is not the real service: it issues no key, no trial and no hub grant. Every request is refused with
HTTP 403 and a JSON body {"message": ...}, the shape LicenseOnlineClient reads from a refusal.
Usage: server.py [port]   (listens on 127.0.0.1, default port 5301)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PATHS = {
    "/api/v1/trial": "Пробный ключ не выдаётся: сервис лицензий в этой установке недоступен.",
    "/api/v1/keys": "Оплаченный ключ для этого компьютера не найден.",
    "/api/v1/hub/checkin": "Отметка центра отчётов не принята.",
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        message = PATHS.get(self.path.split("?")[0])
        self.reply(403 if message else 404, message or "Нет такого адреса.")

    def do_GET(self):
        self.reply(404, "Нет такого адреса.")

    def reply(self, status, message):
        body = json.dumps({"message": message}, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5301
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
