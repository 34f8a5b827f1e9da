#!/usr/bin/env python3
"""STAND-IN for the game's servers (launcher web API, login ports, web tunnel), for runs and tests
on this machine only. It is not the real server and listens on 127.0.0.1 only.

  python3 stubs/server/k3server.py FOLDER [--port 8080] [--login 31010,32010,33010]
                                   [--tunnel-port 80] [--manifest NAME] [--slow SECONDS]

Every answer is made from FOLDER and the request:
  GET  <path>                     a file under FOLDER (Range: bytes=N- is honoured)
  GET  <dir>/<NAME>               the manifest of FOLDER/<dir> (a folder holding manifest.meta.json),
                                  made from its files (real sizes and sha256) plus the keys of
                                  manifest.meta.json; NAME is --manifest, or by default any name
                                  that is no file there (the launchers' manifest name stays hidden)
  GET  <dir>/launcher3k.json      FOLDER/<dir>/launcher3k.json with size and sha256 of its "url" file
  GET  <p>api/status.php          {"online","players"}  from FOLDER/<p>state.json
  GET  <p>api/maint.php|maint.json {"on","message","eta"} from state.json "maint"
  GET  <p>api/pvp.json            {"open","msg"}        from state.json "pvp"
  POST <p>api/maintgm.php         account/password checked against FOLDER/gm_accounts.txt
                                  (lines "account:password"); {"ok","msg"}, 403 when refused
  POST <p>api/report.php          the (gzip) body is stored as FOLDER/reports/<code>.json and the
                                  code answered as {"code":"X-D00-HHHHHH"}; {"error"} when unusable
  GET  /k3t<x>/<port> Upgrade     101 when a login port <port> of this stand-in listens, else 502
Game files are every file of the manifest folder but the stand-in's own (state.json, gm_accounts.txt,
manifest.meta.json, launcher3k.json, *.py) and the folders api/, reports/, launcher/ (launcher builds).
state.json: {"online": true, "players": 42, "maint": {"on": false, "message": "", "eta": ""},
             "pvp": {"open": true, "msg": ""}}   (a missing state.json answers 404: "unknown")
The login ports accept a connection and close it. state.json is read on every request, so editing
it changes the answers of a running stand-in.
"""
import argparse, base64, gzip, hashlib, json, os, re, socket, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

A = None                    # parsed arguments
LOGIN = set()               # login ports that listen
SKIP_TOP = {"api", "reports", "launcher"}    # launcher builds go under launcher/
META = {"state.json", "gm_accounts.txt", "manifest.meta.json", "launcher3k.json"}


def sha256(p):
    h = hashlib.sha256()
    with open(p, "rb") as f:
        for b in iter(lambda: f.read(1 << 20), b""):
            h.update(b)
    return h.hexdigest()


def manifest(base):
    """Manifest of the folder `base`: every file under it except the stand-in's own files."""
    try:
        with open(os.path.join(base, "manifest.meta.json"), encoding="utf-8-sig") as f:
            m = json.load(f)
    except FileNotFoundError:
        m = {}
    files = []
    for root, dirs, names in os.walk(base):
        rel_root = os.path.relpath(root, base)
        if rel_root == ".":
            dirs[:] = [d for d in dirs if d not in SKIP_TOP and not d.startswith(".")]
        for n in sorted(names):
            rel = n if rel_root == "." else os.path.join(rel_root, n)
            if n.startswith(".") or n in META or (rel_root == "." and n.endswith(".py")):
                continue
            p = os.path.join(root, n)
            files.append({"path": rel.replace(os.sep, "\\"), "size": os.path.getsize(p), "sha256": sha256(p)})
    m["files"] = sorted(files, key=lambda e: e["path"].lower())
    lo = m.get("launcher")
    if isinstance(lo, dict) and lo.get("url") and os.path.isfile(os.path.join(base, lo["url"])):
        p = os.path.join(base, lo["url"])
        lo["size"], lo["sha256"] = os.path.getsize(p), sha256(p)
    return m


def state(prefix):
    for d in (os.path.join(A.folder, prefix), A.folder):
        p = os.path.join(d, "state.json")
        if os.path.isfile(p):
            with open(p, encoding="utf-8-sig") as f:
                return json.load(f)
    return None


def gm_ok(account, password):
    try:
        with open(os.path.join(A.folder, "gm_accounts.txt"), encoding="utf-8-sig") as f:
            for line in f:
                a, _, p = line.rstrip("\r\n").partition(":")
                if a and a == account and p == password:
                    return True
    except FileNotFoundError:
        pass
    return False


def report(body):
    """Stores one report; returns (status, answer)."""
    if len(body) > 2 * 1024 * 1024:
        return 413, {"error": "report too large"}
    try:
        raw = gzip.decompress(body) if body[:2] == b"\x1f\x8b" else body
        r = json.loads(raw.decode("utf-8"))
        issue, diag = str(r.get("issue", "")), str(r.get("diag", ""))
    except Exception:
        return 400, {"error": "unreadable report"}
    if not re.fullmatch(r"[LDWCO]", issue) or not re.fullmatch(r"[A-Z][0-9]{2}", diag):
        return 400, {"error": "bad issue or diag"}
    d = os.path.join(A.folder, "reports")
    os.makedirs(d, exist_ok=True)
    code = "%s-%s-%s" % (issue, diag, hashlib.sha256(raw + str(time.time()).encode()).hexdigest()[:6].upper())
    with open(os.path.join(d, code + ".json"), "wb") as f:
        f.write(raw)
    return 200, {"code": code}


