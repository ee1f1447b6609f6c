#!/usr/bin/env bash
# Ends the stand-in update feed that start.sh started: stop.sh [DIR] or stop.sh PORT.
set -u
dir=${1:-}
if [[ "$dir" =~ ^[0-9]+$ ]]; then dir=/tmp/hbkp-update-feed-$dir; fi
[ -f "$dir/server.pid" ] || exit 0
kill "$(cat "$dir/server.pid")" 2>/dev/null
rm -f "$dir/server.pid"
