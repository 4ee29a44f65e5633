#!/usr/bin/env bash
# Ends the stand-in server that start.sh started, and nothing else.
state="$(cd "$(dirname "$0")" && pwd)/state"
if [ -f "$state/server.pid" ]; then kill "$(cat "$state/server.pid")" 2>/dev/null || true; rm -f "$state/server.pid"; fi
