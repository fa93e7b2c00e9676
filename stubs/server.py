#!/usr/bin/env python3
"""Stand-in for the support server (the real one cannot be had here).

Serves the protocol of the support app under /support-app/ on 127.0.0.1:
  python3 stubs/server.py PORT DATADIR
It issues and checks form tokens, checks tickets and consents by the same rules as the app's
forms, numbers and stores them (with the screenshot) in DATADIR, answers "hello" from
customers.json, news from news.json, /update from update.json (a file of the same name in DATADIR
replaces the one in stubs/), shows a ticket's status page, and builds stubs/QuickSupport.cs with
Mono's mcs to serve it as TeamViewerQS.exe.
"""
import html, json, os, secrets, subprocess, sys, threading, time
from datetime import datetime
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
BASE = "/support-app/"
TOKEN_SECONDS = 2 * 3600
LOCK = threading.Lock()

TOPICS = {"pc": "PC-Wartung und Pflege", "fehler": "Fehler oder Absturz", "internet": "Internet und WLAN",
          "email": "E-Mail und Konten", "drucker": "Drucker und Geräte", "sonstiges": "Sonstiges"}
TICKET_TEXTS = {
    "wv_c1": "Ich verlange ausdrücklich, dass Sie vor Ablauf der Widerrufsfrist mit der Leistung beginnen.",
    "wv_c2": "Mir ist bekannt, dass ich mein Widerrufsrecht bei vollständiger Erfüllung des Vertrags verliere.",
    "consent": "Ich stimme zu, dass meine Angaben zur Bearbeitung meiner Anfrage verarbeitet werden.",
}
CONSENT_VERSION = "2026-1"
FW_TEXTS = {
    "terms": [["Ablauf", "Sie starten TeamViewer QuickSupport selbst und nennen mir ID und Kennwort. Ohne Ihr Zutun ist kein Zugriff möglich."],
              ["Kontrolle", "Sie sehen alles, was ich tue, und können die Sitzung jederzeit beenden."],
              ["Abrechnung", "Berechnet wird die tatsächlich angefallene Zeit nach den vereinbarten Sätzen."]],
    "avv": [["Gegenstand", "Ich verarbeite personenbezogene Daten nur, soweit es für die Fernwartung nötig ist, und nur nach Ihrer Weisung."],
            ["Sicherheit", "Die Verbindung ist Ende-zu-Ende verschlüsselt; ich speichere keine Daten aus Ihrem System."]],
    "s203": [["Mitwirkende Person", "Ich werde als mitwirkende Person nach § 203 Abs. 3 StGB tätig."],
             ["Geheimhaltung", "Ich verpflichte mich, alle fremden Geheimnisse, die mir dabei bekannt werden, geheim zu halten."]],
    "c1": "Ich stimme der Fernwartung zu den oben genannten Bedingungen zu.",
    "c2": "Ich habe die Datenschutzerklärung zur Kenntnis genommen.",
    "c3": "Ich schließe die Vereinbarung zur Auftragsverarbeitung nach Art. 28 DSGVO ab.",
    "c5": "Ich binde Sie als mitwirkende Person ein und nehme Ihre Verpflichtung zur Geheimhaltung an.",
}


class Refused(Exception):
    pass


class Store:
    def __init__(self, folder):
        self.folder = folder
        for sub in ("tickets", "consents"):
            os.makedirs(os.path.join(folder, sub), exist_ok=True)

    def path(self, *parts):
        return os.path.join(self.folder, *parts)

    def load(self, name, default):
        # A file in the data folder replaces the one shipped in stubs/.
        for p in (self.path(name), os.path.join(HERE, name)):
            if os.path.exists(p):
                with open(p, encoding="utf-8") as f:
                    return json.load(f)
        return default

    def save(self, name, value):
        with open(self.path(name), "w", encoding="utf-8") as f:
            json.dump(value, f, ensure_ascii=False, indent=1)

    def issue_token(self):
        with LOCK:
            tokens = self.load_own("tokens.json")
            now = time.time()
            tokens = {t: exp for t, exp in tokens.items() if exp > now}
            t = secrets.token_hex(16)
            tokens[t] = now + TOKEN_SECONDS
            self.save("tokens.json", tokens)
            return t

    def use_token(self, t):
        with LOCK:
            tokens = self.load_own("tokens.json")
            exp = tokens.pop(t or "", 0)
            self.save("tokens.json", tokens)
        if exp < time.time():
            raise Refused("Das Formular ist abgelaufen. Bitte senden Sie es noch einmal ab.")

    def load_own(self, name):
        p = self.path(name)
        if not os.path.exists(p):
            return {}
        with open(p, encoding="utf-8") as f:
            return json.load(f)

    def next_number(self, kind, prefix):
        with LOCK:
            counters = self.load_own("counters.json")
            counters[kind] = counters.get(kind, 0) + 1
            self.save("counters.json", counters)
        return "%s%d-%04d" % (prefix, datetime.now().year, counters[kind])


