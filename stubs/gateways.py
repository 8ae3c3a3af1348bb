#!/usr/bin/env python3
"""Stand-in for the servers that sendsms and satinPost call, none of which can be reached here:
the SMS gateways (smsbroadcast, exetel), the notification servers (velora.example,
sms.velora.example, portal.velora.example) and the ticket portal (ticket.example).
It is not any of them: it is reached as an HTTP proxy (http_proxy, https_proxy), answers CONNECT
for the https hosts with a self-signed certificate made at its start (trusted through
SSL_CERT_FILE), does each server's work from the request, and appends each message, record and
file that it accepts as one JSON line to FOLDER/outbox.jsonl, with the scheme and host it came to.

Usage: python3 stubs/gateways.py PORT FOLDER [COMMAND...]
With a command it runs it with the three variables set, then stops; without, it serves.
"""
import email.parser, email.policy, json, os, ssl, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

TLS_HOSTS = ["smsgw.exetel.com.au", "portal.velora.example", "ticket.example"]
lock = threading.Lock()


def record(server, fields, **extra):
    """Appends what was accepted to the outbox and returns its new id."""
    with lock:
        outbox = os.path.join(FOLDER, "outbox.jsonl")
        new_id = 1 + (sum(1 for _ in open(outbox)) if os.path.exists(outbox) else 0)
        with open(outbox, "a") as f:
            f.write(json.dumps(dict(server=server, fields=fields, id=new_id, **extra)) + "\n")
    return new_id


def smsbroadcast(host, q, headers):
    to = q.get("to", "")
    if not q.get("username") or not q.get("password"):
        return "ERROR: Username or password is incorrect"
    if not to.lstrip("+").isdigit():
        return "BAD:%s:Invalid Number" % to
    return "OK: %s: %d" % (to, record(host, q))


def exetel(host, q, headers):
    to, ref = q.get("mobilenumber", ""), q.get("referencenumber", "")
    for field in ("username", "password", "mobilenumber", "message"):
        if not q.get(field, "").strip('"'):
            return "0|%s||%s|%s" % (to, ref, field)
    if not to.lstrip("+").isdigit():
        return "2|%s||%s|Invalid number" % (to, ref)
    return "1|%s|%d|%s|Message sent" % (to, record(host, q), ref)


def notification(host, q, headers):
    message = q.get("message", "")
    number = message[4:] if message.startswith("sms:") else ""
    problem = ("invalid number " + number if not number.lstrip("+").isdigit() else
               "empty text" if not q.get("text") else None)
    if q.get("context") == "sms":
        if problem:
            return json.dumps({"success": 0, "failure": 1, "id": ""})
        return json.dumps({"success": 1, "failure": 0, "id": str(record(host, q))})
    if q.get("context") != "smsserver":
        problem = "unknown context " + q.get("context", "")
    if problem:
        return json.dumps({"status": 1, "message": problem})
    return json.dumps({"status": 0, "message": "queued", "id": record(host, q)})


def service(host, q, headers):
    authorization = headers.get("Authorization", "")
    if not authorization.startswith("Basic "):
        return "1|Authorization missing"
    if not q.get("record_type"):
        return "1|record_type missing"
    return "0|%d" % record(host, q, authorization=authorization)


def upload(host, q, headers, body):
    head = b"Content-Type: " + headers.get("Content-Type", "").encode() + b"\r\n\r\n"
    form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
    files = [part for part in form.iter_parts() if part.get_filename()] if form.is_multipart() else []
    if not files:
        return 400, "no file"
    site = os.path.basename(q.get("site", ""))
    os.makedirs(os.path.join(FOLDER, site), exist_ok=True)
    for part in files:
        name = os.path.basename(part.get_filename())
        with open(os.path.join(FOLDER, site, name), "wb") as f:
            f.write(part.get_payload(decode=True))
        record(host, dict(q, file=name))
    return 200, "0"


ROUTES = {"/api-adv.php": smsbroadcast, "/sendsms/api_sms.php": exetel,
          "/admin/notification.php": notification, "/portal/service.php": service}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path.split(":")[0] not in TLS_HOSTS:
            self.send_error(502, "no such host here")
            return
        self.send_response(200)
        self.end_headers()
        self.connection = CONTEXT.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_GET(self):
        self.answer(b"")

    def do_POST(self):
        self.answer(self.rfile.read(int(self.headers.get("Content-Length", 0))))

    def answer(self, body):
        url = urlsplit(self.path)
        host = (url.scheme or "https") + "://" + self.headers.get("Host", "").split(":")[0]
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        status = 200
        if url.path == "/portal/file_upload.php":
            status, text = upload(host, q, self.headers, body)
        elif url.path in ROUTES:
            if self.headers.get("Content-Type", "").startswith("application/x-www-form-urlencoded"):
                q.update((k, v[0]) for k, v in parse_qs(body.decode(), keep_blank_values=True).items())
            text = ROUTES[url.path](host, q, self.headers)
        else:
            status, text = 404, "not found"
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    PORT, FOLDER = int(sys.argv[1]), os.path.abspath(sys.argv[2])
    os.makedirs(FOLDER, exist_ok=True)
    cert, key = os.path.join(FOLDER, "gateways.pem"), os.path.join(FOLDER, "gateways.key")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-subj", "/CN=gateways stand-in", "-keyout", key, "-out", cert, "-addext",
                    "subjectAltName=" + ",".join("DNS:" + h for h in TLS_HOSTS)],
                   check=True, capture_output=True)
    CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    CONTEXT.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    proxy = "http://127.0.0.1:%d" % PORT
    variables = {"http_proxy": proxy, "https_proxy": proxy, "SSL_CERT_FILE": cert}
    if len(sys.argv) > 3:
        threading.Thread(target=server.serve_forever, daemon=True).start()
        sys.exit(subprocess.run(sys.argv[3:], env=dict(os.environ, **variables)).returncode)
    for name, value in variables.items():
        print("export %s=%s" % (name, value), flush=True)
    server.serve_forever()
