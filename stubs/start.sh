#!/usr/bin/env bash
# Starts the app as on a phone: the server stand-in on loopback, then the Android launcher with the
# console screen in the foreground. The server stops when the app ends.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build meldaTo.sln -nologo -v q >&2
port="${MELDATO_SERVER_PORT:-5080}"
export MELDATO_SERVER_URL="${MELDATO_SERVER_URL:-http://127.0.0.1:$port}"
data="${MELDATO_DATA_DIR:-$HOME/.meldaTo}"
mkdir -p "$data"
export MELDATO_SERVER_STATE="${MELDATO_SERVER_STATE:-$data/server-state.json}"
dotnet stubs/Server/bin/Debug/net10.0/meldaTo.Server.dll --urls "http://127.0.0.1:$port" >"${TMPDIR:-/tmp}/meldaTo.server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 1 60); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.5
done
dotnet stubs/Launcher/bin/Debug/net10.0/Launcher.dll
