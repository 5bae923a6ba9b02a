#!/usr/bin/env bash
# Starts the stand-in for GitHub's releases API and the update document (server.py):
# HTTPS for api.github.com on 127.0.0.1:443 (mapped in /etc/hosts, certificate from the local
# authority in stubs/ca.sh) and plain HTTP on 127.0.0.1:$DFGE_GITHUB_PORT (default 8765), where
# the update document is http://127.0.0.1:8765/version.json.
# Usage: start.sh [RELEASES_FOLDER]   (default: stubs/github/releases)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
releases=$(realpath "${1:-$here/releases}")
state=${DFGE_STUB_STATE:-/tmp/dfge-stubs}
mkdir -p "$state" "$releases"
ca=$("$here/../ca.sh" api.github.com)
"$here/stop.sh" 2>/dev/null || true
python3 "$here/server.py" "$releases" --http "${DFGE_GITHUB_PORT:-8765}" --https 443 \
  --cert "$ca/api.github.com.crt" --key "$ca/api.github.com.key" >"$state/github.log" 2>&1 &
echo $! > "$state/github.pid"
for _ in $(seq 50); do
  curl -s "http://127.0.0.1:${DFGE_GITHUB_PORT:-8765}/version.json" >/dev/null && break
  sleep 0.1
done
kill -0 "$(cat "$state/github.pid")" 2>/dev/null || { cat "$state/github.log" >&2; exit 1; }
echo "github stand-in: releases from $releases, update document http://127.0.0.1:${DFGE_GITHUB_PORT:-8765}/version.json"
