#!/usr/bin/env python3
"""STAND-IN for the companion web service that TalnerelWebUrl points at.

GET <any path but /records>  -> the jid -> register-URL list, a JSON object (one companion jid)
POST <register URL>          -> "OK"; the body (an XmppCommandT with cmdId 4104 register or
                                4105 unregister) is recorded
GET /records                 -> the recorded POSTs, a JSON list of {"path", "cmdId", "jid"}
Usage: companion.py HOST PORT [COMPANION_JID]   (HOST is 127.0.0.1 in every run)
"""
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HOST, PORT = sys.argv[1], int(sys.argv[2])
JID = sys.argv[3] if len(sys.argv) > 3 else "companion@chat.example"
records, lock = [], threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, body, kind="application/json"):
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/records":
            with lock:
                self.reply(json.dumps(records))
        else:
            self.reply(json.dumps({JID: "http://%s:%d/register/%s" % (HOST, PORT, JID)}))

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            command = json.loads(body.decode("utf-8"))
        except ValueError:
            command = {}
        with lock:
            records.append({"path": self.path, "cmdId": command.get("cmdId"), "jid": command.get("jid")})
        self.reply("OK", "text/plain")

    do_post = do_POST  # WebClient.UploadData is called with the method "post"

    def log_message(self, format, *args):
        pass


ThreadingHTTPServer((HOST, PORT), Handler).serve_forever()
