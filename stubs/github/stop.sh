#!/usr/bin/env bash
# Stops the GitHub stand-in started by start.sh, by the process id it recorded.
state=${DFGE_STUB_STATE:-/tmp/dfge-stubs}
[ -f "$state/github.pid" ] && kill "$(cat "$state/github.pid")" 2>/dev/null
rm -f "$state/github.pid"
true
