#!/usr/bin/env bash
# Starts the daemon on this Linux machine with the stand-ins of stubs/ in place of macOS: the shim
# through LD_LIBRARY_PATH, `security` and `ioreg` through PATH, the licensing stand-in through
# RALDANO_LICENSING_URL, and the scanners as folders under RALDANO_SCANNER_DIR (a scratch copy of
# stubs/scanners unless it is set). Arguments go on to the daemon.
set -euo pipefail
# Each user has a temporary folder of their own, as TMPDIR gives one on macOS.
if [ -z "${TMPDIR:-}" ]; then
    TMPDIR=/tmp/user-$(id -u)
    mkdir -p -m 700 "$TMPDIR"
fi
export TMPDIR
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/stubs/install.sh"
daemon="$root/src/RALDANO.ScannerBridge.Daemon/bin/Debug/net10.0/RALDANO.ScannerBridge.Daemon.dll"
[ -f "$daemon" ] || dotnet build "$root/src/RALDANO.ScannerBridge.Daemon" --nologo -v q >/dev/null

licensing_port=${RALDANO_LICENSING_PORT:-$((20000 + RANDOM % 20000))}
dotnet "$root/stubs/licensing/bin/Debug/net10.0/LicensingStandIn.dll" --urls "http://127.0.0.1:$licensing_port" >/dev/null &
licensing_pid=$!
trap 'kill $licensing_pid 2>/dev/null || true' EXIT

export RALDANO_LICENSING_URL="http://127.0.0.1:$licensing_port/"
export PATH="$root/stubs/bin:$PATH"
export LD_LIBRARY_PATH="$root/stubs/shim/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
if [ -z "${RALDANO_SCANNER_DIR:-}" ]; then
    RALDANO_SCANNER_DIR=$(mktemp -d)/scanners
    cp -r "$root/stubs/scanners" "$RALDANO_SCANNER_DIR"
    echo "Scanners: $RALDANO_SCANNER_DIR (copy images into a scanner's feeder/ to load paper)"
fi
export RALDANO_SCANNER_DIR

dotnet "$daemon" "$@"
