#!/usr/bin/env bash
# Starts the event server stand-in, then the app on the device stand-in, which reads its input lines
# from standard input; the server stops when the app ends. Run as root (the setup script edits /etc/hosts).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/setup.sh >&2
dotnet build -v q -nologo CheckIn.sln >&2
dotnet stubs/CheckInServer/bin/Debug/net10.0/CheckInServer.dll &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until curl -sf "https://checkin.events-portal.example:${CHECKIN_PORT:-5443}/api/ci/ping" >/dev/null; do
    kill -0 $server || exit 1
    sleep 0.5
done
dotnet example/bin/Debug/net10.0/example.dll
