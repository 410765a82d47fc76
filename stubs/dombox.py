#!/usr/bin/env python3
# Stand-in for the DOM box, a device: the HTTPS REST API under /api/ that DOMService calls,
# with Basic authentication and a self-signed certificate made with openssl at start.
# Its state lives in memory, loaded from a JSON seed (stubs/dombox.json is the plain one).
# Usage: python3 dombox.py PORT SEED.json USER PASSWORD
import base64, datetime, json, os, ssl, subprocess, sys, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

TAGS, DAYS, WEEKS = 5000, 256, 25
OFF = {"activation": "always-off"}
port, seed, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
with open(seed) as f:
    state = json.load(f)
devices = {d["id"]: d for d in state["devices"]}
tags = {did: {int(n): t for n, t in state.get("tags", {}).get(did, {}).items()} for did in devices}
days = [state.get("day-schedules", {}).get(str(n), OFF) for n in range(DAYS)]
weeks = [state.get("week-schedules", {}).get(str(n), OFF) for n in range(WEEKS)]
events = {did: state.get("events", {}).get(did, []) for did in devices}
clock = {"offset": datetime.timedelta(0)}
lock = threading.Lock()
AUTH = "Basic " + base64.b64encode((user + ":" + password).encode()).decode()


def now():
    return datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0) + clock["offset"]


def refuse(reason):
    return {"success": False, "error-reason": reason}


def slot(text, count):
    n = int(text) if text.isdigit() else -1
    return n if n < count else -1


def get_events(did, q):
    evs = events[did]
    if not q:
        return evs[-1:]
    seq = int(q.get("sequence", evs[-1]["sequence"] if evs else 0))
    start, count = int(q.get("from", 1)), int(q.get("count", 100))
    evs = [e for e in evs if e["sequence"] == seq]
    if count < 0:
        return [e for e in evs if e["id"] <= start][count:]
    return [e for e in evs if e["id"] >= start][:count]


def answer(method, path, q, body):
    p = path.strip("/").split("/")[1:]
    if p == ["dombox", "info"]:
        return {"id": state["id"], "datetime": now().strftime("%Y-%m-%dT%H:%M:%SZ")}
    if p == ["dombox", "datetime"] and method == "POST":
        when = datetime.datetime.strptime(body["datetime"], "%Y-%m-%dT%H:%M:%SZ")
        clock["offset"] = when.replace(tzinfo=datetime.timezone.utc) - now() + clock["offset"]
        return {"datetime": body["datetime"]}
    if p == ["devices"]:
        return list(devices.values())
    if p in (["day-schedules"], ["week-schedules"]):
        return days if p[0] == "day-schedules" else weeks
    if len(p) == 2 and p[0] in ("day-schedule", "week-schedule") and method == "POST":
        table = days if p[0] == "day-schedule" else weeks
        n = slot(p[1], len(table))
        if n < 0:
            return refuse(p[0] + " id out of range")
        body.pop("id", None)
        table[n] = body or OFF
        return {"success": True}
    if len(p) < 2 or p[0] != "device" or p[1] not in devices:
        return refuse("unknown device")
    did, rest = p[1], p[2:]
    if not rest:
        return devices[did]
    if rest == ["custom-data"] and method == "POST":
        devices[did].setdefault("custom-data", {}).update(body)
        return {"success": True}
    if rest == ["command"] and method == "POST":
        return {}
    if rest == ["tags"]:
        return [tags[did].get(n, {"tag-id": ""}) for n in range(TAGS)]
    if len(rest) == 2 and rest[0] == "tag":
        n = slot(rest[1], TAGS)
        if n < 0:
            return refuse("tag id out of range")
        if method == "POST":
            tags[did][n] = body
            if not body:
                del tags[did][n]
            return {"success": True}
        return tags[did].get(n, {"tag-id": ""})
    if rest == ["events"]:
        return get_events(did, q)
    return None


class Handler(BaseHTTPRequestHandler):
    def handle_any(self, method):
        length = int(self.headers.get("Content-Length") or 0)
        data = self.rfile.read(length) if length else b""
        if self.headers.get("Authorization") != AUTH:
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="dombox"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        with lock:
            result = answer(method, url.path, q, json.loads(data) if data.strip() else {})
        out = json.dumps(result).encode()
        self.send_response(404 if result is None else 200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")


certs = tempfile.mkdtemp()
cert, key = os.path.join(certs, "cert.pem"), os.path.join(certs, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert,
                "-days", "2", "-subj", "/CN=dombox"], check=True, capture_output=True)
server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("dombox on https://127.0.0.1:%d/api/" % port, flush=True)
server.serve_forever()
