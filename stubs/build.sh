#!/usr/bin/env bash
# Installs the Debian packages the stand-ins hand their work to, and builds the native ones
# (msi.dll.so over libmsi, cabinet.dll.so over libgcab) into stubs/out, from where the test and
# example projects copy them beside their binaries.
set -euo pipefail
cd "$(dirname "$0")"
packages="libmsi-dev msitools libgcab-dev gcab osslsigncode gcc pkg-config"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
mkdir -p out
gcc -shared -fPIC -O2 -Wall -o out/msi.dll.so msi/msi.c $(pkg-config --cflags --libs libmsi-1.0)
gcc -shared -fPIC -O2 -Wall -o out/cabinet.dll.so cabinet/cabinet.c $(pkg-config --cflags --libs libgcab-1.0)
