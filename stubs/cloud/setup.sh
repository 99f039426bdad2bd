#!/usr/bin/env bash
# Sets up TLS for the cloud stand-in: makes a self-signed localhost certificate once, into stubs/cloud/tls/
# (git-ignored), and has Mono trust it; Node.js (the provider) trusts it through NODE_EXTRA_CA_CERTS. cert-sync can
# drop a certificate whose subject an earlier one had, so each certificate made here gets a subject of its own.
set -euo pipefail
tls="$(cd "$(dirname "$0")" && pwd)/tls"
if [ ! -f "$tls/cert.pem" ]; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=gate helper cloud stand-in $(openssl rand -hex 8)/CN=localhost" -addext subjectAltName=DNS:localhost \
    -keyout "$tls/key.pem" -out "$tls/cert.pem" 2>/dev/null
fi
cert-sync --user "$tls/cert.pem" >/dev/null
echo "export NODE_EXTRA_CA_CERTS=$tls/cert.pem"
