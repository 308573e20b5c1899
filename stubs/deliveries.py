#!/usr/bin/env python3
"""Stand-in for the deliveries web service, the download host and the AWS bucket (not the real services).

Usage: deliveries.py PORT FOLDER. GET serves FOLDER's files. POST .../IMKeyDeliverySuccess takes the ASMX
HTTP POST form fields natCode, clinSysID, installerVersion, message and success, appends the delivery to
FOLDER/deliveries.log and answers the ASMX boolean: true, or false when natCode is empty.
"""
import functools
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


class Handler(SimpleHTTPRequestHandler):
    def do_POST(self):
        if not self.path.endswith("/IMKeyDeliverySuccess"):
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        fields = {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}
        accepted = bool(fields.get("natCode"))
        if accepted:
            with open(f"{self.directory}/deliveries.log", "a") as log:
                log.write("\t".join(fields.get(k, "") for k in ("natCode", "clinSysID", "installerVersion", "success", "message")) + "\n")
        reply = f'<?xml version="1.0" encoding="utf-8"?>\n<boolean xmlns="http://tempuri.org/">{str(accepted).lower()}</boolean>'.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=sys.argv[2])).serve_forever()
