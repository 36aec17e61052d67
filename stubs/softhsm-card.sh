#!/usr/bin/env bash
# Stand-in for the smart card and its driver: a SoftHSM2 token, reached through the real
# pkcs11-helper. Puts a PFX's key and certificate on a new token with a PIN, and links
# libsofthsm2.so into the working folder under the literal name of the driver path that
# Pkcs11Factory looks for (c:\zalsania\config\incryptoki2.dll).
# Usage: stubs/softhsm-card.sh WORKDIR PFX PFX_PASSWORD PIN [LABEL]
# Then run the programs in WORKDIR with the two variables it prints.
set -euo pipefail
work=$(cd "$1" && pwd); pfx=$2; pfxpass=$3; pin=$4; label=${5:-card}
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$work/softhsm/tokens"
printf 'directories.tokendir = %s\nobjectstore.backend = file\n' "$work/softhsm/tokens" > "$work/softhsm/softhsm2.conf"
export SOFTHSM2_CONF="$work/softhsm/softhsm2.conf"
softhsm2-util --init-token --free --label "$label" --so-pin "$pin$pin" --pin "$pin" >/dev/null
tmp=$(mktemp -d)
openssl pkcs12 -in "$pfx" -passin "pass:$pfxpass" -nocerts -nodes | openssl pkcs8 -topk8 -nocrypt -outform DER -out "$tmp/key.p8"
openssl pkcs12 -in "$pfx" -passin "pass:$pfxpass" -clcerts -nokeys | openssl x509 -outform DER -out "$tmp/cert.der"
pkcs11-tool --module "$module" --token-label "$label" --login --pin "$pin" --write-object "$tmp/key.p8" --type privkey --id 01 >/dev/null
pkcs11-tool --module "$module" --token-label "$label" --login --pin "$pin" --write-object "$tmp/cert.der" --type cert --id 01 >/dev/null
rm -rf "$tmp"
ln -sf "$module" "$work/c:\\zalsania\\config\\incryptoki2.dll"
echo "export SOFTHSM2_CONF=$SOFTHSM2_CONF"
echo "export LD_LIBRARY_PATH=$work\${LD_LIBRARY_PATH:+:\$LD_LIBRARY_PATH}"
