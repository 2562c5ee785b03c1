#!/usr/bin/env bash
# Starts the agent on the stand-ins: builds RLA.exe and the driver and installer stand-ins into
# bin/Debug/net48, starts the report server stand-in, then RLA.exe under Mono as root (packet capture
# needs it) with the installer stand-in on its path, in an X display (Xvfb where there is none).
set -eu
[ "$(id -u)" = 0 ] || exec sudo -E "$0" "$@"
cd "$(dirname "$0")"
dotnet build RLA.csproj -nologo -v q
dotnet build stubs/layerviewinstall.csproj -nologo -v q
python3 stubs/reportserver.py &
server=$!
trap 'kill $server' EXIT
cd bin/Debug/net48
export PATH="$PWD:$PATH"
if [ -n "${DISPLAY:-}" ]; then mono RLA.exe "$@"; else xvfb-run -a mono RLA.exe "$@"; fi
