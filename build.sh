#!/usr/bin/env bash
# Builds the three programs into the release layout under out/ (and the tests into tests/bin),
# first installing what a new Debian machine lacks.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for p in mono-complete xvfb xauth libgdiplus chromium ca-certificates-mono gcc libx11-dev curl openssl; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
dotnet build DFGE.slnx -nologo -v:q
