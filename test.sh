#!/usr/bin/env bash
# Builds everything (build.sh) and runs the xunit tests under Mono inside Xvfb, with a fresh
# home folder so the programs' data folders and registry start empty.
set -uo pipefail
cd "$(dirname "$0")"
./build.sh || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
home=$(mktemp -d)
log=$(mktemp)
export DFGE_STUB_STATE="$home" DFGE_GITHUB_RELEASES="$home/releases" DFGE_SMTP_MAILDIR="$home/mail"
stubs/github/start.sh "$DFGE_GITHUB_RELEASES" || exit 1
stubs/smtp/start.sh "$DFGE_SMTP_MAILDIR" || exit 1
trap 'stubs/github/stop.sh; stubs/smtp/stop.sh' EXIT
HOME="$home" PATH="$PWD/stubs/bin:$PATH" DFGE_SHELL_LOG="$home/shell.log" \
  xvfb-run -a mono "$runner" tests/bin/Tests.dll -noshadow "$@" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
summary=$(grep -E "Total: [0-9]+" "$log" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -n "$summary" ]; then
  echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
else
  echo "0 passed, 1 failed"
  rc=1
fi
exit "$rc"
