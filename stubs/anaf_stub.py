#!/usr/bin/env python3
"""Stand-in for the ANAF services: the OAuth sign-in service and the e-Factura / e-Transport web API.

Not the real service. It serves plain HTTP on 127.0.0.1, keeps its state in memory and answers only
the calls the program makes, so that the program can run here. Its transformation renders a one-page
PDF that names the invoice, in place of the real renderer.

    python3 stubs/anaf_stub.py PORT CLIENT_ID CLIENT_SECRET
"""
import json
import re
import secrets
import sys
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit
from xml.sax.saxutils import quoteattr

CBC = "{urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2}"
ROOTS = {"FACT1": "Invoice", "FCN": "CreditNote"}
UPLOAD_NS = "mfp:anaf:dgti:spv:respUploadFisier:v1"

codes = {}        # authorization code -> client_id
refreshes = {}    # refresh token -> its access token
live = set()      # access tokens the API accepts
uploads = []      # {"serviciu", "cif", "index_incarcare", ...}
next_index = [5000]


def new_index():
    next_index[0] += 1
    return next_index[0]


def check_invoice(body, standard):
    """(error or None, root or None): the XML parses, its root fits the standard, it has cbc:ID and cbc:IssueDate."""
    try:
        root = ET.fromstring(body)
    except ET.ParseError as e:
        return "Fisierul nu este un XML valid: %s" % e, None
    if root.tag.split("}")[-1] != ROOTS.get(standard):
        return "Radacina %s nu corespunde standardului %s" % (root.tag.split("}")[-1], standard), root
    for field in ("ID", "IssueDate"):
        if root.find(CBC + field) is None:
            return "Lipseste elementul cbc:%s" % field, root
    return None, root


