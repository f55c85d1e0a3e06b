#!/usr/bin/env python3
# Stand-in für den Odoo-Server: die /hardware/v1-API, die OdooKlient (002_PelvevelBrueckeKern) aufruft,
# samt Koppelseite, die wie Odoos Seite den lokalen Helfer des Programms (127.0.0.1:47810-47819) fragt.
# Dazu eine Steuerung (/steuerung/..., nur von 127.0.0.1) für Menschen und Tests. Nur Python-Standardbibliothek.
import argparse, base64, hashlib, hmac, http.client, ipaddress, json, os, re, secrets, ssl, string, sys, threading, time, traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit
from html import escape

A = None                                   # Kommandozeile
SPERRE = threading.Condition()             # schützt Z; weckt wartende /warten-Aufrufe
SERVER_GEHEIM = secrets.token_bytes(32)    # für lizenz-nachweis
NONCES = {}                                # nonce -> Zeit
KOPPLUNGEN = {}                            # code -> laufende Kopplung (nur im Speicher)
# Was gespiegelt wird: je Schlüssel <daten>/<schluessel>.json
Z = {"zaehler": {"geraet": 0, "auftrag": 0}, "geraete": {}, "auftraege": {}, "ergebnisse": [], "uploads": [],
     "getrennt": [], "vergessen": []}
GERAETE_INFO = {}                          # geraet_id -> {info, faehigkeiten_stand, zeit}; in geraete-info/<id>.json
JOBFELDER = ("aktion", "formular", "drucker", "duplex", "kopien", "scanner", "farbe", "dateiname", "quelle")


class Fehler(Exception):
    def __init__(self, status, code, detail, **mehr):
        super().__init__(detail)
        self.status, self.antwort = status, {"code": code, "detail": detail, **mehr}


def pfad(*teile):
    return os.path.join(A.daten, *teile)


def log(text):
    with open(pfad("protokoll.log"), "a", encoding="utf-8") as f:
        f.write(time.strftime("%Y-%m-%d %H:%M:%S ") + text + "\n")


def ablegen(datei, daten):
    os.makedirs(os.path.dirname(datei), exist_ok=True)
    with open(datei + ".tmp", "wb") as f:
        f.write(daten)
    os.replace(datei + ".tmp", datei)


def schreiben(datei, inhalt):
    ablegen(datei, json.dumps(inhalt, ensure_ascii=False, indent=2).encode())


def sichern():
    """Spiegelt Z in <daten>; nur unter SPERRE aufrufen."""
    for k, v in Z.items():
        schreiben(pfad(k + ".json"), v)


def laden():
    for k in Z:
        if os.path.exists(pfad(k + ".json")):
            with open(pfad(k + ".json"), encoding="utf-8") as f:
                Z[k] = json.load(f)
    if os.path.isdir(pfad("geraete-info")):
        for n in [n for n in os.listdir(pfad("geraete-info")) if n.endswith(".json")]:
            with open(pfad("geraete-info", n), encoding="utf-8") as f:
                GERAETE_INFO[n[:-5]] = json.load(f)


def neue_id(art):
    Z["zaehler"][art] += 1
    return str(Z["zaehler"][art])


def geraet_anlegen(d, weg):
    gid = neue_id("geraet")
    g = {"geraet_id": gid, "geraet_name": d.get("geraet") or "Gerät " + gid, "geraet_secret": secrets.token_urlsafe(32),
         "os": d.get("os"), "app_version": d.get("app_version"), "maschinen_id": d.get("maschinen_id"),
         "benutzer": d.get("benutzer"), "weg": weg, "seit": int(time.time()), "abgebrochen": [], "info_anfordern": False}
    Z["geraete"][gid] = g
    log(f"Gerät {gid} angelegt ({weg}): {g['geraet_name']}")
    return g


def geraet_waehlen(gid):
    gid = str(gid) if gid not in (None, "") else max(Z["geraete"], key=int, default=None)
    if gid not in Z["geraete"]:
        raise Fehler(404, "geraet_unbekannt", "Kein solches gekoppeltes Gerät")
    return gid


