#!/usr/bin/env python3
# Stand-in for the public lyrics search API (lrclib). Serves GET /api/search?track_name=&artist_name=
# on 127.0.0.1 from lyrics.json beside it: the rows whose track and artist names match the query,
# case-insensitively. The port is the first argument (0 picks a free one); the line
# "port N" on stdout tells which.
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "lyrics.json"), encoding="utf-8") as f:
    ROWS = json.load(f)

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/api/search":
            self.send_error(404)
            return
        q = parse_qs(url.query)
        track = q.get("track_name", [""])[0].lower()
        artist = q.get("artist_name", [""])[0].lower()
        rows = [r for r in ROWS if r["trackName"].lower() == track and (not artist or r["artistName"].lower() == artist)]
        body = json.dumps(rows).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print("port", server.server_port, flush=True)
server.serve_forever()
