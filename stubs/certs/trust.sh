#!/usr/bin/env bash
# Points the stand-ins' host names at this machine and makes Mono trust their CA (needs root).
# Usage: trust.sh OUT
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
grep -v '^#' "$here/hosts.txt" | awk 'NF' | while read -r ip name; do
    grep -q "[[:space:]]$name\$" /etc/hosts || echo "$ip $name" >> /etc/hosts
done
cp "$1/stubs/ca.crt" /usr/local/share/ca-certificates/launcher-stand-in-ca.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