def public(d):
    return {k: v for k, v in d.items() if not k.startswith("_")}


def hello(store, f):
    data = store.load("customers.json", {})
    cust = data.get("customers", {}).get(f.get("customer", "").strip())
    kind = cust["kind"] if cust else (f.get("kind") if f.get("kind") in ("privat", "firma") else "privat")
    cust = cust or {}
    rates = data["rates"][kind]
    return {"known": bool(cust), "kind": kind, "abo": bool(cust.get("abo")), "plan_name": data.get("plan_name"),
            "rate_normal": rates["rate_normal"], "rate_abo": rates["rate_abo"], "rate_suffix": data.get("rate_suffix"),
            "abo_text": cust.get("abo_text", ""), "customer": f.get("customer", "").strip() if cust else "",
            "price_note": data.get("price_note"), "ultimate": bool(cust.get("ultimate")),
            "ultimate_name": cust.get("ultimate_name", ""), "ultimate_since": cust.get("ultimate_since", ""),
            "ultimate_perks": cust.get("ultimate_perks", []), "billing_min": data.get("billing_min"),
            "surcharge_note": data.get("surcharge_note")}


def common_checks(store, f):
    if f.get("website"):
        raise Refused("Die Anfrage wurde als automatisch erkannt und nicht angenommen.")
    store.use_token(f.get("t"))
    errors = []
    if len(f.get("name", "").strip()) < 2:
        errors.append("Bitte geben Sie Ihren Namen an.")
    email = f.get("email", "")
    if "@" not in email or "." not in email:
        errors.append("Bitte geben Sie eine gültige E-Mail-Adresse an.")
    if f.get("kind") not in ("privat", "firma"):
        errors.append("Bitte geben Sie an, ob Sie als Privatperson oder Unternehmen anfragen.")
    return errors


def ticket(store, f, files):
    errors = common_checks(store, f)
    if f.get("topic") not in TOPICS:
        errors.append("Bitte wählen Sie ein Thema aus.")
    if len(f.get("msg", "").strip()) < 10:
        errors.append("Bitte beschreiben Sie Ihr Anliegen in ein paar Sätzen.")
    if f.get("kind") == "privat" and (f.get("wv_verlangen") != "1" or f.get("wv_kenntnis") != "1"):
        errors.append("Bitte bestätigen Sie als Privatperson beide Erklärungen zum Beginn der Leistung.")
    if f.get("consent") != "1":
        errors.append("Bitte stimmen Sie der Verarbeitung Ihrer Angaben zu.")
    if errors:
        raise Refused("\n".join(errors))
    nr = store.next_number("ticket", "")
    key = secrets.token_hex(8)
    record = dict(f, nr=nr, key=key, date=datetime.now().strftime("%d.%m.%Y %H:%M"), status="Eingegangen")
    record.pop("t", None)
    shot = files.get("screenshot")
    if shot:
        with open(store.path("tickets", nr + ".jpg"), "wb") as out:
            out.write(shot[1])
        record["screenshot"] = nr + ".jpg"
    store.save(os.path.join("tickets", nr + ".json"), record)
    return {"nr": nr, "key": key}


def consent(store, f):
    errors = common_checks(store, f)
    if f.get("c1") != "1" or f.get("c2") != "1":
        errors.append("Bitte bestätigen Sie die Zustimmung zur Fernwartung und die Kenntnisnahme der Datenschutzerklärung.")
    if f.get("kind") == "firma":
        if len(f.get("company", "").strip()) < 2:
            errors.append("Bitte geben Sie den Namen des Unternehmens an.")
        if f.get("c3") != "1":
            errors.append("Bitte bestätigen Sie als Unternehmen auch die Vereinbarung zur Auftragsverarbeitung.")
        if f.get("geheim") not in ("ja", "nein"):
            errors.append("Bitte geben Sie an, ob bei Ihnen ein Berufsgeheimnis nach § 203 StGB besteht.")
        elif f.get("geheim") == "ja" and f.get("c5") != "1":
            errors.append("Bitte bestätigen Sie die Einbindung als mitwirkende Person und die Verpflichtung zur Geheimhaltung.")
    if errors:
        raise Refused("\n".join(errors))
    nr = store.next_number("consent", "FW-")
    record = dict(f, nr=nr, version=CONSENT_VERSION, date=datetime.now().strftime("%d.%m.%Y %H:%M"))
    record.pop("t", None)
    store.save(os.path.join("consents", nr + ".json"), record)
    return {"nr": nr, "version": CONSENT_VERSION}


