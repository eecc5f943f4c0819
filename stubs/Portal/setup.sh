#!/bin/bash
# Stand-in setup for the game portal's servers: a local CA and a server certificate for the fixed
# HTTPS names the agent and the updater call, the CA trusted system-wide (ca-certificates-mono syncs
# Mono's store), and those names mapped to 127.0.0.1. Run as root; safe to run again.
# Usage: setup.sh [DIR]   (DIR holds ca.crt, server.crt, server.key; default /etc/portal)
set -e
DIR=${1:-/etc/portal}
NAMES="www.gameportal.example www.game-portal.example updates.example updates-cdn.example updates-cdn.belvirel.com"
mkdir -p "$DIR" && cd "$DIR"

if [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Portal stand-in CA" \
        -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
        -keyout ca.key -out ca.crt
fi
SAN=$(printf 'DNS:%s,' $NAMES)DNS:localhost,IP:127.0.0.1
openssl req -newkey rsa:2048 -nodes -subj "/CN=portal" -keyout server.key -out server.csr
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -out server.crt \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$SAN")

cp ca.crt /usr/local/share/ca-certificates/portal-stand-in-ca.crt
update-ca-certificates

grep -q '# portal stand-in' /etc/hosts || echo "127.0.0.1 $NAMES # portal stand-in" >> /etc/hosts
