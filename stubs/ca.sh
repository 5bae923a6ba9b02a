#!/usr/bin/env bash
# Local certificate authority for the stand-ins of outside servers (stubs/github, stubs/smtp):
# makes the authority once, trusts it for the system and for Mono (ca-certificates and
# ca-certificates-mono, whose hook syncs Mono's store), maps NAME to 127.0.0.1 in /etc/hosts and
# issues a certificate for NAME. Usage: ca.sh NAME  -> prints the folder holding NAME.crt/.key
set -euo pipefail
name=$1
dir=/tmp/dfge-stubs/ca
mkdir -p "$dir"
if [ ! -f "$dir/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=DFGE stand-in CA $(date +%s)" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
fi
if ! cmp -s "$dir/ca.crt" /usr/local/share/ca-certificates/dfge-stub-ca.crt; then
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/dfge-stub-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
if [ ! -f "$dir/$name.crt" ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout "$dir/$name.key" -out "$dir/$name.csr" 2>/dev/null
  printf 'subjectAltName=DNS:%s\n' "$name" > "$dir/$name.ext"
  openssl x509 -req -in "$dir/$name.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 365 -extfile "$dir/$name.ext" -out "$dir/$name.crt" 2>/dev/null
fi
grep -qE "^127\.0\.0\.1[[:space:]]+$name\$" /etc/hosts || echo "127.0.0.1 $name" >> /etc/hosts
echo "$dir"
