#!/usr/bin/env python3
# Stand-in for the report server that RLA posts its results to (ReportResults): it listens on
# 127.0.0.1 at the port that the Server setting of src/RLA.ini names, takes the form POST at
# whatever path it comes to, appends each report's fields as one line to the log file
# (first argument, default /tmp/rla-reports.log) and answers 200.
import http.server
import os
import sys
import urllib.parse

LOG = sys.argv[1] if len(sys.argv) > 1 else "/tmp/rla-reports.log"


def settings_port():
    ini = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "RLA.ini")
    with open(ini) as f:
        for line in f:
            key, _, value = line.partition("=")
            if key.strip() == "Server":
                return urllib.parse.urlsplit(value.strip()).port or 80
    raise SystemExit("no Server setting in " + ini)


class ReportHandler(http.server.BaseHTTPRequestHandler):
    # Keeps the connection open between reports, as the agent's web requests expect
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("latin-1")
        fields = urllib.parse.parse_qsl(body, keep_blank_values=True)
        with open(LOG, "a") as log:
            log.write(" ".join("%s=%s" % field for field in fields) + "\n")
        self.answer(200, b"OK\n")

    def answer(self, code, text):
        self.send_response(code)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)


if __name__ == "__main__":
    port = settings_port()
    print("Report server stand-in on 127.0.0.1:%d, logging to %s" % (port, LOG), flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), ReportHandler).serve_forever()
