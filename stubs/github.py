# Stand-in HTTPS pentru GitHub (api.github.com, github.com, objects/release-assets.githubusercontent.com):
# servește „ultima versiune” Ghostscript și fișierul instalatorului dat ca argument.
# Folosire: /usr/bin/python3 stubs/github.py <gs…w64.exe> [port]; scrie „gata” când ascultă.
import hashlib, http.server, json, os, re, ssl, sys

cale = sys.argv[1]; port = int(sys.argv[2]) if len(sys.argv) > 2 else 443
nume = os.path.basename(cale)
m = re.fullmatch(r"gs(\d+)(\d\d)(\d)w64\.exe", nume, re.I)
if not m: sys.exit("github.py: nume de fișier neașteptat: " + nume)
eticheta = "gs" + "".join(m.groups())
versiune = "%d.%s.%s" % (int(m.group(1)), m.group(2), m.group(3))
with open(cale, "rb") as f: date = f.read()
cale_api = "/repos/ArtifexSoftware/ghostpdl-downloads/releases/latest"
cale_desc = "/ArtifexSoftware/ghostpdl-downloads/releases/download/%s/%s" % (eticheta, nume)
cale_obiect = "/github-production-release-asset/ghostpdl-downloads/" + nume
raspuns_api = json.dumps({
    "tag_name": eticheta, "name": "Ghostscript/GhostPDL " + versiune,
    "assets": [{"name": nume, "size": len(date), "content_type": "application/octet-stream",
                "browser_download_url": "https://github.com" + cale_desc,
                "digest": "sha256:" + hashlib.sha256(date).hexdigest()}]}).encode()

class Cereri(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"; timeout = 60
    def trimite(self, cod, corp=b"", tip="application/json", antete=()):
        self.send_response(cod)
        for k, v in antete: self.send_header(k, v)
        self.send_header("Content-Type", tip); self.send_header("Content-Length", str(len(corp)))
        self.end_headers()
        if self.command != "HEAD": self.wfile.write(corp)
    def do_GET(self):
        gazda = (self.headers.get("Host") or "").split(":")[0].lower()
        drum = self.path.split("?")[0]
        if gazda == "api.github.com" and drum == cale_api:
            self.trimite(200, raspuns_api)
        elif gazda == "github.com" and drum == cale_desc:
            self.trimite(302, antete=[("Location", "https://objects.githubusercontent.com" + cale_obiect)])
        elif gazda in ("objects.githubusercontent.com", "release-assets.githubusercontent.com") and drum == cale_obiect:
            self.trimite(200, date, "application/octet-stream")
        else:
            self.trimite(404, b'{"message":"Not Found"}')
    do_HEAD = do_GET
    def log_message(self, *a): pass

ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); ctx.minimum_version = ssl.TLSVersion.TLSv1_2
generat = os.path.join(os.path.dirname(os.path.abspath(__file__)), "generat")
ctx.load_cert_chain(os.path.join(generat, "server.pem"), os.path.join(generat, "server.key"))
class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True
    def finish_request(self, sock, adresa):  # negocierea TLS pe firul cererii, nu pe cel care acceptă
        sock.settimeout(60)
        try: s = ctx.wrap_socket(sock, server_side=True)
        except (ssl.SSLError, OSError): return
        try: super().finish_request(s, adresa)
        finally: s.close()
    def handle_error(self, cerere, adresa):  # clienți care închid conexiunea: fără jurnal
        if not isinstance(sys.exc_info()[1], OSError): super().handle_error(cerere, adresa)
server = Server(("127.0.0.1", port), Cereri)
print("gata", flush=True)
try: server.serve_forever()
except KeyboardInterrupt: pass
