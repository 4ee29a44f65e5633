#!/usr/bin/env bash
# Starts the local stand-in for the installer's four servers (see server.js); idempotent, run as root.
# Makes a local certificate authority and one server certificate once, lets Mono trust that authority,
# points the four host names at this machine, builds the payload zip and starts server.js on port 443.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)"
state="$dir/state"
hosts="api.habitat-network.example api.prirodex.example download.packagehub.example api.installer-service.example"
mkdir -p "$state"

if [ ! -f "$state/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PriroDex Stub CA $(openssl rand -hex 4)" \
    -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.prirodex.example" \
    -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  san="subjectAltName=$(printf 'DNS:%s,' $hosts | sed 's/,$//')"
  printf '%s\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' "$san" > "$state/server.ext"
  openssl x509 -req -days 825 -in "$state/server.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" \
    -CAcreateserial -extfile "$state/server.ext" -out "$state/server.crt" 2>/dev/null
fi
if command -v cert-sync >/dev/null; then cert-sync --quiet --user "$state/ca.crt" >/dev/null; fi

for host in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

rm -f "$state/prirodex-payload.zip"
python3 -m zipfile -c "$state/prirodex-payload.zip" "$dir"/payload/*
touch "$state/outbox.txt"

if [ -f "$state/server.pid" ] && kill -0 "$(cat "$state/server.pid")" 2>/dev/null; then
  kill "$(cat "$state/server.pid")"
  sleep 0.5
fi
nohup node "$dir/server.js" "$state" "$state/prirodex-payload.zip" >> "$state/server.log" 2>&1 &
echo $! > "$state/server.pid"
for _ in $(seq 1 50); do
  if curl -sf --cacert "$state/ca.crt" https://api.prirodex.example/status.php >/dev/null 2>&1; then
    echo "stub server up (pid $(cat "$state/server.pid")), outbox: $state/outbox.txt"
    exit 0
  fi
  sleep 0.2
done
echo "stub server did not answer; see $state/server.log" >&2
exit 1
