#!/usr/bin/python3
"""Stand-in for the report hub: the server that collects the machines' reports and commands them.

It is not the real hub. It does two things over a folder:
- the direct file API /direct/v1/ (ping, list, dirs, info, file GET/PUT/DELETE, rename) over HTTPS, with
  its own self-signed certificate (made at its first start) whose key pin is in the connection code it
  prints and writes to STATE/connection-code.txt, and the bearer token from that code;
- the hub's side of the file exchange in ROOT/reports and in every --watch folder (the reports folder of
  a plain storage): it checks the signatures of reports, storage measurements, identity requests and job
  states (STATE/received.jsonl), answers each identity request with a confirmation, publishes hub-ca.crt,
  the block list STATE/blocked.json signed with its CA key, and for each machine that sent a request the
  jobs in STATE/jobs/<machine>.json, signed, their secrets sealed for the machine's key.
Nothing it writes is a licence: it issues no key and no grant.

Usage: /usr/bin/python3 hub.py --root DIR [--state DIR] [--port 5303] [--watch DIR]... [--interval 1]
Needs python3-cryptography (Debian). STATE defaults to ROOT.state; --port 0 takes a free port
(written to STATE/port). Input files (written by the operator, JSON, camelCase):
  blocked.json  {"serial": 1, "clients": [{"clientName", "reason"}], "machines": [{"machineName", "keyTag",
                 "clientName", "reason"}]}
  jobs/<machine>.json  {"serial": 1, "jobs": [BackupJob...], "secrets": {"hubjob.<id>": "<plain text>"}}
"""
import argparse, base64, datetime, hashlib, hmac, ipaddress, json, os, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa
from cryptography.hazmat.primitives.ciphers.aead import AESGCM
from cryptography.x509.oid import NameOID

CLIENT_SUFFIXES = (".report.json", ".usage.json", ".identity-request.json", ".jobs-state.json", ".uploading", ".tmp")
RECEIVED = (".identity-request.json", ".report.json", ".usage.json", ".jobs-state.json")
MAX_FILE = 8 * 1024 * 1024


def now():
    return datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)


def stamp(moment):
    return moment.isoformat()  # 2025-06-01T10:00:00+00:00, as the program writes a DateTimeOffset


def dotnet_json(value):
    """The text the program's BackupJson gives for the same value: its signatures are made over it."""
    return json.dumps(value, indent=2, ensure_ascii=False)


def b64url(data):
    return base64.urlsafe_b64encode(data).decode().rstrip("=")


def safe(name):
    chars = "".join(c if c.isalnum() or c in "-." else "_" for c in name.strip())
    return chars or "_"


def key_tag(public_key_b64):
    return hashlib.sha256(base64.b64decode(public_key_b64)).hexdigest()[:16]


def key_and_cert(state, name, common_name, ca):
    """RSA key and self-signed certificate, made once and kept in STATE."""
    key_path, cert_path = os.path.join(state, name + ".key"), os.path.join(state, name + ".crt")
    if not os.path.exists(cert_path):
        key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        subject = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, common_name)])
        builder = (x509.CertificateBuilder().subject_name(subject).issuer_name(subject).public_key(key.public_key())
                   .serial_number(x509.random_serial_number()).not_valid_before(now() - datetime.timedelta(days=1))
                   .not_valid_after(now() + datetime.timedelta(days=3650))
                   .add_extension(x509.BasicConstraints(ca=ca, path_length=None), critical=True))
        if not ca:
            builder = builder.add_extension(x509.SubjectAlternativeName(
                [x509.DNSName("localhost"), x509.IPAddress(ipaddress.ip_address("127.0.0.1"))]), critical=False)
        cert = builder.sign(key, hashes.SHA256())
        with open(key_path, "wb") as f:
            f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
        os.chmod(key_path, 0o600)
        with open(cert_path, "wb") as f:
            f.write(cert.public_bytes(serialization.Encoding.PEM))
    with open(key_path, "rb") as f:
        key = serialization.load_pem_private_key(f.read(), None)
    with open(cert_path, "rb") as f:
        cert = x509.load_pem_x509_certificate(f.read())
    return key, cert, key_path, cert_path


def verify(public_key_b64, signature_b64, data):
    try:
        key = serialization.load_der_public_key(base64.b64decode(public_key_b64))
        key.verify(base64.b64decode(signature_b64), data.encode(), padding.PKCS1v15(), hashes.SHA256())
        return True
    except Exception:
        return False


