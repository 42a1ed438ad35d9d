#!/bin/sh
# Stand-in setup, for trying the program on this Linux machine; not part of the program.
# Points panel.example and updates.example at loopback addresses, makes a small local CA plus one
# server certificate for both names in stubs/tls/, and makes the system and Mono trust that CA.
# Safe to run again: existing hosts lines and certificates are kept.
set -eu
cd "$(dirname "$0")"
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO=sudo
command -v openssl >/dev/null || { $SUDO apt-get update && $SUDO apt-get install -y openssl; }

# 1. Names -> loopback (two addresses, so both stand-ins can listen on 443 at once).
for entry in "127.0.0.2 panel.example" "127.0.0.3 updates.example"; do
    name=${entry#* }
    grep -Eq "^[^#]*[[:space:]]$name([[:space:]]|\$)" /etc/hosts \
        || echo "$entry" | $SUDO tee -a /etc/hosts >/dev/null
done

# 2. Local CA + leaf certificate with both names as SANs.
mkdir -p tls
if [ ! -f tls/ca.crt ] || [ ! -f tls/ca.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
        -keyout tls/ca.key -out tls/ca.crt -subj "/CN=ZenvaLix stand-in CA $(date +%Y%m%d%H%M%S)" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
    rm -f tls/server.crt
fi
if [ ! -f tls/server.crt ] || [ ! -f tls/server.key ]; then
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout tls/server.key -out tls/server.csr \
        -subj "/CN=panel.example"
    printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
        "extendedKeyUsage=serverAuth" "subjectAltName=DNS:panel.example,DNS:updates.example" > tls/server.ext
    openssl x509 -req -in tls/server.csr -CA tls/ca.crt -CAkey tls/ca.key -CAcreateserial \
        -days 825 -sha256 -extfile tls/server.ext -out tls/server.crt
    rm -f tls/server.csr tls/server.ext
fi

# 3. Trust. update-ca-certificates rebuilds /etc/ssl/certs/ca-certificates.crt; cert-sync then
# fills Mono's stores from that whole bundle (adding what is new, dropping what left the bundle).
# Never give cert-sync only the CA file: it would drop every other root. Each CA gets its own
# name (date above) because Mono's BTLS store keys files by subject: a new CA with the old name
# would be deleted again together with the old one.
if ! cmp -s tls/ca.crt /usr/local/share/ca-certificates/zenvalix-stub-ca.crt; then
    $SUDO cp tls/ca.crt /usr/local/share/ca-certificates/zenvalix-stub-ca.crt
    $SUDO update-ca-certificates
fi
$SUDO cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
echo "Listo: panel.example -> 127.0.0.2, updates.example -> 127.0.0.3, certificado en $(pwd)/tls/"
