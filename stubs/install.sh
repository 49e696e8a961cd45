#!/usr/bin/env bash
# Installs what the daemon needs on this Linux machine and builds the stand-ins of stubs/ that are
# missing: the shim (libRALDANOScannerBridgeShim) and the licensing stand-in.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
packages="g++ pkg-config openssl libleptonica-dev libtesseract-dev tesseract-ocr-eng libzxing-dev nlohmann-json3-dev zxing-cpp-tools"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
[ "$here/shim/build/libRALDANOScannerBridgeShim.so" -nt "$here/shim/raldano_shim.cpp" ] || bash "$here/shim/build.sh"
[ -f "$here/licensing/bin/Debug/net10.0/LicensingStandIn.dll" ] || dotnet build "$here/licensing" --nologo -v q >/dev/null
