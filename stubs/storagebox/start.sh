#!/usr/bin/env bash
# Stand-in for a Hetzner Storage Box on this machine, for tests and tries; not part of the product.
# Serves one account over SFTP (127.0.0.1:23 and :22, rclone), WebDAV with TLS (:443, rclone) and
# FTPS (:21, pyftpdlib); nothing listens on :445, so SMB reads as switched off. TLS uses a CA of its
# own, added to the system trust store, so the real certificate checks pass for "localhost". Listings are
# not cached, so what a test puts on the disk by hand shows at once.
# Needs root (low ports, trust store).
#   start.sh USER PASSWORD [DIR]   serve DIR (default /tmp/hb-storagebox/data) in the background
#   stop.sh                        end it
set -euo pipefail
user=${1:?usage: start.sh USER PASSWORD [DIR]}
pass=${2:?usage: start.sh USER PASSWORD [DIR]}
state=/tmp/hb-storagebox
data=${3:-$state/data}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$state" "$data"

if [ ! -f "$state/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=HetznerBackup stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
    -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$state/san.ext"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
    -days 3650 -extfile "$state/san.ext" -out "$state/server.crt" 2>/dev/null
  cp "$state/ca.crt" /usr/local/share/ca-certificates/hetznerbackup-standin.crt
  update-ca-certificates >/dev/null 2>&1
fi

[ -f "$state/ssh_host_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$state/ssh_host_key"
touch "$state/authorized_keys"

"$here/stop.sh" 2>/dev/null || true
start() { nohup "$@" >>"$state/serve.log" 2>&1 & echo $! >>"$state/pids"; }
for port in 23 22; do
  start rclone serve sftp "$data" --addr "127.0.0.1:$port" --user "$user" --pass "$pass" \
    --authorized-keys "$state/authorized_keys" --key "$state/ssh_host_key" --dir-cache-time 0s
done
start rclone serve webdav "$data" --addr 127.0.0.1:443 --user "$user" --pass "$pass" \
  --cert "$state/server.crt" --key "$state/server.key" --dir-cache-time 0s
start /usr/bin/python3 "$here/ftps.py" "$user" "$pass" "$data" "$state/server.crt" "$state/server.key"

for port in 23 22 443 21; do
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
echo "stand-in Storage Box serving $data for $user (sftp 23/22, webdav 443, ftps 21)"
