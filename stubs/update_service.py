#!/usr/bin/env python3
"""Stand-in for the myGP Buddy update and authentication web service, which this machine cannot reach.

Serves, on localhost, what the Widget Manager asks of it:
  GET /v1/installers                               the installers in the folder it is given
  GET /v1/installers/download/{installerId}        that installer's bytes (404 for an unknown id)
  GET /practitioner-authentication/actuator/health {"status": "UP"}
An installer is a file named TYPE_VERSION_BUILD.msi (BW for Buddy, BWM for the Widget Manager);
its id is the name without .msi.

Usage: python3 stubs/update_service.py INSTALLERS_FOLDER [PORT]   (port 5080 by default, as in the settings)
"""
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

INSTALLER_NAME = re.compile(r"^(?P<type>[A-Za-z]+)_(?P<version>.+)_(?P<build>\d+)\.msi$")
DOWNLOAD_PREFIX = "/v1/installers/download/"


def installers(folder):
    found = []
    for name in sorted(os.listdir(folder)):
        match = INSTALLER_NAME.match(name)
        if match:
            found.append({
                "installerId": name[:-len(".msi")],
                "type": match["type"],
                "productVersion": match["version"],
                "buildVersion": int(match["build"]),
                "file": name,
            })
    return found


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/v1/installers":
            self.send(200, json.dumps({"data": installers(self.server.folder)}).encode(), "application/json")
        elif path.startswith(DOWNLOAD_PREFIX):
            wanted = path[len(DOWNLOAD_PREFIX):]
            installer = next((i for i in installers(self.server.folder) if i["installerId"] == wanted), None)
            if installer is None:
                self.send(404, b"unknown installer", "text/plain")
            else:
                with open(os.path.join(self.server.folder, installer["file"]), "rb") as f:
                    self.send(200, f.read(), "application/octet-stream")
        elif path == "/practitioner-authentication/actuator/health":
            self.send(200, json.dumps({"status": "UP"}).encode(), "application/json")
        else:
            self.send(404, b"not found", "text/plain")

    def send(self, status, body, content_type):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 5080), Handler)
    server.folder = sys.argv[1]
    print(f"update service stand-in on port {server.server_port}, installers from {server.folder}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
