#!/usr/bin/env bash
# Runs the example against the sensor stand-in: socat links two pseudo-terminals, the stand-in
# answers on one end for the sensors of stubs/sensors.txt, and the example runs on the other with
# addresses 1 2 3 (nothing answers at 3). What it starts is stopped, by process id, when it ends.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
dotnet build example/Example.csproj -nologo -v q
dotnet build stubs/SensorDevice/SensorDevice.csproj -nologo -v q
preload="$PWD/stubs/ptymodem.so"
line=$(mktemp -d)
socat pty,raw,echo=0,link="$line/sensors" pty,raw,echo=0,link="$line/controller" &
socat_pid=$!
trap 'kill $device_pid $socat_pid 2>/dev/null; rm -rf "$line"' EXIT
while [ ! -e "$line/sensors" ] || [ ! -e "$line/controller" ]; do sleep 0.1; done
LD_PRELOAD="$preload" mono stubs/SensorDevice/bin/Debug/net48/SensorDevice.exe "$line/sensors" stubs/sensors.txt &
device_pid=$!
sleep 1
LD_PRELOAD="$preload" mono example/bin/Debug/net48/Example.exe "$line/controller" 1 2 3