def auftrag_anlegen(d):
    """Legt einen Auftrag aus der Steuerung oder dem queue-Ordner an; nur unter SPERRE aufrufen."""
    gid = geraet_waehlen(d.get("geraet_id"))
    if d.get("aktion", "drucken") not in ("drucken", "scannen"):
        raise Fehler(400, "ungueltig", "aktion muss drucken oder scannen sein")
    dok = base64.b64decode(d["dokument_b64"]) if d.get("dokument_b64") else None
    if d.get("dokument_pfad"):
        with open(d["dokument_pfad"], "rb") as f:
            dok = f.read()
    jid = neue_id("auftrag")
    a = {"aktion": "drucken", "formular": "", "duplex": None, "kopien": 1, "drucker": None, "scanner": None,
         "farbe": None, "dateiname": None}
    a.update({k: d[k] for k in JOBFELDER if k in d})
    a.update(job_id=int(jid), geraet_id=gid, zustand="wartet", angelegt=int(time.time()), status=[], ergebnis=None,
             dateien=[], dokument=None)
    if dok is not None:
        a["dokument"] = pfad("dokumente", jid + ".pdf")
        ablegen(a["dokument"], dok)
    Z["auftraege"][jid] = a
    log(f"Auftrag {jid} ({a['aktion']}) für Gerät {gid} eingereiht")
    sichern()
    SPERRE.notify_all()
    return jid


def queue_ordner():
    """Nimmt *.json aus <daten>/queue/ als Aufträge auf und verschiebt sie nach queue/erledigt/ (oder queue/fehler/)."""
    q = pfad("queue")
    while True:
        for n in sorted(os.listdir(q)) if os.path.isdir(q) else []:
            if not n.endswith(".json"):
                continue
            ziel = "erledigt"
            try:
                with open(os.path.join(q, n), encoding="utf-8") as f:
                    d = json.load(f)
                with SPERRE:
                    log(f"queue/{n} -> Auftrag {auftrag_anlegen(d)}")
            except Exception as e:
                ziel = "fehler"
                log(f"queue/{n} abgewiesen: {e}")
            os.makedirs(os.path.join(q, ziel), exist_ok=True)
            os.replace(os.path.join(q, n), os.path.join(q, ziel, n))
        time.sleep(1)


def helfer_fragen(code, origin):
    """Wie Odoos Seite: fragt den lokalen Helfer nach dem lokal_token. Gibt (token, port) oder (None, None)."""
    for port in range(47810, 47820):
        c = http.client.HTTPConnection("127.0.0.1", port, timeout=3)
        try:
            c.request("POST", "/hb/v1/koppeln", json.dumps({"code": code}),
                      {"Host": f"127.0.0.1:{port}", "Origin": origin, "Content-Type": "application/json"})
            r = c.getresponse()
            text = r.read()
            if r.status == 200:
                return json.loads(text).get("lokal_token"), port
        except (OSError, ValueError, http.client.HTTPException):
            pass
        finally:
            c.close()
    return None, None


