#!/usr/bin/env bash
# Stops the mail server stand-in started by start.sh.
pkill -f "stubs/smtp/server.py" 2>/dev/null
true
