#!/usr/bin/env python3
# Stand-in for the update server, which can't be had here: serves the releases
# kept in FOLDER (one subfolder a release, e.g. App/ and Updater/) on 127.0.0.1.
# It is reached as an HTTP proxy (http_proxy), so it serves by the path alone.
#   GET /                       -> OK
#   GET /<Name>/                -> {"files":[{"file":..,"path":"/sub/","checksum":<sha-256>},..]}
#   GET /<Name>/Zip/updates.zip -> zip of FOLDER/<Name>/
# Usage: python3 stubs/update_server.py PORT FOLDER
import hashlib, io, json, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

FOLDER = sys.argv[2]


def release_files(release):
    for folder, _, names in sorted(os.walk(release)):
        for name in sorted(names):
            full = os.path.join(folder, name)
            yield full, os.path.relpath(full, release).replace(os.sep, "/")


def file_list(release):
    files = []
    for full, rel in release_files(release):
        folder = os.path.dirname(rel)
        with open(full, "rb") as f:
            checksum = hashlib.sha256(f.read()).hexdigest()
        files.append({"file": os.path.basename(rel), "path": "/" + folder + "/" if folder else "/", "checksum": checksum})
    return json.dumps({"files": files}).encode()


def zip_of(release):
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as zip:
        for full, rel in release_files(release):
            zip.write(full, rel)
    return data.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = [p for p in urlsplit(self.path).path.split("/") if p]
        release = os.path.join(FOLDER, parts[0]) if parts else None
        if not parts:
            self.answer(b"OK")
        elif not os.path.isdir(release):
            self.answer(b"Not found", 404)
        elif len(parts) == 1:
            self.answer(file_list(release), content_type="application/json")
        elif parts[1:] == ["Zip", "updates.zip"]:
            self.answer(zip_of(release), content_type="application/zip")
        else:
            self.answer(b"Not found", 404)

    def answer(self, body, status=200, content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
