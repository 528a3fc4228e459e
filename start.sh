#!/usr/bin/env bash
# Starts the app in the console host (stubs/Host) with the stand-in servers (stubs/Server) on a
# loopback port, pointing the app at them through http_proxy; stops the servers at the end.
# Usage: ./start.sh [port (default 5080, the one stubs/Server/data.txt names)] [properties file]
set -euo pipefail
cd "$(dirname "$0")"
PORT=${1:-5080}
dotnet build stubs/Host -nologo -v q >/dev/null
dotnet build stubs/Server -nologo -v q >/dev/null
dotnet stubs/Server/bin/Debug/net10.0/Server.dll "$PORT" &
SERVER=$!
trap 'kill $SERVER' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$PORT") 2>/dev/null; do sleep 0.2; done
http_proxy=http://127.0.0.1:$PORT dotnet stubs/Host/bin/Debug/net10.0/Host.dll "${2:-attendance.json}"