def seal(public_key_b64, value, context):
    """MachineSecretBox: AES-256 key under RSA-OAEP-SHA256, then nonce, tag and AES-GCM text; context as AAD."""
    key = serialization.load_der_public_key(base64.b64decode(public_key_b64))
    aes_key, nonce = AESGCM.generate_key(256), os.urandom(12)
    wrapped = key.encrypt(aes_key, padding.OAEP(padding.MGF1(hashes.SHA256()), hashes.SHA256(), None))
    sealed = AESGCM(aes_key).encrypt(nonce, value.encode(), context.encode())
    return base64.b64encode(wrapped + nonce + sealed[-16:] + sealed[:-16]).decode()


class Hub:
    def __init__(self, args):
        self.root, self.state = os.path.abspath(args.root), os.path.abspath(args.state or args.root.rstrip("/") + ".state")
        self.reports = os.path.join(self.root, "reports")
        self.folders = [self.reports] + [os.path.abspath(w) for w in args.watch]
        for folder in self.folders + [self.state, os.path.join(self.state, "jobs")]:
            os.makedirs(folder, exist_ok=True)
        self.tls_key, self.tls_cert, self.tls_key_path, self.tls_cert_path = key_and_cert(self.state, "tls", "127.0.0.1", False)
        self.ca_key, self.ca_cert, _, _ = key_and_cert(self.state, "hub-ca", "Report hub stand-in CA", True)
        self.ca_pem = self.ca_cert.public_bytes(serialization.Encoding.PEM)
        token_path = os.path.join(self.state, "token")
        if not os.path.exists(token_path):
            with open(token_path, "wb") as f:
                f.write(secrets.token_bytes(32))
        with open(token_path, "rb") as f:
            self.token = f.read()
        spki = self.tls_cert.public_key().public_bytes(serialization.Encoding.DER, serialization.PublicFormat.SubjectPublicKeyInfo)
        self.code = "HUB1." + b64url(hashlib.sha256(spki).digest()[:10] + self.token)
        self.bearer = b64url(self.token)
        self.thumbprint = hashlib.sha256(self.ca_cert.public_bytes(serialization.Encoding.DER)).hexdigest().upper()
        self.machines = self.load("machines.json", {})  # "name|tag" -> {machineName, clientName, publicKey}
        self.seen, self.published, self.lock = {}, {}, threading.Lock()

    def load(self, name, default):
        path = os.path.join(self.state, name)
        try:
            with open(path, encoding="utf-8") as f:
                return json.load(f)
        except (OSError, ValueError):
            return default

    def write(self, path, data):
        temporary = path + ".hub-tmp"
        with open(temporary, "wb") as f:
            f.write(data if isinstance(data, bytes) else data.encode())
        os.replace(temporary, path)

    def record(self, entry):
        with open(os.path.join(self.state, "received.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(entry, ensure_ascii=False) + "\n")
        print("hub:", json.dumps(entry, ensure_ascii=False), flush=True)

    def publish(self, path, key, make):
        """Writes a hub file when what it is made from changed since the hub last wrote it."""
        if self.published.get(path) != key or not os.path.exists(path):
            self.write(path, make())
            self.published[path] = key

    def exchange(self):
        with self.lock:
            for folder in self.folders:
                os.makedirs(folder, exist_ok=True)
                self.publish(os.path.join(folder, "hub-ca.crt"), self.ca_pem, lambda: self.ca_pem)
                for name in sorted(n for n in os.listdir(folder) if n.endswith(RECEIVED)):
                    path = os.path.join(folder, name)
                    try:
                        mtime = os.path.getmtime(path)
                        if self.seen.get(path) == mtime:
                            continue
                        self.seen[path] = mtime
                        with open(path, encoding="utf-8") as f:
                            text = f.read()
                        self.receive(folder, name, path, json.loads(text))
                    except (OSError, ValueError) as error:
                        self.record({"file": path, "kind": "unreadable", "valid": False, "error": str(error)})
                self.publish_blocked(folder)
                self.publish_jobs(folder)

    def receive(self, folder, name, path, data):
        if name.endswith(".identity-request.json"):
            valid = verify(data["publicKey"], data.get("signature") or "", dotnet_json({**data, "signature": None}))
            self.record({"file": path, "kind": "identity-request", "valid": valid, "machine": data["machineName"]})
            if valid:
                tag = key_tag(data["publicKey"])
                self.machines[data["machineName"] + "|" + tag] = {
                    "machineName": data["machineName"], "clientName": data.get("clientName"), "publicKey": data["publicKey"]}
                self.write(os.path.join(self.state, "machines.json"), json.dumps(self.machines, indent=2, ensure_ascii=False))
                confirmation = {"clientName": data.get("clientName"), "machineName": data["machineName"],
                                "publicKey": data["publicKey"], "expiresAtUtc": stamp(now() + datetime.timedelta(days=365))}
                self.write(os.path.join(folder, f"{safe(data['machineName'])}_{tag}.identity.json"), dotnet_json(confirmation))
            os.remove(path)
        elif name.endswith(".report.json"):
            valid = verify(data.get("publicKey") or "", data.get("signature") or "",
                           dotnet_json({**data, "jobs": None, "signature": None, "jobsSignature": None}))
            if data.get("jobs") is not None:
                valid = valid and verify(data["publicKey"], data.get("jobsSignature") or "", dotnet_json(data["jobs"]))
            self.record({"file": path, "kind": "report", "valid": valid, "machine": data.get("machineName"),
                         "client": data.get("clientName"), "job": data.get("jobName"), "status": data.get("status")})
        elif name.endswith(".usage.json"):
            valid = verify(data.get("publicKey") or "", data.get("signature") or "", dotnet_json({**data, "signature": None}))
            self.record({"file": path, "kind": "usage", "valid": valid, "machine": data.get("machineName")})
        elif name.endswith(".jobs-state.json"):
            valid = verify(data.get("publicKey") or "", data.get("signature") or "", data.get("payload") or "")
            state = json.loads(data["payload"]) if valid else {}
            self.record({"file": path, "kind": "jobs-state", "valid": valid, "machine": state.get("machineName"),
                         "status": state.get("status"), "appliedSerial": state.get("appliedSerial"), "message": state.get("message")})

    def sign(self, text):
        return base64.b64encode(self.ca_key.sign(text.encode(), padding.PKCS1v15(), hashes.SHA256())).decode()

    def publish_blocked(self, folder):
        source = self.load("blocked.json", None)
        if source is None:
            return
        blocked_at = stamp(now())
        clients = [{"clientName": c["clientName"], "reason": c.get("reason"), "blockedAtUtc": c.get("blockedAtUtc", blocked_at)}
                   for c in source.get("clients", [])]
        machines = [{"machineName": m["machineName"], "keyTag": m.get("keyTag"), "clientName": m.get("clientName"),
                     "reason": m.get("reason"), "blockedAtUtc": m.get("blockedAtUtc", blocked_at)} for m in source.get("machines", [])]
        serial = source.get("serial", 1)

        def make():
            # BlockListSignature: clients signed without machines, machines without clients.
            part = lambda c, m: dotnet_json({"serial": serial, "clients": c, "machines": m, "signature": None, "machineSignature": None})
            return dotnet_json({"serial": serial, "clients": clients, "machines": machines, "signature": self.sign(part(clients, [])),
                                "machineSignature": self.sign(part([], machines))})
        self.publish(os.path.join(folder, "blocked.json"), json.dumps(source, sort_keys=True), make)

    def publish_jobs(self, folder):
        for machine in self.machines.values():
            source = self.load(os.path.join("jobs", machine["machineName"] + ".json"), None)
            if source is None:
                continue
            tag = key_tag(machine["publicKey"])

            def make():
                sealed = [{"secretId": i, "sealed": seal(machine["publicKey"], v, f"{i}|{tag}")} for i, v in source.get("secrets", {}).items()]
                payload = dotnet_json({"serial": source["serial"], "machineKeyTag": tag, "jobs": source.get("jobs", []), "secrets": sealed})
                return dotnet_json({"schemaVersion": 1, "payload": payload, "signature": self.sign(payload)})
            self.publish(os.path.join(folder, f"{safe(machine['machineName'])}_{tag}.jobs.json"),
                         json.dumps(source, sort_keys=True), make)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    hub = None

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body=b"", kind="application/json"):
        if isinstance(body, (list, dict)):
            body = json.dumps(body, ensure_ascii=False).encode()
        elif isinstance(body, str):
            body, kind = body.encode(), "text/plain; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def local(self, path):
        """Path under ROOT for a hub path; None when it leaves the root."""
        parts = [p for p in (path or "/").replace("\\", "/").split("/") if p not in ("", ".")]
        return None if ".." in parts else os.path.join(self.hub.root, *parts)

    def describe(self, full):
        relative = "/" + os.path.relpath(full, self.hub.root).replace(os.sep, "/")
        modified = datetime.datetime.fromtimestamp(os.path.getmtime(full), datetime.timezone.utc)
        return {"name": os.path.basename(full), "fullPath": relative, "sizeBytes": os.path.getsize(full), "lastModifiedUtc": stamp(modified)}

    def writable(self, path, full):
        """The program writes only its own names, and only in /reports."""
        return (full is not None and os.path.dirname(full) == self.hub.reports
                and os.path.basename(full).lower().endswith(CLIENT_SUFFIXES))

    def handle_request(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        if length > MAX_FILE:
            self.close_connection = True
            return self.reply(413, "файл больше 8 МБ")
        body = self.rfile.read(length) if length else b""
        address = ipaddress.ip_address(self.client_address[0])
        if not (address.is_private or address.is_loopback):
            return self.reply(403, "центр принимает программы только из локальной сети")
        given = (self.headers.get("Authorization") or "").removeprefix("Bearer ").strip()
        if not hmac.compare_digest(given.encode(), self.hub.bearer.encode()):
            return self.reply(401, "код подключения не принят")
        if not url.path.startswith("/direct/v1/"):
            return self.reply(404, "нет такого адреса")
        action, path = url.path[len("/direct/v1/"):], query.get("path")
        full = self.local(path)
        with self.hub.lock:
            if (method, action) == ("GET", "ping"):
                return self.reply(200, {"status": "ok"})
            if method == "GET" and action in ("list", "dirs"):
                if full is None or not os.path.isdir(full):
                    return self.reply(404, "нет папки")
                entries = [os.path.join(full, n) for n in sorted(os.listdir(full))]
                if action == "list":
                    return self.reply(200, [self.describe(e) for e in entries if os.path.isfile(e)])
                return self.reply(200, [self.describe(e)["fullPath"] for e in entries if os.path.isdir(e)])
            if method == "GET" and action in ("info", "file"):
                if full is None or not os.path.isfile(full):
                    return self.reply(404, "нет файла")
                if action == "info":
                    return self.reply(200, self.describe(full))
                with open(full, "rb") as f:
                    return self.reply(200, f.read(), "application/octet-stream")
            if method in ("PUT", "DELETE") and action == "file":
                if not self.writable(path, full):
                    return self.reply(403, "этот файл программа не может записывать или удалять")
                if method == "PUT":
                    self.hub.write(full, body)
                    return self.reply(200, self.describe(full))
                if not os.path.isfile(full):
                    return self.reply(404, "нет файла")
                os.remove(full)
                return self.reply(200, {"deleted": path})
            if (method, action) == ("POST", "rename"):
                source, target = self.local(query.get("from")), self.local(query.get("to"))
                if not (self.writable(query.get("from"), source) and self.writable(query.get("to"), target)):
                    return self.reply(403, "этот файл программа не может переименовать")
                if not os.path.isfile(source):
                    return self.reply(404, "нет файла")
                os.replace(source, target)
                return self.reply(200, self.describe(target))
        return self.reply(404, "нет такого действия")

    def do_GET(self):
        self.handle_request("GET")

    def do_PUT(self):
        self.handle_request("PUT")

    def do_DELETE(self):
        self.handle_request("DELETE")

    def do_POST(self):
        self.handle_request("POST")


def main():
    parser = argparse.ArgumentParser(description="Report hub stand-in")
    parser.add_argument("--root", required=True)
    parser.add_argument("--state")
    parser.add_argument("--port", type=int, default=5303)
    parser.add_argument("--watch", action="append", default=[])
    parser.add_argument("--interval", type=float, default=1.0)
    args = parser.parse_args()
    hub = Hub(args)
    Handler.hub = hub
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(hub.tls_cert_path, hub.tls_key_path)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    port = server.server_address[1]
    hub.write(os.path.join(hub.state, "connection-code.txt"), hub.code + "\n")
    hub.write(os.path.join(hub.state, "hub-ca.thumbprint"), hub.thumbprint + "\n")
    hub.write(os.path.join(hub.state, "port"), f"{port}\n")
    print(f"report hub stand-in on https://127.0.0.1:{port}/direct/v1/\nconnection code: {hub.code}\n"
          f"hub certificate thumbprint (SHA-256): {hub.thumbprint}", flush=True)

    def loop():
        while True:
            try:
                hub.exchange()
            except Exception as error:  # one bad pass does not stop the hub
                print("hub: exchange failed:", error, file=sys.stderr, flush=True)
            time.sleep(args.interval)
    threading.Thread(target=loop, daemon=True).start()
    server.serve_forever()


if __name__ == "__main__":
    main()
