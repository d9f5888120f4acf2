#!/usr/bin/env bash
# Makes the certificates of the stand-in servers: a CA of this machine, and one server certificate
# for every host name in hosts.txt, signed by it (server.pfx, password "stubs"). The CA is made once
# per machine, in $HOME/.launcher-stand-in-ca, so every build trusts the same one. Usage: make-certs.sh OUT
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$1/stubs"
mkdir -p "$out"
names=$(grep -v '^#' "$here/hosts.txt" | awk 'NF {print "DNS:" $2}' | paste -sd, -)
if [ -f "$out/server.pfx" ] && [ "$(cat "$out/names" 2>/dev/null)" = "$names" ] && cmp -s "$out/ca.crt" "$HOME/.launcher-stand-in-ca/ca.crt"; then exit 0; fi
ca="$HOME/.launcher-stand-in-ca"
mkdir -p "$ca"
[ -f "$ca/ca.key" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Launcher stand-in CA" \
    -keyout "$ca/ca.key" -out "$ca/ca.crt" 2>/dev/null
cp "$ca/ca.key" "$ca/ca.crt" "$out/"
openssl req -newkey rsa:2048 -nodes -subj "/CN=stand-in" -keyout "$out/server.key" -out "$out/server.csr" 2>/dev/null
printf 'subjectAltName=%s,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' "$names" > "$out/server.ext"
openssl x509 -req -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" -CAcreateserial -days 3650 \
    -extfile "$out/server.ext" -out "$out/server.crt" 2>/dev/null
# 3DES/SHA1, the PKCS#12 that Mono reads.
openssl pkcs12 -export -inkey "$out/server.key" -in "$out/server.crt" -certfile "$out/ca.crt" \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass:stubs -out "$out/server.pfx"
echo "$names" > "$out/names"
