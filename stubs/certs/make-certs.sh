#!/usr/bin/env bash
# Makes the certificates of the stand-in servers: a CA of this build, and one server certificate
# for every host name in hosts.txt, signed by it (server.pfx, password "stubs"). Usage: make-certs.sh OUT
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$1/stubs"
mkdir -p "$out"
names=$(grep -v '^#' "$here/hosts.txt" | awk 'NF {print "DNS:" $2}' | paste -sd, -)
if [ -f "$out/server.pfx" ] && [ "$(cat "$out/names" 2>/dev/null)" = "$names" ]; then exit 0; fi
[ -f "$out/ca.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Launcher stand-in CA" \
    -keyout "$out/ca.key" -out "$out/ca.crt" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=stand-in" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
printf 'subjectAltName=%s,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' "$names" > "$out/server.ext"
openssl x509 -req -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial -days 3650 \
    -extfile "$out/server.ext" -out "$out/server.crt" 2>/dev/null
# 3DES/SHA1, the PKCS#12 that Mono reads.
openssl pkcs12 -export -inkey "$out/server.key" -in "$out/server.crt" -certfile "$out/ca.crt" \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:stubs -out "$out/server.pfx"
echo "$names" > "$out/names"
