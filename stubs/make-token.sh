#!/usr/bin/env bash
# Stand-in for the taxpayer's USB signing token (not rebuilt: the real token and its vendor driver).
# Creates, once, a SoftHSM2 token (system default configuration; run as root) labelled
# "CalbeLor Test Token" (user PIN 123456, SO PIN 12345678) holding an RSA-2048 key pair and a
# test certificate, valid two years, whose subject carries organizationIdentifier (2.5.4.97)
# VATEG-<taxpayer>. Key and certificate share ID 01 and a label. The certificate is issued by a
# throw-away test CA that Mono's machine trust store is told to trust (its key is discarded), so
# the agent sees a chain ending in a trusted root; the CA publishes no revocation list, so runs
# set Agent__RevocationCheck=NoCheck.
# Taxpayer: env TOKEN_TAXPAYER (default 123456789). When the token exists, it only prints its details.
set -euo pipefail

TOKEN_LABEL="CalbeLor Test Token"
USER_PIN="123456"
SO_PIN="12345678"
OBJECT_LABEL="CalbeLor Test Signer"
OBJECT_ID="01"
TAXPAYER="${TOKEN_TAXPAYER:-123456789}"

if ! command -v softhsm2-util >/dev/null || ! command -v pkcs11-tool >/dev/null || ! command -v openssl >/dev/null \
    || ! command -v certmgr >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq softhsm2 opensc openssl mono-complete
fi

# Debian's documented path is a link into the multiarch folder; take whichever exists.
MODULE=""
for candidate in /usr/lib/softhsm/libsofthsm2.so /usr/lib/*/softhsm/libsofthsm2.so; do
    if [ -e "$candidate" ]; then MODULE="$candidate"; break; fi
done
[ -n "$MODULE" ] || { echo "libsofthsm2.so not found under /usr/lib" >&2; exit 1; }

p11() { pkcs11-tool --module "$MODULE" --token-label "$TOKEN_LABEL" "$@"; }

WORK="$(mktemp -d)"
# The key file exists only here, only until the token holds it.
trap 'rm -rf "$WORK"' EXIT

print_details() {
    local subject
    p11 --read-object --type cert --id "$OBJECT_ID" --output-file "$WORK/token-cert.der" >/dev/null 2>&1
    subject="$(openssl x509 -inform DER -in "$WORK/token-cert.der" -noout -subject -nameopt RFC2253)"
    echo "PKCS#11 module: $MODULE"
    echo "Token label:    $TOKEN_LABEL"
    echo "User PIN:       $USER_PIN"
    echo "Taxpayer:       $(sed -n 's/.*organizationIdentifier=VATEG-\([0-9]*\).*/\1/p' <<<"$subject")"
    echo "Certificate:    ${subject#subject=}"
}

if softhsm2-util --show-slots | grep -Eq "^[[:space:]]*Label:[[:space:]]+$TOKEN_LABEL[[:space:]]*$"; then
    echo "Token '$TOKEN_LABEL' already exists; nothing changed."
    print_details
    exit 0
fi

softhsm2-util --init-token --free --label "$TOKEN_LABEL" --pin "$USER_PIN" --so-pin "$SO_PIN" >/dev/null

# The subject is written in the reverse of the order .NET shows it in: "CN=…, O=…, C=EG, OID.2.5.4.97=VATEG-…".
openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout "$WORK/ca.key" -out "$WORK/ca.pem" \
    -subj "/C=EG/O=CalbeLor Test Authority/CN=CalbeLor Test Issuing CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout "$WORK/key.p8" -out "$WORK/cert.csr" \
    -subj "/organizationIdentifier=VATEG-$TAXPAYER/C=EG/O=CalbeLor Test Company/CN=CalbeLor Test Signer" 2>/dev/null
printf 'basicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature,nonRepudiation\n' >"$WORK/ext"
openssl x509 -req -in "$WORK/cert.csr" -CA "$WORK/ca.pem" -CAkey "$WORK/ca.key" -CAcreateserial -days 730 -sha256 \
    -extfile "$WORK/ext" -out "$WORK/cert.pem" 2>/dev/null
openssl x509 -in "$WORK/cert.pem" -outform DER -out "$WORK/cert.der"
openssl x509 -in "$WORK/ca.pem" -outform DER -out "$WORK/ca.crt"
certmgr -add -c -m Trust "$WORK/ca.crt" >/dev/null  # Mono's machine trust store (mono-complete)

softhsm2-util --import "$WORK/key.p8" --token "$TOKEN_LABEL" --label "$OBJECT_LABEL" --id "$OBJECT_ID" --pin "$USER_PIN" >/dev/null
p11 --login --pin "$USER_PIN" --write-object "$WORK/cert.der" --type cert --id "$OBJECT_ID" --label "$OBJECT_LABEL" >/dev/null

# Check that the token now holds both objects and that it signs with the key the certificate names.
objects="$(p11 --login --pin "$USER_PIN" -O)"
grep -q "Certificate Object" <<<"$objects" || { echo "certificate missing on the token" >&2; exit 1; }
grep -q "Private Key Object" <<<"$objects" || { echo "private key missing on the token" >&2; exit 1; }
printf 'CalbeLor token check' >"$WORK/data"
p11 --login --pin "$USER_PIN" --sign -m SHA256-RSA-PKCS --id "$OBJECT_ID" --input-file "$WORK/data" --output-file "$WORK/data.sig" 2>/dev/null
openssl x509 -in "$WORK/cert.pem" -noout -pubkey >"$WORK/pub.pem"
openssl dgst -sha256 -verify "$WORK/pub.pem" -signature "$WORK/data.sig" "$WORK/data" >/dev/null \
    || { echo "the token's signature does not verify with the certificate" >&2; exit 1; }

echo "Token '$TOKEN_LABEL' created; certificate, private key and a test signature checked."
print_details