def parse_form(handler):
    body = handler.rfile.read(int(handler.headers.get("Content-Length") or 0))
    ctype = handler.headers.get("Content-Type", "")
    fields, files = {}, {}
    if ctype.startswith("multipart/form-data"):
        msg = BytesParser(policy=HTTP).parsebytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body)
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            data = part.get_payload(decode=True) or b""
            if part.get_filename():
                files[name] = (part.get_filename(), data)
            else:
                fields[name] = data.decode("utf-8")
    else:
        fields = {k: v[0] for k, v in parse_qs(body.decode("utf-8")).items()}
    return fields, files


def quicksupport(store):
    exe = store.path("TeamViewerQS.exe")
    with LOCK:
        if not os.path.exists(exe):
            subprocess.run(["mcs", "-target:winexe", "-r:System.Windows.Forms", "-r:System.Drawing",
                            "-out:" + exe, os.path.join(HERE, "QuickSupport.cs")], check=True, capture_output=True)
    return exe


class Handler(BaseHTTPRequestHandler):
    store = None

    def log_message(self, fmt, *args):
        sys.stderr.write("server: " + (fmt % args) + "\n")

    def reply(self, code, body, ctype):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def json(self, value):
        self.reply(200, json.dumps(value, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def send_file(self, path):
        with open(path, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        self.route(None)

    def do_POST(self):
        self.route(parse_form(self))

    def route(self, form):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if not url.path.startswith(BASE):
            return self.reply(404, b"Not found", "text/plain")
        name = url.path[len(BASE):]
        store = self.store
        try:
            if name == "news.json":
                return self.json(public(store.load("news.json", {})))
            if name == "api.php":
                return self.json(dict(self.api(q.get("a"), form or ({}, {})), ok=True))
            if name == "TeamViewerQS.exe":
                return self.send_file(quicksupport(store))
            if name == "ticket.php":
                return self.ticket_page(q.get("nr", ""), q.get("key", ""))
            upd = store.load("update.json", {})
            if upd.get("file") and name == "download/" + os.path.basename(upd["file"]):
                return self.send_file(os.path.join(HERE, upd["file"]))
            self.reply(404, b"Not found", "text/plain")
        except Refused as e:
            self.json({"ok": False, "error": str(e)})

    def api(self, action, form):
        store = self.store
        fields, files = form
        if action == "hello":
            return hello(store, fields)
        if action == "ticket_info":
            return dict(TICKET_TEXTS, t=store.issue_token(), topics=TOPICS)
        if action == "ticket":
            return ticket(store, fields, files)
        if action == "fw_info":
            return dict(FW_TEXTS, t=store.issue_token())
        if action == "fw_consent":
            return consent(store, fields)
        if action == "update":
            upd = public(store.load("update.json", {}))
            url = "http://%s%sdownload/%s" % (self.headers.get("Host"), BASE, os.path.basename(upd.get("file") or "none"))
            return {"version": upd.get("version", ""), "url": url}
        raise Refused("Unbekannte Anfrage.")

    def ticket_page(self, nr, key):
        t = self.store.load_own(os.path.join("tickets", os.path.basename(nr) + ".json"))
        if not t or not secrets.compare_digest(t["key"], key):
            return self.reply(404, "<h1>Ticket nicht gefunden</h1>".encode("utf-8"), "text/html; charset=utf-8")
        rows = [("Ticketnummer", t["nr"]), ("Eingegangen", t["date"]), ("Thema", TOPICS.get(t["topic"], t["topic"])),
                ("Dringlichkeit", t.get("prio", "")), ("Status", t["status"]), ("Anliegen", t.get("msg", "")),
                ("Bildschirmfoto", "angehängt" if t.get("screenshot") else "—")]
        body = "<!doctype html><meta charset='utf-8'><title>Ticket %s</title><h1>Ticket %s</h1><table>%s</table>" % (
            html.escape(t["nr"]), html.escape(t["nr"]),
            "".join("<tr><th>%s</th><td>%s</td></tr>" % (html.escape(a), html.escape(str(b))) for a, b in rows))
        self.reply(200, body.encode("utf-8"), "text/html; charset=utf-8")


def main():
    if len(sys.argv) != 3:
        sys.exit("usage: server.py PORT DATADIR")
    Handler.store = Store(os.path.abspath(sys.argv[2]))
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("support-server stand-in on http://127.0.0.1:%d%s" % (server.server_address[1], BASE), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
