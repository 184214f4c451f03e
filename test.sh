#!/usr/bin/env bash
# Builds everything and runs all tests. The Azure blob tests run against the Azurite emulator, which
# this installs from the npm registry, starts on 127.0.0.1 with in-memory storage, and stops again
# afterwards, whether the tests pass or fail.
set -euo pipefail
cd "$(dirname "$0")"
npm ci --no-audit --no-fund
node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --inMemoryPersistence --silent --disableTelemetry &
azurite=$!
trap 'kill $azurite 2>/dev/null || true' EXIT
for _ in $(seq 60); do
    (echo > /dev/tcp/127.0.0.1/10000) 2>/dev/null && break
    kill -0 $azurite || { echo "Azurite did not start" >&2; exit 1; }
    sleep 1
done
dotnet test TELTATRO.FilesContext.DataAccess.slnx
