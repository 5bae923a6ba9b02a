#!/usr/bin/env bash
# Starts the stand-in for the feedback mail server (server.py) on 127.0.0.1:587, with smtp.qq.com
# mapped to 127.0.0.1 in /etc/hosts and a certificate for that name from the local authority in
# stubs/ca.sh. Received mail goes to MAILDIR.
# Usage: start.sh [MAILDIR]   (default: /tmp/dfge-stubs/mail)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${DFGE_STUB_STATE:-/tmp/dfge-stubs}
maildir=${1:-$state/mail}
mkdir -p "$state" "$maildir"
ca=$("$here/../ca.sh" smtp.qq.com)
"$here/stop.sh"
python3 "$here/server.py" "$maildir" --port 587 --cert "$ca/smtp.qq.com.crt" --key "$ca/smtp.qq.com.key" >"$state/smtp.log" 2>&1 &
echo $! > "$state/smtp.pid"
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/587) 2>/dev/null && break; sleep 0.1; done
kill -0 $! 2>/dev/null || { cat "$state/smtp.log" >&2; exit 1; }
echo "smtp stand-in: smtp.qq.com:587, mail stored in $maildir"
