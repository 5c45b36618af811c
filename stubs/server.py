# Stand-in for the vendor's server: python3 server.py PORT VERSION. /license always refuses,
# /version answers VERSION, POST /sync keeps the lines in sync.txt.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer("InvalidLicense" if "license" in self.path else sys.argv[2])

    def do_POST(self):
        open("sync.txt", "wb").write(self.rfile.read(int(self.headers["Content-Length"])))
        self.answer("")

    def answer(self, text):
        self.send_response(200)
        self.end_headers()
        self.wfile.write(text.encode())


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
