#!/usr/bin/env bash
# Builds the stand-in for libRALDANOScannerBridgeShim into stubs/shim/build/.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/build"
g++ -std=c++17 -O2 -shared -fPIC -o "$here/build/libRALDANOScannerBridgeShim.so" "$here/raldano_shim.cpp" \
    $(pkg-config --cflags --libs tesseract lept zxing)
