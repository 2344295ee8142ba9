#!/usr/bin/env bash
# Starts DeviceApp under Mono the way it runs on a workstation: in the install layout that
# ng2app.Config.PROGRAM_MAIN_PATH names (C:/ProgramData/ESMART_HOME/MELSALIODeviceAPP/bin, here under
# the run folder), with the Mono launcher copied beside the exe as "DeviceApp" so that the reads
# beside MainModule (config.xml, paper.xml, the *-test.txt files) find the shipped files.
#   RUN_DIR      run folder (default ./run); a second workstation gets its own
#   PRINTER_FILE file the passbook printer stand-in appends to (default $RUN_DIR/passbook-printer.bin)
#   CARD_FILE    the card the stripe unit stand-ins keep (default $RUN_DIR/card.txt)
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN_DIR="$(mkdir -p "${RUN_DIR:-$ROOT/run}" && cd "${RUN_DIR:-$ROOT/run}" && pwd)"
BIN="$RUN_DIR/C:/ProgramData/ESMART_HOME/MELSALIODeviceAPP/bin"
OUT="$ROOT/DeviceApp/bin/Debug/net48"
[ -f "$OUT/DeviceApp.exe" ] || dotnet build "$ROOT/DeviceApp/DeviceApp.csproj" >/dev/null
mkdir -p "$BIN"
# config.xml, which the program saves, and paper.xml are kept from one start to the next.
for f in "$OUT"/*; do
  case "$(basename "$f")" in config.xml|paper.xml) cp -n "$f" "$BIN/" ;; *) cp -ru "$f" "$BIN/" ;; esac
done
cp -u /usr/bin/mono-sgen "$BIN/DeviceApp"
export PRINTER_FILE="${PRINTER_FILE-$RUN_DIR/passbook-printer.bin}"
export CARD_FILE="${CARD_FILE:-$RUN_DIR/card.txt}"
# The Windows printer stand-in (CUPS queue PDF), where CUPS is installed.
[ ! -x "$ROOT/stubs/cups-pdf.sh" ] || "$ROOT/stubs/cups-pdf.sh" || echo "start.sh: no CUPS printer PDF" >&2
# The single-instance pipe lives in TMPDIR: one instance per run folder.
export TMPDIR="$RUN_DIR/tmp"; mkdir -p "$TMPDIR"
cd "$RUN_DIR"
exec "$BIN/DeviceApp" "$BIN/DeviceApp.exe" "$@"