class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("k3server %s %s\n" % (self.command, self.path))

    def send(self, status, body, ctype="application/json; charset=utf-8", extra=None):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def local(self, path):
        p = os.path.normpath(os.path.join(A.folder, unquote(path).lstrip("/")))
        return p if p == A.folder or p.startswith(A.folder + os.sep) else None

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        path = urlsplit(self.path).path
        t = re.fullmatch(r"/k3t[a-z]*/(\d+)", path)
        if t and self.headers.get("Upgrade", "").lower() == "websocket":
            if int(t.group(1)) not in LOGIN:
                return self.send(502, {"error": "login port not up"})
            acc = base64.b64encode(hashlib.sha1((self.headers.get("Sec-WebSocket-Key", "") +
                                                 "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
            self.send_response(101)
            self.send_header("Upgrade", "websocket")
            self.send_header("Connection", "Upgrade")
            self.send_header("Sec-WebSocket-Accept", acc)
            self.end_headers()
            self.close_connection = True
            return
        api = re.fullmatch(r"/(.*?)api/(status\.php|maint\.php|maint\.json|pvp\.json)", path)
        if api:
            s = state(api.group(1))
            if s is None:
                return self.send(404, {"error": "no state.json"})
            name = api.group(2)
            if name == "status.php":
                return self.send(200, {"online": bool(s.get("online")), "players": s.get("players", 0)})
            if name == "pvp.json":
                p = s.get("pvp") or {}
                return self.send(200, {"open": bool(p.get("open")), "msg": p.get("msg", "")})
            m = s.get("maint") or {}
            return self.send(200, {"on": bool(m.get("on")), "message": m.get("message", ""), "eta": m.get("eta", "")})
        p = self.local(path)
        if p is None:
            return self.send(403, {"error": "outside the folder"})
        d = os.path.dirname(p)
        if not os.path.isfile(p) and os.path.isfile(os.path.join(d, "manifest.meta.json")) and A.manifest in ("", os.path.basename(p)):
            return self.send(200, manifest(d))
        if os.path.basename(path) == "launcher3k.json" and os.path.isfile(p):
            with open(p, encoding="utf-8-sig") as f:
                j = json.load(f)
            o = j.get("launcher3k", j)
            f2 = os.path.join(os.path.dirname(p), str(o.get("url", "")).replace("\\", "/"))
            if o.get("url") and os.path.isfile(f2):
                o["size"], o["sha256"] = os.path.getsize(f2), sha256(f2)
            return self.send(200, j)
        if not os.path.isfile(p):
            return self.send(404, {"error": "not found"})
        size = os.path.getsize(p)
        rng = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        start = int(rng.group(1)) if rng else 0
        if start > size:
            return self.send(416, b"", extra={"Content-Range": "bytes */%d" % size})
        self.send_response(206 if rng else 200)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(size - start))
        if rng:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(p, "rb") as f:
            f.seek(start)
            for b in iter(lambda: f.read(1 << 16), b""):
                self.wfile.write(b)
                if A.slow:
                    time.sleep(A.slow)

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if re.fullmatch(r"/(.*?)api/maintgm\.php", path):
            q = parse_qs(body.decode("utf-8", "replace"))
            acc, pw = q.get("account", [""])[0], q.get("password", [""])[0]
            if gm_ok(acc, pw):
                return self.send(200, {"ok": True, "msg": "GM " + acc + " ปลดล็อกแล้ว"})
            return self.send(403, {"ok": False, "msg": "ปฏิเสธไอดี " + acc + ": รหัสผ่านไม่ถูกต้องหรือไม่ใช่ GM"})
        if re.fullmatch(r"/(.*?)api/report\.php", path):
            return self.send(*report(body))
        self.send(404, {"error": "not found"})


def login_port(port):
    s = socket.socket()
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    try:
        s.bind(("127.0.0.1", port))
    except OSError as e:
        print("k3server: login port %d not opened: %s" % (port, e), flush=True)
        return
    s.listen(16)
    LOGIN.add(port)
    while True:
        c, _ = s.accept()
        c.close()


def main():
    global A
    ap = argparse.ArgumentParser(description="stand-in for the game's servers (loopback only)")
    ap.add_argument("folder")
    ap.add_argument("--port", type=int, default=8080)
    ap.add_argument("--login", default="", help="login ports, comma-separated")
    ap.add_argument("--tunnel-port", type=int, default=0, help="a second HTTP port (the tunnel's port 80)")
    ap.add_argument("--manifest", default="", help="file name the manifest is asked under (default: any missing name)")
    ap.add_argument("--slow", type=float, default=0, help="seconds to wait after each 64 KB sent")
    A = ap.parse_args()
    A.folder = os.path.realpath(A.folder)
    for p in filter(None, A.login.split(",")):
        threading.Thread(target=login_port, args=(int(p),), daemon=True).start()
    servers = [ThreadingHTTPServer(("127.0.0.1", A.port), H)]
    if A.tunnel_port:
        servers.append(ThreadingHTTPServer(("127.0.0.1", A.tunnel_port), H))
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print("k3server on 127.0.0.1:%d serving %s" % (A.port, A.folder), flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
