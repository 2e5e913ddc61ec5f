#!/usr/bin/env bash
# Stands in for the event server's DNS name and public certificate: maps checkin.events-portal.example
# to 127.0.0.1, makes a self-signed certificate for it, has the system (and so .NET's HttpClientHandler)
# trust it, and writes the .pfx stubs/CheckInServer reads. Run as root; running it again changes nothing.
set -euo pipefail
host=checkin.events-portal.example
dir=/etc/checkin-server
crt=/usr/local/share/ca-certificates/checkin-server.crt

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null 2>&1; then
    apt-get update -qq && apt-get install -y -qq openssl ca-certificates
fi

grep -qE "^127\.0\.0\.1[[:space:]]+$host\$" /etc/hosts || echo "127.0.0.1 $host" >>/etc/hosts

mkdir -p "$dir"
if [ ! -f "$dir/server.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=$host" \
        -addext "subjectAltName=DNS:$host" -addext "basicConstraints=critical,CA:TRUE" \
        -keyout "$dir/server.key" -out "$dir/server.crt" 2>/dev/null
    openssl pkcs12 -export -passout pass: -inkey "$dir/server.key" -in "$dir/server.crt" -out "$dir/server.pfx"
    chmod 644 "$dir/server.pfx"
fi
if ! cmp -s "$dir/server.crt" "$crt"; then
    cp "$dir/server.crt" "$crt"
    update-ca-certificates >/dev/null 2>&1
fi
echo "$host -> 127.0.0.1; certificate $dir/server.pfx trusted"
