#!/usr/bin/env bash
# Builds everything and runs the tests under Mono and Xvfb, with the ptymodem preload that lets
# Mono's SerialPort open the pseudo-terminals of the sensor stand-in's line.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
LD_PRELOAD="$PWD/stubs/ptymodem.so" xvfb-run -a dotnet test tests
