# TLS front for PantryDesk's outside-server stand-ins (started by start.sh): one HTTPS server that
# answers by Host header for api.geoapify.com and geocoding.geo.census.gov (geocoding/geocoding.py),
# the Sentry DSN host (sentry/sentry.py), and the Backblaze B2 S3 host, whose requests it passes on
# to a local moto S3 server.
import argparse
import http.client
import json
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
sys.dont_write_bytecode = True  # no __pycache__ in the work tree
sys.path.insert(0, os.path.join(HERE, "geocoding"))
sys.path.insert(0, os.path.join(HERE, "sentry"))
import geocoding  # noqa: E402
import sentry  # noqa: E402

# Headers that belong to one connection and are not passed on.
_HOP_BY_HOP = {"connection", "keep-alive", "proxy-connection", "transfer-encoding", "te", "trailer",
               "upgrade", "expect", "host", "content-length"}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "pantrydesk-stub"

    def _body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return bytes(data)
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def _send(self, status, headers, body):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if self.command == "HEAD":
            self.end_headers()
            return
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def _send_json(self, status, obj):
        self._send(status, [("Content-Type", "application/json")], json.dumps(obj).encode())

    def _proxy_s3(self, body):
        conn = http.client.HTTPConnection("127.0.0.1", self.server.moto_port, timeout=120)
        headers = {k: v for k, v in self.headers.items() if k.lower() not in _HOP_BY_HOP}
        # moto reads the bucket from the path only when the Host is not an S3-style name.
        headers["Host"] = f"127.0.0.1:{self.server.moto_port}"
        headers["Content-Length"] = str(len(body))
        try:
            conn.request(self.command, self.path, body=body, headers=headers)
            resp = conn.getresponse()
            data = resp.read()
            out = [(k, v) for k, v in resp.getheaders()
                   if k.lower() not in _HOP_BY_HOP and k.lower() not in ("server", "date")]
            if self.command == "HEAD":
                length = resp.getheader("Content-Length")
                if length is not None:
                    out.append(("Content-Length", length))
            self._send(resp.status, out, data)
        finally:
            conn.close()

    def _dispatch(self):
        body = self._body()
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if host == self.server.s3_host:
            self._proxy_s3(body)
        elif host in ("api.geoapify.com", "geocoding.geo.census.gov"):
            self._send_json(*geocoding.handle(host, self.command, url.path, query))
        elif host == self.server.sentry_host:
            headers = {k.lower(): v for k, v in self.headers.items()}
            self._send_json(*sentry.handle(self.command, url.path, query, headers, body,
                                           self.server.sentry_folder))
        else:
            self._send_json(404, {"error": f"no stand-in for host {host!r}"})

    do_GET = do_PUT = do_POST = do_HEAD = do_DELETE = _dispatch


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--port", type=int, default=443)
    p.add_argument("--cert", required=True)
    p.add_argument("--key", required=True)
    p.add_argument("--moto-port", type=int, required=True)
    p.add_argument("--s3-host", required=True)
    p.add_argument("--sentry-host", required=True)
    p.add_argument("--sentry-folder", required=True)
    a = p.parse_args()

    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.daemon_threads = True
    server.moto_port, server.s3_host = a.moto_port, a.s3_host.lower()
    server.sentry_host, server.sentry_folder = a.sentry_host.lower(), a.sentry_folder
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    # The handshake runs in each connection's own thread, on first read.
    server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.serve_forever()


if __name__ == "__main__":
    main()
