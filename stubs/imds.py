#!/usr/bin/env python3
"""Stand-in for the EC2 instance metadata service, for use off EC2.

Serves on 127.0.0.1:PORT the paths that AWSSDK.Core's EC2InstanceMetadata reads:
a session token, the instance id and one network interface with its VPC id.
Usage: python3 stubs/imds.py PORT INSTANCE_ID VPC_ID
"""
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, INSTANCE_ID, VPC_ID = int(sys.argv[1]), sys.argv[2], sys.argv[3]
MAC = "0e:00:00:00:00:01"
MACS = "/latest/meta-data/network/interfaces/macs/"
PATHS = {
    "/latest/meta-data/instance-id": INSTANCE_ID,
    MACS: MAC + "/",
    MACS + MAC + "/": "vpc-id",
    MACS + MAC + "/vpc-id": VPC_ID,
}


class Handler(BaseHTTPRequestHandler):
    def answer(self, body):
        data = body.encode() if body is not None else b""
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_PUT(self):
        self.answer(secrets.token_hex(16) if self.path == "/latest/api/token" else None)

    def do_GET(self):
        self.answer(PATHS.get(self.path))

    def log_message(self, format, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
