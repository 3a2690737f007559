#!/usr/bin/env bash
# One command on this machine: the provider and cloud stubs on loopback, then the stand-in start
# (examples/LocalServer) under Mono with LANTAVAN_API and LANTAVAN_DNS pointed at this machine.
# It prints the URL to open; Ctrl-C stops all three.
set -euo pipefail
cd "$(dirname "$0")/.."
provider_port=${PROVIDER_PORT:-8102}
cloud_port=${CLOUD_PORT:-8101}

dotnet build examples/LocalServer/LocalServer.csproj -v quiet -nologo >/dev/null
python3 stubs/provider.py "$provider_port" &
python3 stubs/cloud.py "$cloud_port" --provider "http://127.0.0.1:$provider_port" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT

export LANTAVAN_API="http://127.0.0.1:$cloud_port" LANTAVAN_DNS=127.0.0.1
echo "IPTV line for pairing: server http://127.0.0.1:$provider_port, user demo, password demo123 (or server code DEMO1)"
echo "Open the URL below (pair from the page's Profile panel, or start the demo):"
mono examples/LocalServer/bin/Debug/net48/LocalServer.exe
