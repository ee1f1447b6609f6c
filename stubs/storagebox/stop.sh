#!/usr/bin/env bash
# Ends the stand-in Storage Box that start.sh began.
state=/tmp/hb-storagebox
[ -f "$state/pids" ] || exit 0
while read -r pid; do kill "$pid" 2>/dev/null || true; done <"$state/pids"
rm -f "$state/pids"
