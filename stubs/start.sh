#!/usr/bin/env bash
# Starts the hub as a user would: the server replacement on 127.0.0.1, then the player reading commands from stdin.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ZalmevelCentralHub.slnx -v q -nologo >&2
port=${ZALMEVEL_SERVER_PORT:-5780}
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls "http://127.0.0.1:$port" >"${TMPDIR:-/tmp}/zalmevel-server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do curl -s -o /dev/null "http://127.0.0.1:$port/" && break; sleep 0.2; done
export ZALMEVEL_SERVER="http://127.0.0.1:$port"
dotnet stubs/Player/bin/Debug/net10.0/Player.dll "$@"
