#!/usr/bin/env python3
# Stand-in für den Browser (BROWSER-Variable, von xdg-open mit der URL aufgerufen): ruft Seiten auf localhost
# ab, als bestätige ein Benutzer die Seite; andere Adressen werden nur protokolliert, nie aufgerufen.
import os, sys, time, urllib.request
from urllib.parse import urlsplit

LOG = os.environ.get("PELVEVEL_BROWSER_LOG", "/tmp/pelvevel-browser.log")


def log(text):
    with open(LOG, "a", encoding="utf-8") as f:
        f.write(time.strftime("%Y-%m-%d %H:%M:%S ") + text + "\n")


url = sys.argv[1] if len(sys.argv) > 1 else ""
try:
    u = urlsplit(url)
    lokal = u.scheme in ("http", "https") and u.hostname in ("localhost", "127.0.0.1", "::1")
except ValueError:
    lokal = False
if not lokal:
    log("nur notiert: " + url)
    sys.exit(0)
if os.fork():          # der Aufrufer wartet nicht auf den Abruf
    sys.exit(0)
os.setsid()
leer = os.open(os.devnull, os.O_RDWR)
for fd in (0, 1, 2):
    os.dup2(leer, fd)
try:
    with urllib.request.urlopen(url, timeout=60) as r:   # vertraut dem System-CA-Speicher
        log(f"abgerufen {url} -> {r.status}: {' '.join(r.read(2000).decode('utf-8', 'replace').split())[:300]}")
except Exception as e:
    log(f"abgerufen {url} -> Fehler: {e}")
