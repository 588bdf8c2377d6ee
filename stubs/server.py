#!/usr/bin/python3
# Înlocuitor local pentru serverul propriu al programului ComprimaPDF (semnal + activare),
# folosit aici pentru că serverul real nu poate fi accesat. Primește semnalele trimise de
# Semnal.Trimite și cererile de activare trimise de Licenta.Cere, verifică semnătura HMAC
# și câmpurile, apoi notează evenimentele într-un fișier JSONL. Activarea e refuzată
# întotdeauna: acest server nu emite nicio licență.
# Doar biblioteca standard Python; ascultă numai pe 127.0.0.1.
import argparse
import hashlib
import hmac
import json
import re
import signal
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

MAX_CORP = 64 * 1024
RE_GUID = re.compile(r"[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")
RE_HASH = re.compile(r"[0-9a-fA-F]{64}")
EVENIMENTE = ("instalare", "pornire", "dezinstalare")
TIPURI = ("instalare", "portabil")


def e_text(v):
    return isinstance(v, str)


def e_întreg(v):  # întreg JSON >= 0; true/false nu contează drept număr
    return isinstance(v, int) and not isinstance(v, bool) and v >= 0


def potrivit(expresie):
    return lambda v: isinstance(v, str) and expresie.fullmatch(v) is not None


e_guid, e_hash = potrivit(RE_GUID), potrivit(RE_HASH)


# Câmpurile cerute (nume → verificare), în ordinea în care le trimite clientul
CÂMPURI_SEMNAL = [
    ("instalare", e_guid), ("calculator", e_text), ("nume_calculator", e_text),
    ("windows", e_text), ("versiune_aplicatie", e_text), ("versiune_gs", e_text),
    ("eveniment", lambda v: v in EVENIMENTE), ("fisiere", e_întreg),
    ("octeti_economisiti", e_întreg),
]
CÂMPURI_ACTIVARE = [
    ("instalare", e_guid), ("hash_instalare", e_hash), ("tip", lambda v: v in TIPURI),
    ("nume_calculator", e_text), ("versiune_aplicatie", e_text),
]
OPȚIONALE_SEMNAL = [("hash_instalare", e_hash)]
OPȚIONALE_ACTIVARE = [("id_licenta", e_întreg)]


def câmp_greșit(d, cerute, opționale):
    """Numele primului câmp lipsă sau greșit; None dacă totul e în regulă."""
    for nume, ok in cerute:
        if nume not in d or not ok(d[nume]):
            return nume
    for nume, ok in opționale:
        if nume in d and not ok(d[nume]):
            return nume
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # permite „Expect: 100-continue” trimis de HttpWebRequest
    server_version = "ComprimaPDF-inlocuitor"
    sys_version = ""

    def log_message(self, format, *args):
        pass  # fără o linie pentru fiecare cerere

    def răspunde(self, cod, obiect):
        corp = json.dumps(obiect, ensure_ascii=False).encode("utf-8")
        self.send_response(cod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(corp)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(corp)
        self.close_connection = True

    def eroare(self, cod, mesaj):
        self.răspunde(cod, {"ok": False, "eroare": mesaj})

    def negăsit(self):
        self.eroare(404, "adresă necunoscută")

    do_GET = do_PUT = do_DELETE = do_PATCH = negăsit

    def do_POST(self):
        cale = urlsplit(self.path).path
        if cale not in ("/api/semnal.php", "/api/activare.php"):
            return self.negăsit()
        try:
            lungime = int(self.headers.get("Content-Length", ""))
        except ValueError:
            return self.eroare(400, "Content-Length")
        if lungime < 0 or lungime > MAX_CORP:
            return self.eroare(400, "Content-Length")
        corp = self.rfile.read(lungime)
        așteptat = hmac.new(self.server.cheie, corp, hashlib.sha256).hexdigest().encode("ascii")
        primit = self.headers.get("X-CPDF-Semnatura", "").encode("latin-1", "replace")
        if not hmac.compare_digest(primit, așteptat):
            return self.eroare(403, "semnătură invalidă")
        try:
            d = json.loads(corp.decode("utf-8"))
        except (UnicodeDecodeError, ValueError):
            return self.eroare(400, "json")
        if not isinstance(d, dict):
            return self.eroare(400, "json")
        if cale == "/api/semnal.php":
            self.semnal(d)
        else:
            self.activare(d)

    def semnal(self, d):
        greșit = câmp_greșit(d, CÂMPURI_SEMNAL, OPȚIONALE_SEMNAL)
        if greșit:
            return self.eroare(400, greșit)
        self.server.notează({k: d.get(k) for k in (
            "eveniment", "instalare", "hash_instalare", "fisiere", "octeti_economisiti",
            "versiune_aplicatie", "versiune_gs")})
        a = self.server.argumente
        self.răspunde(200, {"ok": True, "ultima_versiune": a.ultima_versiune,
                            "url_descarcare": a.url_descarcare, "note": a.note,
                            "versiune_minima": a.versiune_minima})

    def activare(self, d):
        greșit = câmp_greșit(d, CÂMPURI_ACTIVARE, OPȚIONALE_ACTIVARE)
        if greșit:
            return self.eroare(400, greșit)
        self.server.notează(dict({k: d.get(k) for k in (
            "instalare", "hash_instalare", "tip", "versiune_aplicatie", "id_licenta")},
            eveniment="activare", stare="refuzata"))
        # Înlocuitorul nu emite licențe: orice cerere corectă e refuzată
        self.răspunde(200, {"ok": True, "stare": "refuzata"})


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def __init__(self, adresă, argumente):
        super().__init__(adresă, Handler)
        self.argumente = argumente
        self.cheie = argumente.cheie.encode("utf-8")  # ca Encoding.UTF8.GetBytes(CheieHmac)
        self.blocare = threading.Lock()

    def notează(self, înregistrare):
        rând = {"timp": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")}
        rând.update(înregistrare)
        with self.blocare, open(self.argumente.evenimente, "a", encoding="utf-8") as f:
            f.write(json.dumps(rând, ensure_ascii=False) + "\n")


def main():
    p = argparse.ArgumentParser(description="Înlocuitor local pentru serverul ComprimaPDF (semnal + activare refuzată)")
    p.add_argument("--port", type=int, required=True, help="0 = un port liber oarecare")
    p.add_argument("--gazda", default="127.0.0.1", choices=["127.0.0.1"])
    p.add_argument("--cheie", required=True, help="cheia HMAC comună cu aplicația")
    p.add_argument("--evenimente", required=True, help="fișierul JSONL cu evenimentele primite")
    p.add_argument("--ultima-versiune")
    p.add_argument("--url-descarcare")
    p.add_argument("--note")
    p.add_argument("--versiune-minima")
    a = p.parse_args()
    server = Server((a.gazda, a.port), a)
    for s in (signal.SIGTERM, signal.SIGINT):  # oprire curată
        signal.signal(s, lambda *_: sys.exit(0))
    print("port %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
