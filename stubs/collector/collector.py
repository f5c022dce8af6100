#!/usr/bin/env python3
# Stand-in for the Renmelor collector: a small loopback server that takes the agent's POSTed
# monitoring data and keeps every item it received, with the API key it came with, as one JSON
# line each in a file (and one short line on its console), so a run can be read back.
#
#   python3 stubs/collector/collector.py --port 5050 --file /tmp/collector.jsonl
#
# POST <any path>   body: a JSON array of monitoring items, or one item; header
#                   "Authorization: ApiKey <key>". Each item is stored as
#                   {"apiKey": key, "path": path, "item": item}. Answers 200 {"received": n},
#                   or 400 for a body that is not JSON (or not objects).
# GET /items        the JSON array of all lines stored since it started.
# Python 3 standard library only; it binds 127.0.0.1 only.

import argparse
import json
import os
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Store:
    """The stored lines, in memory and appended to the file."""

    def __init__(self, path):
        self.lock = threading.Lock()
        self.lines = []
        self.file = open(path, "a", encoding="utf-8")

    def add(self, entries):
        with self.lock:
            for entry in entries:
                self.file.write(json.dumps(entry, separators=(",", ":")) + "\n")
                self.lines.append(entry)
            self.file.flush()
            os.fsync(self.file.fileno())

    def all(self):
        with self.lock:
            return list(self.lines)


def api_key_of(header):
    """"ApiKey <key>" gives <key>; any other value is kept whole; no header gives None."""
    if header is None:
        return None
    header = header.strip()
    if header[:7].lower() == "apikey ":
        return header[7:].strip()
    return header


class Handler(BaseHTTPRequestHandler):
    store = None
    protocol_version = "HTTP/1.1"

    def send_json(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length).decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            self.send_json(400, {"error": "body is not JSON"})
            return
        items = body if isinstance(body, list) else [body]
        if not all(isinstance(item, dict) for item in items):
            self.send_json(400, {"error": "items must be JSON objects"})
            return
        api_key = api_key_of(self.headers.get("Authorization"))
        self.store.add([{"apiKey": api_key, "path": self.path, "item": item} for item in items])
        for item in items:
            print("%s %s %s" % (api_key, item.get("type"), item.get("id")), flush=True)
        self.send_json(200, {"received": len(items)})

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/") == "/items":
            self.send_json(200, self.store.all())
        else:
            self.send_json(404, {"error": "not found"})

    def log_message(self, format, *args):
        # One line per item is printed by do_POST; the request log would only add noise.
        pass


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Renmelor collector (127.0.0.1 only).")
    parser.add_argument("--port", type=int, default=5050)
    parser.add_argument("--file", default="collector.jsonl")
    args = parser.parse_args()

    Handler.store = Store(args.file)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("collector listening on http://127.0.0.1:%d, writing %s" % (server.server_address[1], args.file), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
