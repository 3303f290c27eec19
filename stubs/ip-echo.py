#!/usr/bin/env python3
"""A stand-in for the public IP echo service that the setting ConnectivityCheckUrl names:
answers each GET with the caller's IP as plain text. Usage: ip-echo.py PORT (on 127.0.0.1)."""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Echo(BaseHTTPRequestHandler):
    def do_GET(self):
        body = self.client_address[0].encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Echo).serve_forever()
