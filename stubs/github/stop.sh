#!/usr/bin/env bash
# Stops the GitHub stand-in started by start.sh.
pkill -f "stubs/github/server.py" 2>/dev/null
rm -f "${DFGE_STUB_STATE:-/tmp/dfge-stubs}/github.pid"
true
