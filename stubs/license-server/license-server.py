#!/usr/bin/env python3
# Stand-in for the licence server (the real one cannot be had here). It answers LicenseService's
# POST api/activate and api/validate on 127.0.0.1 and ALWAYS refuses: {"valid": false, "error": ...}.
# Usage: license-server.py [port], default 8790 (the LicenseServerUrl default); port 0 takes a free
# one. It prints the address it listens on, then serves until it is ended.
import http.server, json, sys

class Refuse(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        # The request is read and dropped; HttpClient sends its JSON in chunks.
        if self.headers.get("Transfer-Encoding") == "chunked":
            while (size := int(self.rfile.readline(), 16)) > 0:
                self.rfile.read(size + 2)
            self.rfile.readline()
        else:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"valid": False, "error": "This license server stand-in refuses every license."}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass

server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8790), Refuse)
print(f"http://127.0.0.1:{server.server_port}/", flush=True)
server.serve_forever()
