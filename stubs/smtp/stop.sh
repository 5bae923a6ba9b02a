#!/usr/bin/env bash
# Stops the mail server stand-in started by start.sh, by the process id it recorded.
state=${DFGE_STUB_STATE:-/tmp/dfge-stubs}
[ -f "$state/smtp.pid" ] && kill "$(cat "$state/smtp.pid")" 2>/dev/null
rm -f "$state/smtp.pid"
true