def pdf(text):
    """A one-page PDF showing text."""
    text = text.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)").encode("latin-1", "replace")
    content = b"BT /F1 18 Tf 72 760 Td (" + text + b") Tj ET"
    objects = [b"<< /Type /Catalog /Pages 2 0 R >>",
               b"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
               b"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
               b"<< /Length %d >>\nstream\n" % len(content) + content + b"\nendstream"]
    out, offsets = bytearray(b"%PDF-1.4\n"), []
    for number, obj in enumerate(objects, 1):
        offsets.append(len(out))
        out += b"%d 0 obj\n" % number + obj + b"\nendobj\n"
    xref = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objects) + 1)
    out += b"".join(b"%010d 00000 n \n" % offset for offset in offsets)
    out += b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objects) + 1, xref)
    return bytes(out)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, content_type="application/json", headers=()):
        if isinstance(body, dict):
            body = json.dumps(body, ensure_ascii=False)
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = url.path
        if path.startswith("/anaf-oauth2/v1/"):
            return self.oauth(method, path.rsplit("/", 1)[-1], query, {k: v[0] for k, v in parse_qs(body.decode()).items()})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in live:
            return self.reply(401, {"status": 401, "error": "Unauthorized", "message": "Token invalid sau expirat"})
        match = re.fullmatch(r"/(prod|test)/FCTEL/rest/(upload|listaMesajeFactura)", path)
        if match and method == "POST" and match[2] == "upload":
            return self.efactura_upload(query.get("cif", ""), body)
        if match and method == "GET" and match[2] == "listaMesajeFactura":
            return self.lista("e-Factura", query.get("cif", ""), query.get("zile", ""))
        match = re.fullmatch(r"/prod/FCTEL/rest/(validare|transformare)/(FACT1|FCN)(/DA)?", path)
        if match and method == "POST":
            return self.validare_transformare(match[1], match[2], bool(match[3]), body)
        match = re.fullmatch(r"/(prod|test)/ETRANSPORT/ws/v1/upload/ETRANSP/([^/]+)/2", path)
        if match and method == "POST":
            return self.etransport_upload(match[2], body)
        match = re.fullmatch(r"/(prod|test)/ETRANSPORT/ws/v1/lista/(\d+)/([^/]+)", path)
        if match and method == "GET":
            return self.lista("e-Transport", match[3], match[2])
        self.reply(404, "404 Not Found", "text/plain")

    def oauth(self, method, function, query, form):
        if function == "authorize" and method == "GET":
            if query.get("client_id") != CLIENT_ID or not query.get("redirect_uri"):
                return self.reply(400, {"error": "invalid_client"})
            code = secrets.token_hex(12)
            codes[code] = query["client_id"]
            return self.reply(302, b"", "text/plain", [("Location", query["redirect_uri"] + "?" + urlencode({"code": code}))])
        if (form.get("client_id"), form.get("client_secret")) != (CLIENT_ID, CLIENT_SECRET):
            return self.reply(400, {"error": "invalid_client", "error_description": "Client necunoscut"})
        if function == "token" and method == "POST":
            if form.get("grant_type") == "authorization_code" and codes.pop(form.get("code"), None) == CLIENT_ID:
                return self.issue_token()
            if form.get("grant_type") == "refresh_token" and form.get("refresh_token") in refreshes:
                live.discard(refreshes.pop(form["refresh_token"]))
                return self.issue_token()
            return self.reply(400, {"error": "invalid_grant", "error_description": "Cod sau refresh token necunoscut"})
        if function == "revoke" and method == "POST":
            live.discard(form.get("token"))
            return self.reply(200, {})
        self.reply(404, {"error": "not_found"})

    def issue_token(self):
        access, refresh = secrets.token_hex(24), secrets.token_hex(24)
        live.add(access)
        refreshes[refresh] = access
        self.reply(200, {"access_token": access, "refresh_token": refresh, "token_type": "Bearer", "expires_in": 7776000})

    def efactura_upload(self, cif, body):
        try:
            ET.fromstring(body)
        except ET.ParseError as e:
            return self.reply(200, '<?xml version="1.0" encoding="UTF-8"?><header xmlns="%s" ExecutionStatus="1"><Errors errorMessage=%s/></header>'
                              % (UPLOAD_NS, quoteattr("Fisierul transmis nu este valid: %s" % e)), "application/xml")
        index = new_index()
        uploads.append({"serviciu": "e-Factura", "cif": cif, "id_solicitare": str(index), "tip": "FACTURA TRIMISA",
                        "data_creare": time.strftime("%Y%m%d%H%M")})
        self.reply(200, '<?xml version="1.0" encoding="UTF-8"?><header xmlns="%s" ExecutionStatus="0" index_incarcare="%d"/>'
                   % (UPLOAD_NS, index), "application/xml")

    def etransport_upload(self, cif, body):
        try:
            ET.fromstring(body)
        except ET.ParseError as e:
            return self.reply(200, {"ExecutionStatus": 1, "Errors": [{"errorMessage": "Fisierul transmis nu este valid: %s" % e}]})
        index, uit = new_index(), secrets.token_hex(8).upper()
        uploads.append({"serviciu": "e-Transport", "cif": cif, "index_incarcare": index, "uit": uit,
                        "data_creare": time.strftime("%Y%m%d%H%M")})
        self.reply(200, {"ExecutionStatus": 0, "index_incarcare": index, "UIT": uit, "dateResponse": time.strftime("%Y%m%d%H%M")})

    def lista(self, service, cif, days):
        messages = [{k: v for k, v in u.items() if k != "serviciu"} for u in uploads if u["serviciu"] == service and u["cif"] == cif]
        if not messages:
            return self.reply(200, {"eroare": "Nu exista mesaje in ultimele %s zile" % days})
        self.reply(200, {"mesaje": messages, "cui": cif})

    def validare_transformare(self, action, standard, skip_check, body):
        error, root = check_invoice(body, standard)
        if error and not (action == "transformare" and skip_check):
            return self.reply(200, {"stare": "nok", "Messages": [{"message": error}]})
        if action == "validare":
            return self.reply(200, {"stare": "ok"})
        number = root.find(CBC + "ID") if root is not None else None
        self.reply(200, pdf("Factura %s" % (number.text if number is not None else "")), "application/pdf")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    CLIENT_ID, CLIENT_SECRET = sys.argv[2], sys.argv[3]
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
