#!/usr/bin/env python3
"""Stand-in for the Management Console (MC) and the SMS gateway: a small HTTP server on loopback.

    python3 stubs/mc_server.py --port 18080 --user admin --password secret --store /tmp/mc

MC (Basic authentication with --user/--password, else 401):
  POST .../rest-service/report/upload      multipart part xmlReport: stores the report in
                                           STORE/reports and answers MC_REPORT_UPLOAD_OK
  POST .../rest-service/report/export/xml  multipart part xmlRequest: answers <reports> with every
                                           stored report that holds all of the request's values
  GET  .../rest-service/time               the server's time in seconds since 1970
It grants no licence.
SMS gateway (reached as an HTTP proxy: http_proxy=http://127.0.0.1:PORT):
  GET .../sendsms.asp?cid=&to=&message=&ver=&prodid=   records the message in STORE/sms.jsonl
                                           and answers which message it queued; an empty
                                           recipient or message gets an error status.
"""
import argparse
import base64
import json
import os
import threading
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

lock = threading.Lock()


def multipart_parts(content_type, body):
    """{name: bytes} of a multipart/form-data body."""
    boundary = content_type.split("boundary=", 1)[1].strip().strip('"').encode()
    parts = {}
    for chunk in body.split(b"--" + boundary)[1:]:
        if chunk.startswith(b"--") or b"\r\n\r\n" not in chunk:
            continue
        head, data = chunk.split(b"\r\n\r\n", 1)
        if data.endswith(b"\r\n"):
            data = data[:-2]
        for field in head.decode("utf-8", "replace").split(";"):
            field = field.strip()
            if field.startswith("name="):
                parts[field[5:].strip('"')] = data
    return parts


def values(element):
    """The non-empty texts of an element tree's leaves."""
    return {e.text.strip() for e in element.iter() if len(e) == 0 and e.text and e.text.strip()}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"

    def answer(self, status, text, reason=None, headers=()):
        data = text.encode("utf-8")
        self.send_response(status, reason)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        expected = base64.b64encode(f"{self.server.user}:{self.server.password}".encode()).decode()
        if self.headers.get("Authorization", "") == "Basic " + expected:
            return True
        self.answer(401, "Unauthorized", headers=[("WWW-Authenticate", 'Basic realm="MC"')])
        return False

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path.endswith("/rest-service/time"):
            self.answer(200, str(int(time.time())))
        elif url.path.endswith("/sendsms.asp"):
            self.send_sms(url.query)
        else:
            self.answer(404, "Not found")

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if not url.path.endswith(("/rest-service/report/upload", "/rest-service/report/export/xml")):
            return self.answer(404, "Not found")
        if not self.authorized():
            return
        parts = multipart_parts(self.headers.get("Content-Type", ""), body)
        if url.path.endswith("/upload"):
            self.upload(parts.get("xmlReport"))
        else:
            self.export(parts.get("xmlRequest"))

    def upload(self, report):
        try:
            ET.fromstring(report)
        except (ET.ParseError, TypeError):
            return self.answer(400, "MC_REPORT_UPLOAD_INVALID_XML")
        folder = os.path.join(self.server.store, "reports")
        with lock:
            os.makedirs(folder, exist_ok=True)
            name = os.path.join(folder, "%06d.xml" % (len(os.listdir(folder)) + 1))
            with open(name, "wb") as f:
                f.write(report)
        self.answer(200, "MC_REPORT_UPLOAD_OK")

    def export(self, request):
        try:
            wanted = values(ET.fromstring(request))
        except (ET.ParseError, TypeError):
            return self.answer(400, "Invalid export request")
        folder = os.path.join(self.server.store, "reports")
        found = []
        for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
            with open(os.path.join(folder, name), "rb") as f:
                report = ET.fromstring(f.read())
            if wanted <= values(report):
                found.append(ET.tostring(report, encoding="unicode"))
        self.answer(200, "<reports>" + "".join(found) + "</reports>")

    def send_sms(self, query):
        fields = {}
        for pair in query.split("&"):
            key, _, value = pair.partition("=")
            fields[key] = unquote(value)
        if not fields.get("to") or not fields.get("message"):
            missing = "recipient" if not fields.get("to") else "message"
            return self.answer(400, "Error", reason="Error: the %s is empty" % missing)
        path = os.path.join(self.server.store, "sms.jsonl")
        with lock:
            number = sum(1 for _ in open(path, encoding="utf-8")) + 1 if os.path.exists(path) else 1
            record = {"id": number, "cid": fields.get("cid", ""), "to": fields["to"], "message": fields["message"],
                      "ver": fields.get("ver", ""), "prodid": fields.get("prodid", "")}
            with open(path, "a", encoding="utf-8") as f:
                f.write(json.dumps(record, ensure_ascii=False) + "\n")
        self.answer(200, "OK: message %d to %s queued: %s" % (number, fields["to"], fields["message"]))


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", default="secret")
    parser.add_argument("--store", default="mc-store")
    args = parser.parse_args()
    os.makedirs(args.store, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.user, server.password, server.store = args.user, args.password, args.store
    server.serve_forever()


if __name__ == "__main__":
    main()
