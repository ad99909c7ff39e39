#!/usr/bin/env python3
"""Stand-in for the DNS-over-HTTPS resolvers dns.alidns.com and doh.pub: HTTPS on port 443 of one
address, GET /resolve or /dns-query with ?name=N&type=1, answered in JSON from zone.txt; a name not
in the zone gets {"Status":3} with no Answer.
Usage: doh.py <address> <certificate> <key> <zone.txt> <ready file>"""
import json, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

ZONE = {}


class Resolver(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path not in ("/resolve", "/dns-query"):
            self.send_error(404)
            return
        name = parse_qs(url.query).get("name", [""])[0].rstrip(".").lower()
        if name in ZONE:
            answer = {"Status": 0, "Answer": [{"name": name, "type": 1, "data": a} for a in ZONE[name]]}
        else:
            answer = {"Status": 3}
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/dns-json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    address, cert, key, zone, ready = sys.argv[1:6]
    for line in open(zone, encoding="utf-8"):
        parts = line.split("#")[0].split()
        if parts:
            ZONE[parts[0].lower()] = parts[1:]
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    server = ThreadingHTTPServer((address, 443), Resolver)
    server.daemon_threads = True
    server.socket = ctx.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    open(ready, "w").close()
    server.serve_forever()


main()
