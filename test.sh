#!/usr/bin/env bash
# Builds everything, starts the stand-ins from stubs/ on 127.0.0.1 and runs the tests against them.
set -euo pipefail
cd "$(dirname "$0")"
port=${CYLEMEX_PORT:-5171}

dotnet build CyleMex.slnx
mkdir -p stubs/tunnel/bin
gcc -shared -fPIC -o stubs/tunnel/bin/libtunnel.dll.so stubs/tunnel/tunnel.c -lcrypto

podaci=$(mktemp -d)
Logging__LogLevel__Default=Warning dotnet stubs/VpnApi/bin/Debug/net10.0/VpnApi.dll --urls "http://127.0.0.1:$port" &
api=$!
trap 'kill $api; rm -rf "$podaci"' EXIT
for _ in $(seq 50); do curl -sf "http://127.0.0.1:$port/ip" >/dev/null && break; sleep 0.2; done

CYLEMEX_API="http://127.0.0.1:$port/vpn-api/" CYLEMEX_IP="http://127.0.0.1:$port/ip" \
LD_LIBRARY_PATH="$PWD/stubs/tunnel/bin" XDG_DATA_HOME="$podaci" \
    dotnet test --no-build tests/CyleMex.Tests
