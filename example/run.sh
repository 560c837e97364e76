#!/usr/bin/env bash
# Runs the example: builds once, starts the Cloud Link stand-in on a free loopback port, runs the example host
# against it with the simulated devices of example/devices.json, then stops the stand-in.
# Usage (from anywhere): example/run.sh [site file, default example/site.json]
set -euo pipefail
cd "$(dirname "$0")/.."
site="${1:-example/site.json}"
dotnet build example/Example.csproj -nologo -v q
log=$(mktemp)
dotnet stubs/CloudLink/bin/Debug/net10.0/CloudLink.dll --port 0 --user admin --password secret --granted-cards C0FFEE01 --hold 2 > >(tee "$log") 2>&1 &
cloudlink=$!
trap 'kill -TERM $cloudlink 2>/dev/null; wait $cloudlink 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 100); do
  port=$(grep -oE 'https://127\.0\.0\.1:[0-9]+' "$log" | grep -oE '[0-9]+$' || true)
  [ -n "$port" ] && break
  sleep 0.2
done
[ -n "$port" ] || { echo "The Cloud Link stand-in did not start"; exit 1; }
TORVINIX_DEVICES=example/devices.json dotnet example/bin/Debug/net10.0/Example.dll "$site" "$port"
