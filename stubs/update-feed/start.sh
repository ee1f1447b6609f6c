#!/usr/bin/env bash
# Stand-in for the product's update feed: builds a stand-in installer (a script that records the
# arguments it was started with), writes a manifest whose SHA-256 it computes from that file, and
# serves both over HTTP on 127.0.0.1 (python3 -m http.server).
#   start.sh VERSION PORT [DIR]   prints the manifest URL; DIR defaults to /tmp/hbkp-update-feed-PORT
# The installer, when run, writes its arguments one per line to DIR/installer-args.txt.
# stop.sh [DIR] (or PORT) ends the server.
set -euo pipefail
version=${1:?usage: start.sh VERSION PORT [DIR]}
port=${2:?usage: start.sh VERSION PORT [DIR]}
dir=$(mkdir -p "${3:-/tmp/hbkp-update-feed-$port}" && cd "${3:-/tmp/hbkp-update-feed-$port}" && pwd)

bash "$(dirname "$0")/stop.sh" "$dir" >/dev/null 2>&1 || true
rm -f "$dir/installer-args.txt"

cat >"$dir/installer.sh" <<SCRIPT
#!/usr/bin/env bash
# Stand-in installer for HetznerBackup $version: records its arguments, one per line, and installs nothing.
printf '%s\n' "\$@" >"$dir/installer-args.txt"
SCRIPT
chmod +x "$dir/installer.sh"

sha=$(sha256sum "$dir/installer.sh" | cut -d' ' -f1)
cat >"$dir/manifest.json" <<JSON
{"version": "$version", "installerUrl": "http://127.0.0.1:$port/installer.sh", "sha256": "$sha", "publisher": null}
JSON

setsid python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir" >"$dir/server.log" 2>&1 </dev/null &
echo $! >"$dir/server.pid"

for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "http://127.0.0.1:$port/manifest.json"
        exit 0
    fi
    sleep 0.1
done
echo "the feed did not start; see $dir/server.log" >&2
exit 1
