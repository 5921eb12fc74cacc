#!/usr/bin/env bash
# Stand-in for the real cloud, owner consultation, e-invoicing and update servers: makes its self-signed
# certificate if absent, adds it to the machine's trust store (as root), then starts the server on
# https://127.0.0.1:${PORT:-5443}. Extra arguments go to the server (e.g. --Manifest /path/manifest.json).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port="${PORT:-5443}"
cert="$here/cert"
mkdir -p "$cert"

if [ ! -s "$cert/server.crt" ] || [ ! -s "$cert/server.key" ]; then
  openssl req -x509 -newkey rsa:2048 -sha256 -days 825 -nodes \
    -keyout "$cert/server.key" -out "$cert/server.crt" \
    -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  chmod 600 "$cert/server.key"
fi

sudo=""
[ "$(id -u)" -eq 0 ] || sudo="sudo"
trusted=/usr/local/share/ca-certificates/mgp-stub-server.crt
if ! cmp -s "$cert/server.crt" "$trusted"; then
  $sudo install -m 644 "$cert/server.crt" "$trusted"
  $sudo update-ca-certificates >/dev/null 2>&1
fi

manifest=()
if [ -f "$here/updates/manifest.json" ]; then manifest=(--Manifest "$here/updates/manifest.json"); fi

cd "$here"
exec dotnet run --project "$here" -- --urls "https://127.0.0.1:$port" "${manifest[@]}" "$@"
