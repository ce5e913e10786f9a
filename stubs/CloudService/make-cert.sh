#!/usr/bin/env bash
# Stand-in for the cloud service's TLS setup: makes a self-signed certificate for localhost
# (SAN DNS:localhost, IP:127.0.0.1) in .cert/ beside this script (git-ignored; the private key
# never leaves this machine) and adds it to the system trust store, so that .NET's HttpClient
# trusts the cloud stand-in without any custom validation. A valid certificate is reused.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/.cert"
# One trust entry per checkout, so two checkouts on one machine do not replace each other.
anchor=/usr/local/share/ca-certificates/zenrerio-cloud-$(printf %s "$dir" | sha256sum | cut -c1-12).crt
sudo=""; [ "$(id -u)" -eq 0 ] || sudo="sudo"
if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  $sudo apt-get update -qq && $sudo apt-get install -y -qq openssl ca-certificates >/dev/null
fi
mkdir -p "$dir"
if ! openssl x509 -in "$dir/localhost.crt" -noout -checkend 86400 >/dev/null 2>&1 || [ ! -f "$dir/localhost.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
  chmod 600 "$dir/localhost.key"
fi
if ! cmp -s "$dir/localhost.crt" "$anchor"; then
  $sudo cp "$dir/localhost.crt" "$anchor"
  $sudo update-ca-certificates >/dev/null 2>&1
fi
echo "cloud stand-in certificate: $dir/localhost.crt (trusted)"
