#!/usr/bin/env python3
# Stand-in for the maker's web server: the location API that DOMController.FetchEvents and
# saveState call (getDevicesForLocationDom, savelogs.php, savelasteventsinfodom.php,
# savestatedom.php). Plain HTTP on 127.0.0.1; state in memory, loaded from a JSON seed
# (stubs/webserver.json is the plain one). Each save is printed on the output.
# With UPDATES, it also serves that folder's files (latest.txt, VERSION.zip) at
# /updates/domagent/FILE, also to a proxy request (DOMUpdate reaches it through http_proxy).
# Usage: python3 webserver.py PORT SEED.json [UPDATES]
import hashlib, json, os, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

port, seed, updates = int(sys.argv[1]), sys.argv[2], (sys.argv[3:] or [None])[0]
with open(seed) as f:
    state = json.load(f)
lock = threading.Lock()


def md5(text):
    return hashlib.md5(str(text).encode()).hexdigest()


LOCATION = md5(state["location_id"])
COMPANY = md5(state["company_name"] + ":" + state["scd_code"])


def device_by_serial(serial):
    return next((d for d in state["devices"] if md5(d["DID"]) == serial), None)


def devices_for_location(location, company):
    if location != LOCATION or company != COMPANY:
        return None
    devices = ["^^".join(str(d[k]) for k in ("n", "ip", "user", "password", "last_event_sequence",
                                            "last_event_id", "DID", "timezone_offset")) for d in state["devices"]]
    return json.dumps(state["users"]) + "<||>" + "||".join(devices)


def save(name, q, form):
    if q.get("location_id") != LOCATION or q.get("p") != COMPANY:
        return None
    if name == "savelogs.php":
        device = next((d for d in state["devices"] if d["DID"] == form.get("device", "").split("^^")[0]), None)
        signed = form.get("logs", "")
    elif name == "savelasteventsinfodom.php":
        device = device_by_serial(q.get("serial_number"))
        signed = form.get("last_event_sequence", "") + form.get("last_event_id", "")
    elif name == "savestatedom.php":
        device = device_by_serial(q.get("serial_number"))
        signed = "*****".join(form.get(k, "") for k in ("status", "battery_level", "operating_mode"))
    else:
        return None
    if device is None or md5(signed) != q.get("extra_p"):
        return None
    if name == "savelasteventsinfodom.php":
        device["last_event_sequence"] = form["last_event_sequence"]
        device["last_event_id"] = form["last_event_id"]
    print(name, device["DID"], json.dumps(form), flush=True)
    return "OK"


class Handler(BaseHTTPRequestHandler):
    def reply(self, text):
        out = text.encode() if isinstance(text, str) else text or b""
        self.send_response(404 if text is None else 200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def do_GET(self):
        path = urlsplit(self.path).path
        parts = path.split("/")
        if updates and path.startswith("/updates/domagent/"):
            file = os.path.join(updates, os.path.basename(path))
            if os.path.isfile(file):
                with open(file, "rb") as f:
                    return self.reply(f.read())
        if len(parts) >= 3 and parts[-3] == "getDevicesForLocationDom":
            with lock:
                return self.reply(devices_for_location(parts[-2], parts[-1]))
        self.reply(None)

    def do_POST(self):
        url = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode(), keep_blank_values=True).items()}
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        with lock:
            self.reply(save(url.path.split("/")[-1], q, form))


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print("web server on http://127.0.0.1:%d/" % port, flush=True)
server.serve_forever()
