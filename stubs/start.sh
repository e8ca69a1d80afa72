#!/usr/bin/env bash
# Starts the stand-in stubs/standin.py in the background, serving https://localhost:5443/ and
# https://vault.localhost:5443/: makes its certificate, has Mono trust it and lets vault.localhost
# resolve to this machine (root writes /etc/hosts). Returns once it answers. Each certificate gets a
# subject of its own: cert-sync drops a trusted one whose subject another had.
set -e
cd "$(dirname "$0")"
mkdir -p cert
[ -f cert/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=stand-in $(date +%s%N)" \
  -addext "subjectAltName=DNS:localhost,DNS:vault.localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout cert/key.pem -out cert/cert.pem 2>/dev/null
cert-sync --quiet --user cert/cert.pem
grep -q ' vault.localhost' /etc/hosts || echo '127.0.0.1 vault.localhost' >> /etc/hosts
nohup python3 standin.py cert/cert.pem cert/key.pem > cert/standin.log 2>&1 &
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null && exit 0; sleep 0.2; done
cat cert/standin.log; exit 1
