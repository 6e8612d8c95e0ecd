#!/usr/bin/env bash
# Makes what the stand-in site serves: a local CA that Mono trusts (cert-sync --user), a certificate
# for the code's hosts and IPs, and the content folder (stable full with a payload, stable lite, a
# beta full without payload, two site files). The installers are copies of the stand-in installer.
# Each part is made only when it is missing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
certs=$here/certs content=$here/content
if [ ! -f "$certs/site.pfx" ]; then
  mkdir -p "$certs" && cd "$certs"
  # Each CA gets its own name: Mono's trust store keeps certificates by subject, so a new CA under an
  # old CA's name would not be trusted.
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=Stand-in download site CA $(date +%s%N)" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout site.key -out site.csr -subj "/CN=site.example" 2>/dev/null
  printf 'subjectAltName=%s\n' "DNS:site.example,DNS:live-entrance-site.mirror.example,DNS:download.site.example,DNS:share.example,DNS:region.example,IP:203.0.113.20,DNS:203.0.113.20" > site.ext
  openssl x509 -req -in site.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out site.crt -days 3650 -extfile site.ext 2>/dev/null
  # Mono's SslStream loads an OpenSSL 3 .pfx only with these legacy algorithms.
  openssl pkcs12 -export -out site.pfx -inkey site.key -in site.crt -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  cert-sync --user ca.crt >/dev/null
fi
if [ ! -d "$content" ]; then
  installer=$here/installer/bin/Debug/net48/StandInInstaller.exe
  [ -f "$installer" ] || dotnet build "$here/installer" -v q -nologo >/dev/null
  mkdir -p "$content/stable" "$content/beta" "$content/site-files"
  cp "$installer" "$content/stable/LiveEntrance-Setup-1.0.0.exe"
  cp "$installer" "$content/stable/LiveEntrance-Lite-Setup-1.0.0.exe"
  cp "$installer" "$content/beta/LiveEntrance-Setup-1.1.0-beta.1.exe"
  head -c 24000000 /dev/urandom > "$content/stable/live-entrance-zh-subscriber-1.0.0-x64.nsis.7z"
  head -c 3000000 /dev/urandom > "$content/site-files/effect-materials.zip"
  head -c 1500000 /dev/urandom > "$content/site-files/tutorial-basics.pdf"
fi
