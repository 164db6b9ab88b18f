#!/usr/bin/env python3
# Stand-in for the update server and the two connectivity endpoints, which can't be reached here:
# a static file server on 127.0.0.1 serving FOLDER, that also answers proxy-form request lines
# (an absolute URL, as sent through http_proxy) by their path.
# Usage: python3 stubs/update_server.py PORT FOLDER
import functools
import sys
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit


class Handler(SimpleHTTPRequestHandler):
    def parse_request(self):
        ok = super().parse_request()
        if ok and "://" in self.path:
            self.path = urlsplit(self.path).path or "/"
        return ok


handler = functools.partial(Handler, directory=sys.argv[2])
ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()
