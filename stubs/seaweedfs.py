#!/usr/bin/env python3
"""SeaweedFS stand-in for the tests: not SeaweedFS, but a small working replacement written from
what Ultility (NewSeaweedAssign, UploadFileSeaweed) and SeaweedFs (the filer client) call. One
loopback port serves the master, the volume and the filer; files are kept in memory as real bytes.

  master  GET  /dir/assign[?ttl=&count=&collection=]  -> {fid, url, publicUrl, count}
  volume  POST /{fid}  (multipart, first file part)   -> {name, size}; GET /{fid} returns it
  filer   PUT /path [op=append], GET /path [Range], HEAD /path?metadata=true, DELETE /path,
          POST /move and /copy {from, to}, GET /folder/?recursive=true&limit=N -> {"Entries": [...]}
The filer's collection query is accepted and ignored: paths form one namespace.

Usage: python3 stubs/seaweedfs.py PORT
"""
import email.parser
import email.policy
import itertools
import json
import re
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

FID = re.compile(r"^/\d+,[0-9a-f]+$")
# Request headers that describe the request, not the stored file.
NOT_METADATA = {"host", "content-length", "transfer-encoding", "connection", "expect", "user-agent",
                "accept", "accept-encoding", "authorization", "traceparent"}
lock = threading.Lock()
volume = {}   # fid -> (bytes, content type, name)
files = {}    # path -> {"data": bytearray, "meta": {header: value}}
counter = itertools.count(1)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    return bytes(data)
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def reply(self, status, data=b"", headers=None, head=False):
        if isinstance(data, (dict, list)):
            data = json.dumps(data).encode()
            headers = {"Content-Type": "application/json", **(headers or {})}
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if not head:
            self.wfile.write(data)

    def parts(self):
        url = urlsplit(self.path)
        return unquote(url.path), {k: v[-1] for k, v in parse_qs(url.query).items()}

    def do_GET(self, head=False):
        path, query = self.parts()
        if path == "/dir/assign":
            count = int(query.get("count") or 1)
            fid = f"{next(counter)},{secrets.token_hex(6)}"
            host = f"127.0.0.1:{self.server.server_port}"
            return self.reply(200, {"fid": fid, "url": host, "publicUrl": host, "count": count})
        with lock:
            if FID.match(path):
                if path not in volume:
                    return self.reply(404, {"error": "not found"})
                data, ctype, _ = volume[path]
                return self.reply(200, data, {"Content-Type": ctype}, head)
            entry = files.get(path)
            if entry is not None:
                data = bytes(entry["data"])
                headers = dict(entry["meta"])
                m = re.match(r"bytes=(\d*)-(\d*)$", self.headers.get("Range", ""))
                if m and not head:
                    start = int(m.group(1) or 0)
                    end = min(int(m.group(2)) if m.group(2) else len(data) - 1, len(data) - 1)
                    headers["Content-Range"] = f"bytes {start}-{end}/{len(data)}"
                    return self.reply(206, data[start:end + 1], headers)
                return self.reply(200, data, headers, head)
            folder = path.rstrip("/") + "/"
            under = sorted(p for p in files if p.startswith(folder)
                           and (query.get("recursive") == "true" or "/" not in p[len(folder):]))
        if not under:
            return self.reply(404, {"error": "not found"}, head=head)
        limit = int(query.get("limit") or 1000)
        entries = [{"FullPath": p, "FileSize": len(files[p]["data"])} for p in under[:limit]]
        return self.reply(200, {"Path": folder.rstrip("/") or "/", "Entries": entries}, head=head)

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_PUT(self):
        path, query = self.parts()
        data = self.body()
        meta = {k: v for k, v in self.headers.items() if k.lower() not in NOT_METADATA}
        with lock:
            entry = files.get(path)
            if query.get("op") == "append" and entry is not None:
                entry["data"] += data
            else:
                files[path] = {"data": bytearray(data), "meta": meta}
        self.reply(201, {"name": path.rsplit("/", 1)[-1], "size": len(data)})

    def do_POST(self):
        path, _ = self.parts()
        data = self.body()
        if path in ("/move", "/copy"):
            req = json.loads(data or b"{}")
            with lock:
                entry = files.get(req.get("from"))
                if entry is None:
                    return self.reply(404, {"error": "not found"})
                files[req["to"]] = {"data": bytearray(entry["data"]), "meta": dict(entry["meta"])}
                if path == "/move":
                    del files[req["from"]]
            return self.reply(200, {})
        if not FID.match(path):
            return self.reply(404, {"error": "not found"})
        raw = f"Content-Type: {self.headers.get('Content-Type')}\r\n\r\n".encode() + data
        msg = email.parser.BytesParser(policy=email.policy.default).parsebytes(raw)
        part = next((p for p in msg.iter_parts() if p.get_filename() is not None), None)
        if part is None:
            return self.reply(400, {"error": "no file part"})
        content = part.get_payload(decode=True) or b""
        with lock:
            volume[path] = (content, part.get_content_type(), part.get_filename())
        self.reply(201, {"name": part.get_filename(), "size": len(content)})

    def do_DELETE(self):
        path, _ = self.parts()
        with lock:
            if files.pop(path, None) is None and volume.pop(path, None) is None:
                return self.reply(404, {"error": "not found"})
        self.reply(204)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