def multipart(typ, body):
    """Liefert (dateiname, bytes) des Teils "file" aus multipart/form-data."""
    m = re.search(r'boundary="?([^";]+)"?', typ or "")
    if not m:
        raise Fehler(400, "ungueltig", "multipart/form-data ohne boundary")
    for teil in body.split(b"--" + m.group(1).encode())[1:]:
        kopf, _, daten = teil.partition(b"\r\n\r\n")
        kopf = kopf.decode("utf-8", "replace")
        if re.search(r'name="file"', kopf):
            n = re.search(r'filename="([^"]*)"', kopf)
            return (n.group(1) if n else ""), daten[:-2] if daten.endswith(b"\r\n") else daten
    raise Fehler(400, "ungueltig", "Kein Teil \"file\"")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        log(f"{self.client_address[0]} " + fmt % args)

    def base(self):
        return ("https" if self.server.tls else "http") + "://" + (self.headers.get("Host") or self.server.adresse)

    def senden(self, status, typ, daten):
        self.send_response(status)
        self.send_header("Content-Type", typ)
        self.send_header("Content-Length", str(len(daten)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(daten)

    def bearbeiten(self):
        self.body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        try:
            antwort = self.leiten(url.path, parse_qs(url.query))
            if isinstance(antwort, tuple):
                self.senden(*antwort)
            else:
                self.senden(200, "application/json", json.dumps(antwort, ensure_ascii=False).encode())
        except Fehler as e:
            log(f"{self.command} {url.path} -> {e.status} {e.antwort['code']}: {e}")
            self.senden(e.status, "application/json", json.dumps(e.antwort, ensure_ascii=False).encode())
        except Exception as e:
            log(f"{self.command} {url.path} -> 500\n" + traceback.format_exc())
            self.senden(500, "application/json", json.dumps({"code": "intern", "detail": str(e)}).encode())

    do_GET = do_POST = bearbeiten

    def eingabe(self):
        try:
            d = json.loads(self.body or b"{}")
        except ValueError:
            raise Fehler(400, "ungueltig", "Kein JSON")
        if not isinstance(d, dict):
            raise Fehler(400, "ungueltig", "JSON-Objekt erwartet")
        return d

    def leiten(self, p, q):
        m, v1 = self.command, "/hardware/v1/"
        if p.startswith("/steuerung/"):
            if not ipaddress.ip_address(self.client_address[0]).is_loopback:
                raise Fehler(403, "verboten", "Steuerung nur von 127.0.0.1")
            return self.steuerung(m, p[len("/steuerung/"):])
        if m == "POST" and p == v1 + "kopplung/start":
            return self.kopplung_start(self.eingabe())
        if m == "GET" and p == v1 + "koppeln":
            return self.koppeln((q.get("c") or [""])[0])
        if m == "POST" and p == v1 + "kopplung/status":
            return self.kopplung_status(self.eingabe())
        if m == "POST" and p == v1 + "kopplung/firma":
            return self.kopplung_firma(self.eingabe())
        if m == "GET" and p.startswith(v1 + "update/datei/"):
            return self.update_datei(p[len(v1 + "update/datei/"):])
        g = self.pruefen()     # ab hier nur signierte Aufrufe
        if m == "POST" and p == v1 + "warten":
            return self.warten(g, self.eingabe())
        if m == "POST" and p == v1 + "lizenz-nachweis":
            inhalt = json.dumps({"geraet_id": g, "zeit": int(time.time())}).encode()
            sig = hmac.new(SERVER_GEHEIM, inhalt, hashlib.sha256).digest()
            return {"nachweis": base64.urlsafe_b64encode(inhalt).decode() + "." + base64.urlsafe_b64encode(sig).decode()}
        if m == "GET" and p == v1 + "update":
            if not os.path.exists(pfad("update.json")):
                return {}
            with open(pfad("update.json"), encoding="utf-8") as f:
                return json.load(f)
        if m == "POST" and p == v1 + "geraete-info":
            return self.geraete_info(g, self.eingabe())
        if m == "POST" and p == v1 + "trennen":
            with SPERRE:
                alt = Z["geraete"].pop(g)
                Z["getrennt"].append({"geraet_id": g, "geraet_name": alt["geraet_name"], "zeit": int(time.time())})
                log(f"Gerät {g} hat getrennt")
                sichern()
            return {"ok": True}
        j = re.fullmatch(re.escape(v1) + r"auftrag/(\d+)/(dokument|status|ergebnis|datei)", p)
        if j and (m == "GET") == (j.group(2) == "dokument"):
            return self.auftrag(g, j.group(1), j.group(2))
        raise Fehler(404, "nicht_gefunden", f"{m} {p}")

    # ---------- HB1-Signatur ----------

    def pruefen(self):
        m = re.fullmatch(r"HB1 ([^:\s]+):(\S+)", self.headers.get("Authorization", ""))
        with SPERRE:
            g = Z["geraete"].get(m.group(1)) if m else None
        if not g:
            raise Fehler(401, "client_nicht_angemeldet", "Gerät unbekannt oder keine HB1-Anmeldung")
        t, nonce, jetzt = self.headers.get("X-HB-Time", ""), self.headers.get("X-HB-Nonce", ""), int(time.time())
        if not re.fullmatch(r"-?\d{1,12}", t) or not re.fullmatch(r"[0-9a-fA-F]{32}", nonce):
            raise Fehler(401, "client_nicht_angemeldet", "X-HB-Time oder X-HB-Nonce fehlt")
        if abs(int(t) - jetzt) > 300:
            raise Fehler(401, "zeit", "Uhrzeit weicht mehr als 300 s ab", server_time=jetzt)
        text = "\n".join(["HB1", self.command, self.path, t, nonce, hashlib.sha256(self.body).hexdigest()])
        soll = base64.b64encode(hmac.new(g["geraet_secret"].encode(), text.encode(), hashlib.sha256).digest()).decode()
        if not hmac.compare_digest(soll, m.group(2)):
            raise Fehler(401, "client_nicht_angemeldet", "Signatur falsch")
        with SPERRE:
            for n in [n for n, z in NONCES.items() if z < jetzt - 700]:
                del NONCES[n]
            if nonce in NONCES:
                raise Fehler(401, "client_nicht_angemeldet", "Nonce schon benutzt")
            NONCES[nonce] = jetzt
        return g["geraet_id"]

    # ---------- Kopplung ----------

    def kopplung_start(self, d):
        if not d.get("geraet") or not d.get("lokal_token"):
            raise Fehler(400, "ungueltig", "geraet und lokal_token sind Pflicht")
        code = "".join(secrets.choice(string.ascii_uppercase + string.digits) for _ in range(8))
        k = {"code": code, "poll_token": secrets.token_urlsafe(24), "bis": time.time() + 600, "state": "pending", "daten": d}
        with SPERRE:
            KOPPLUNGEN[code] = k
        log(f"Kopplung gestartet: {code} für {d.get('geraet')}")
        return {"code": code, "poll_token": k["poll_token"], "expires_in": 600}

    def koppeln(self, code):
        with SPERRE:
            k = KOPPLUNGEN.get(code.upper())
        status, text = 200, ""
        if not k or k["bis"] < time.time():
            status, text = 404, "Code unbekannt oder abgelaufen."
        elif k["state"] != "pending":
            text = f"Kopplung {code} ist schon erledigt ({k['state']})."
        else:
            token, port = helfer_fragen(k["code"], self.base())
            with SPERRE:
                if token is not None and not hmac.compare_digest(str(token), k["daten"]["lokal_token"]):
                    k["state"] = "abgelehnt"
                    text = f"Abgelehnt: der lokale Helfer auf Port {port} nannte ein falsches Token."
                else:
                    k["state"], k["geraet_id"] = "ok", geraet_anlegen(k["daten"], "browser")["geraet_id"]
                    sichern()
                    text = (f"Bestätigt: der lokale Helfer auf Port {port} hat das Token bestätigt." if token is not None
                            else "Bestätigt durch diese Seite (kein lokaler Helfer erreichbar).")
        log(f"Koppelseite {code}: {text}")
        html = f"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Gerät koppeln</title></head><body><p>{escape(text)}</p></body></html>"
        return status, "text/html; charset=utf-8", html.encode()

    def kopplung_status(self, d):
        with SPERRE:
            k = next((k for k in KOPPLUNGEN.values() if k["poll_token"] == d.get("poll_token")), None)
            if not k or (k["state"] == "pending" and k["bis"] < time.time()):
                return {"state": "abgelaufen"}
            if k["state"] != "ok":
                return {"state": k["state"]}
            g = Z["geraete"].get(k["geraet_id"])
            if not g:
                return {"state": "abgelaufen"}
        return {"state": "ok", "geraet_id": g["geraet_id"], "geraet_name": g["geraet_name"],
                "geraet_secret": g["geraet_secret"], "base": self.base()}

    def kopplung_firma(self, d):
        if not A.rollout_key or not hmac.compare_digest(str(d.get("rollout_key", "")).encode(), A.rollout_key.encode()):
            raise Fehler(403, "rollout_key_ungueltig", "Rollout-Schlüssel unbekannt")
        with SPERRE:
            g = geraet_anlegen(d, "firma")
            sichern()
        return {"geraet_id": g["geraet_id"], "geraet_name": g["geraet_name"], "geraet_secret": g["geraet_secret"],
                "base": self.base()}

    # ---------- Auftragsfluss ----------

    def warten(self, gid, d):
        ende = time.time() + 20
        with SPERRE:
            while True:
                g = Z["geraete"].get(gid)
                if not g:
                    raise Fehler(401, "client_nicht_angemeldet", "Gerät wurde vergessen")
                job = next((a for a in Z["auftraege"].values() if a["geraet_id"] == gid and a["zustand"] == "wartet"), None)
                info = GERAETE_INFO.get(gid)
                anfordern = g["info_anfordern"] or not info or info["faehigkeiten_stand"] != d.get("faehigkeiten_stand")
                if job or anfordern or g["abgebrochen"] or time.time() >= ende:
                    break
                SPERRE.wait(ende - time.time())
            abgebrochen, g["abgebrochen"], g["info_anfordern"] = g["abgebrochen"], [], False
            auftrag = None
            if job:
                jid = str(job["job_id"])
                job.update(zustand="ausgegeben", exp=int(time.time()) + 600)
                auftrag = {k: job[k] for k in JOBFELDER if k in job}
                auftrag.update(job_id=job["job_id"], ziel=f"{self.base()}/hardware/v1/auftrag/{jid}", exp=job["exp"])
                log(f"Auftrag {jid} an Gerät {gid} ausgegeben")
            sichern()
        return {"auftrag": auftrag, "naechster_aufruf_in": 1, "geraete_info_anfordern": anfordern,
                "abgebrochen": abgebrochen, "lizenz": None}

    def geraete_info(self, gid, d):
        stand = hashlib.sha256(self.body).hexdigest()
        with SPERRE:
            GERAETE_INFO[gid] = {"info": d, "faehigkeiten_stand": stand, "zeit": int(time.time())}
            schreiben(pfad("geraete-info", gid + ".json"), GERAETE_INFO[gid])
        log(f"Geräteinfo von Gerät {gid}: {stand[:12]}")
        return {"faehigkeiten_stand": stand}

    def auftrag(self, gid, jid, was):
        with SPERRE:
            a = Z["auftraege"].get(jid)
        if not a or a["geraet_id"] != gid:
            raise Fehler(404, "auftrag_unbekannt", f"Auftrag {jid} gehört nicht zu diesem Gerät")
        if was == "dokument":
            if not a["dokument"]:
                raise Fehler(404, "kein_dokument", f"Auftrag {jid} hat kein Dokument")
            with open(a["dokument"], "rb") as f:
                return 200, "application/pdf", f.read()
        if was == "datei":
            name, daten = multipart(self.headers.get("Content-Type"), self.body)
            name = os.path.basename(name.replace("\\", "/"))
            if name in ("", ".", ".."):
                raise Fehler(400, "ungueltig", "Dateiname fehlt")
            ziel = pfad("uploads", jid, name)
            ablegen(ziel, daten)
            eintrag = {"job_id": int(jid), "datei": ziel, "groesse": len(daten), "zeit": int(time.time())}
            with SPERRE:
                a["dateien"].append(eintrag)
                Z["uploads"].append(eintrag)
                sichern()
            log(f"Auftrag {jid}: Datei {name} ({len(daten)} Bytes)")
            return {"ok": True}
        d = self.eingabe()
        d["zeit"] = int(time.time())
        with SPERRE:
            if was == "status":
                a["status"].append(d)
            else:
                a["ergebnis"], a["zustand"] = d, str(d.get("state"))
                Z["ergebnisse"].append({"job_id": int(jid), **d})
            sichern()
        log(f"Auftrag {jid}: {was} {json.dumps(d, ensure_ascii=False)}")
        return {"ok": True}

    def update_datei(self, name):
        datei = pfad("update", os.path.basename(name))
        if not name or ".." in name or not os.path.isfile(datei):
            raise Fehler(404, "nicht_gefunden", "Keine solche Update-Datei")
        with open(datei, "rb") as f:
            return 200, "application/octet-stream", f.read()

    # ---------- Steuerung ----------

    def steuerung(self, m, was):
        if m == "GET" and was == "zustand":
            with SPERRE:
                return json.loads(json.dumps({**Z, "geraete_info": GERAETE_INFO, "kopplungen": list(KOPPLUNGEN.values())}))
        if m != "POST":
            raise Fehler(404, "nicht_gefunden", f"{m} /steuerung/{was}")
        d = self.eingabe()
        with SPERRE:
            if was == "auftrag":
                return {"job_id": int(auftrag_anlegen(d))}
            if was == "abbrechen":
                a = Z["auftraege"].get(str(d.get("job_id")))
                if not a:
                    raise Fehler(404, "auftrag_unbekannt", "Kein solcher Auftrag")
                a["zustand"] = "abgebrochen"
                if a["geraet_id"] in Z["geraete"]:
                    Z["geraete"][a["geraet_id"]]["abgebrochen"].append(str(a["job_id"]))
                log(f"Auftrag {a['job_id']} abgebrochen")
            elif was == "vergessen":
                gid = geraet_waehlen(d.get("geraet_id"))
                Z["geraete"].pop(gid)
                Z["vergessen"].append({"geraet_id": gid, "zeit": int(time.time())})
                log(f"Gerät {gid} vergessen")
            elif was == "geraete-info-anfordern":
                for gid in [geraet_waehlen(d["geraet_id"])] if d.get("geraet_id") else list(Z["geraete"]):
                    Z["geraete"][gid]["info_anfordern"] = True
            else:
                raise Fehler(404, "nicht_gefunden", f"{m} /steuerung/{was}")
            sichern()
            SPERRE.notify_all()
        return {"ok": True}


class Server(ThreadingHTTPServer):
    daemon_threads = True
    tls = None

    def finish_request(self, request, client_address):
        if self.tls:      # TLS-Handschlag im Arbeits-Thread, damit ein langsamer Client keinen anderen aufhält
            request = self.tls.wrap_socket(request, server_side=True)
        super().finish_request(request, client_address)

    def handle_error(self, request, client_address):
        log(f"Verbindungsfehler {client_address[0]}: {sys.exc_info()[1]!r}")


def main():
    global A
    p = argparse.ArgumentParser(description="Stand-in für Odoos /hardware/v1-API")
    for name, vorgabe in (("--port", 8443), ("--bind", "127.0.0.1"), ("--cert", None), ("--key", None),
                          ("--daten", "./odoo-daten"), ("--rollout-key", None)):
        p.add_argument(name, default=vorgabe, type=type(vorgabe) if vorgabe else str)
    A = p.parse_args()
    A.daten = os.path.abspath(A.daten)
    os.makedirs(A.daten, exist_ok=True)
    laden()
    s = Server((A.bind, A.port), Handler)
    if A.cert:
        s.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        s.tls.load_cert_chain(A.cert, A.key)
    port = s.server_address[1]
    host = "localhost" if A.cert and A.bind in ("127.0.0.1", "::1", "localhost") else A.bind
    s.adresse = f"{host}:{port}"
    threading.Thread(target=queue_ordner, daemon=True).start()
    log(f"gestartet auf {A.bind}:{port}")
    print(f"bereit {'https' if A.cert else 'http'}://{s.adresse}", flush=True)
    s.serve_forever()


if __name__ == "__main__":
    main()
