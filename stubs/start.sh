#!/usr/bin/env bash
# Starts the app as on a phone: the server stand-in on loopback, then the Android launcher with the
# console screen in the foreground. The server stops when the app ends.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build meldaTo.sln -nologo -v q >&2
port="${MELDATO_SERVER_PORT:-5080}"
export MELDATO_SERVER_URL="${MELDATO_SERVER_URL:-http://127.0.0.1:$port}"
dotnet stubs/Server/bin/Debug/net10.0/meldaTo.Server.dll --urls "http://127.0.0.1:$port" >"${TMPDIR:-/tmp}/meldaTo.server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
dotnet stubs/Launcher/bin/Debug/net10.0/Launcher.dll
