#!/usr/bin/env python3
# Stand-in for the Google Drive API v3, which can't be reached here: serves files.list by parent and
# files.get with alt=media on 127.0.0.1 from a folder on disk, where a folder's id is its path under that folder.
# Usage: drive.py FOLDER [PORT]; prints the port it listens on.
import datetime, json, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

root = os.path.abspath(sys.argv[1])

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        parent = re.search(r"'(.*)' in parents", query.get("q", [""])[0])
        path = os.path.join(root, parent.group(1) if parent else urllib.parse.unquote(url.path[len("/files/"):]))
        if url.path == "/files" and parent and os.path.isdir(path):
            files = []
            for name in sorted(os.listdir(path)):
                full = os.path.join(path, name)
                time = datetime.datetime.fromtimestamp(os.path.getmtime(full), datetime.timezone.utc)
                folder = os.path.isdir(full)
                files.append({"id": os.path.relpath(full, root), "name": name, "size": str(os.path.getsize(full)),
                              "mimeType": "application/vnd.google-apps.folder" if folder else "application/octet-stream",
                              "modifiedTime": time.strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"})
            self.reply(200, json.dumps({"files": files}).encode())
        elif url.path.startswith("/files/") and query.get("alt") == ["media"] and os.path.isfile(path):
            self.reply(200, open(path, "rb").read())
        else:
            self.reply(404, b'{"error": {"code": 404}}')

    def reply(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
