#!/bin/sh
# Stands in for the conversion server's certificate set-up: makes a self-signed certificate for
# 127.0.0.1 and localhost (once; kept while it exists) and makes this machine trust it: the system
# store (update-ca-certificates) and Mono's store (cert-sync), so that a Mono WCF client's
# certificate check passes. Needs root. Mono matches an address in the URL only against a DNS
# name, so 127.0.0.1 is a DNS name of the certificate too.
# Usage: make-cert.sh [DIR]   writes DIR/server.crt and DIR/server.key (default /etc/ConversionServer)
set -e
dir="${1:-/etc/ConversionServer}"
mkdir -p "$dir"
if [ ! -s "$dir/server.crt" ] || [ ! -s "$dir/server.key" ]; then
    openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
        -keyout "$dir/server.key" -out "$dir/server.crt" \
        -subj "/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth"
    chmod 600 "$dir/server.key"
fi
mkdir -p /usr/local/share/ca-certificates
cp "$dir/server.crt" /usr/local/share/ca-certificates/ConversionServer.crt
update-ca-certificates --fresh
cert-sync /etc/ssl/certs/ca-certificates.crt
