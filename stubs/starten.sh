#!/usr/bin/env bash
# Startet das Programm hier wie ein Benutzer: CUPS, Xvfb mit Infobereich (trayer), den Odoo-Stand-in
# (https://localhost:8443, Daten in ./odoo-daten), dann PelvevelHardwareBridge.exe unter Mono.
# Umgebung: DISPLAY (sonst :99), ODOO_ROLLOUT_KEY (Rollout-Schlüssel des Stand-ins),
# PELVEVEL_SCAN_QUELLE (JPEG-Ordner des Scanner-Stand-ins). Argumente gehen an das Programm.
set -euo pipefail
cd "$(dirname "$0")/.."
wurzel=$PWD
bash .ci/cups
dotnet build -v q -nologo 001_PelvevelBrueckeWindows >/dev/null
export DISPLAY=${DISPLAY:-:99}
if ! xdpyinfo >/dev/null 2>&1 && ! xset q >/dev/null 2>&1; then
  Xvfb "$DISPLAY" -screen 0 1280x800x24 >/dev/null 2>&1 & sleep 1
fi
pgrep -x trayer >/dev/null || { trayer --edge top --align left --widthtype pixel --width 200 --height 32 \
  --SetDockType false --SetPartialStrut false >/dev/null 2>&1 & sleep 1; }
if ! curl -sk -o /dev/null https://localhost:8443/; then
  python3 stubs/odoo/odoo_stub.py --port 8443 --cert /etc/pelvevel-stub/cert.pem --key /etc/pelvevel-stub/key.pem \
    --daten "$wurzel/odoo-daten" ${ODOO_ROLLOUT_KEY:+--rollout-key "$ODOO_ROLLOUT_KEY"} >>"$wurzel/odoo-daten.log" 2>&1 &
  sleep 1
fi
export BROWSER=$wurzel/stubs/browser/browser.py MONO_IOMAP=all USERPROFILE=$HOME
export PELVEVEL_SCAN_QUELLE=${PELVEVEL_SCAN_QUELLE:-$HOME/scanquelle}
cd 001_PelvevelBrueckeWindows/bin/Debug/net48
exec mono PelvevelHardwareBridge.exe "$@"
