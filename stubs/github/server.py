#!/usr/bin/env python3
"""Stand-in for GitHub's releases API (api.github.com) and for the update document at
SettingsService.UpdateCheckUrl, built from a folder of release files.

RELEASES/OWNER/REPO/<tag>/ holds one release of that repository: every file is an asset, except
notes.md (the release body) and a file named prerelease (marks it a prerelease). Served:
  GET /version.json                          {"version": newest tag of the program's repository,
                                              "github": that repository's URL}
  GET /repos/OWNER/REPO/releases[?per_page=N] the repository's releases, newest first
  GET /repos/OWNER/REPO/releases/latest      its newest release that is not a prerelease
  GET /download/OWNER/REPO/<tag>/<asset>     the asset, with Range requests (206, 416)
Usage: server.py RELEASES --http PORT [--https PORT --cert FILE --key FILE]
"""
import argparse, json, os, re, ssl, threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, unquote

SKIP = {"notes.md", "prerelease"}
PROGRAM_REPO = "ALNOREX/DLSS-FrameGen-Enabler-and-DLSS5"


def version_key(tag):
    return [int(n) for n in re.findall(r"\d+", tag)]


class Handler(BaseHTTPRequestHandler):
    root = "."

    def releases(self, base, repo):
        out = []
        root = os.path.join(self.root, repo)
        for tag in sorted(os.listdir(root) if os.path.isdir(root) else [], key=version_key, reverse=True):
            d = os.path.join(root, tag)
            if not os.path.isdir(d):
                continue
            notes = os.path.join(d, "notes.md")
            assets = [{"name": n, "size": os.path.getsize(os.path.join(d, n)),
                       "browser_download_url": f"{base}/download/{repo}/{tag}/{n}"}
                      for n in sorted(os.listdir(d)) if n not in SKIP and os.path.isfile(os.path.join(d, n))]
            out.append({"tag_name": tag, "name": tag, "prerelease": os.path.exists(os.path.join(d, "prerelease")),
                        "body": open(notes, encoding="utf-8").read() if os.path.exists(notes) else "",
                        "assets": assets})
        return out

    def send_json(self, value, code=200):
        body = json.dumps(value, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        scheme = "https" if isinstance(self.connection, ssl.SSLSocket) else "http"
        base = f"{scheme}://{self.headers.get('Host', '127.0.0.1')}"
        m = re.fullmatch(r"/repos/([^/]+/[^/]+)/releases(/latest)?/?", path)
        if path == "/version.json":
            rel = self.releases(base, PROGRAM_REPO)
            return self.send_json({"version": rel[0]["tag_name"] if rel else "0.0.0",
                                   "github": "https://github.com/" + PROGRAM_REPO})
        if m and m.group(2):
            stable = [r for r in self.releases(base, m.group(1)) if not r["prerelease"]]
            return self.send_json(stable[0]) if stable else self.send_json({"message": "Not Found"}, 404)
        if m:
            return self.send_json(self.releases(base, m.group(1)))
        m = re.fullmatch(r"/download/([^/]+/[^/]+/[^/]+)/([^/]+)", path)
        file = os.path.join(self.root, m.group(1), m.group(2)) if m else ""
        if not m or m.group(2) in SKIP or not os.path.isfile(file):
            return self.send_json({"message": "Not Found"}, 404)
        self.send_file(file)

    def send_file(self, file):
        size = os.path.getsize(file)
        start, end, code = 0, size - 1, 200
        rng = re.fullmatch(r"bytes=(\d*)-(\d*)", self.headers.get("Range", "") or "")
        if self.headers.get("Range"):
            self.log_message("Range: %s", self.headers.get("Range"))
            if not rng or (rng.group(1) == "" and rng.group(2) == ""):
                return self.unsatisfiable(size)
            if rng.group(1) == "":
                start = max(0, size - int(rng.group(2)))
            else:
                start = int(rng.group(1))
                if rng.group(2):
                    end = min(end, int(rng.group(2)))
            if start >= size or start > end:
                return self.unsatisfiable(size)
            code = 206
        self.send_response(code)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Accept-Ranges", "bytes")
        self.send_header("Content-Length", str(end - start + 1))
        if code == 206:
            self.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        self.end_headers()
        with open(file, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                chunk = f.read(min(65536, left))
                if not chunk:
                    break
                try:
                    self.wfile.write(chunk)
                except (BrokenPipeError, ConnectionResetError):
                    return
                left -= len(chunk)

    def unsatisfiable(self, size):
        self.send_response(416)
        self.send_header("Content-Range", f"bytes */{size}")
        self.send_header("Content-Length", "0")
        self.end_headers()


def main():
    p = argparse.ArgumentParser()
    p.add_argument("releases")
    p.add_argument("--http", type=int, default=8765)
    p.add_argument("--https", type=int, default=0)
    p.add_argument("--cert")
    p.add_argument("--key")
    a = p.parse_args()
    Handler.root = os.path.abspath(a.releases)
    servers = [ThreadingHTTPServer(("127.0.0.1", a.http), Handler)]
    if a.https:
        s = ThreadingHTTPServer(("127.0.0.1", a.https), Handler)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(a.cert, a.key)
        s.socket = ctx.wrap_socket(s.socket, server_side=True)
        servers.append(s)
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
