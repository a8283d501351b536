#!/usr/bin/env bash
# Makes the stand-in's https certificate for 127.0.0.1 (stubs/MailChimpStandIn/standin.pfx, no password) and has
# this machine trust it. Needs root for the trust store; run once per machine.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/standin.pfx" ] && [ -f /usr/local/share/ca-certificates/mailchimp-standin.crt ] && cmp -s "$here/standin.crt" /usr/local/share/ca-certificates/mailchimp-standin.crt && exit 0
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$here/standin.key" -out "$here/standin.crt" 2>/dev/null
openssl pkcs12 -export -passout pass: -inkey "$here/standin.key" -in "$here/standin.crt" -out "$here/standin.pfx"
cp "$here/standin.crt" /usr/local/share/ca-certificates/mailchimp-standin.crt
update-ca-certificates >/dev/null
