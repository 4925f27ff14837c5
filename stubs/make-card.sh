#!/bin/sh
# Makes a card folder for the card stand-ins (native/card.h): an RSA key, a certificate and a PIN.
# The certificate is self-signed, or issued with ISSUER-DIR's key and certificate (another card
# folder). Usage: make-card.sh DIR [PIN [ISSUER-DIR]]
set -e
mkdir -p "$1"
if [ -n "$3" ]; then
    openssl req -newkey rsa:2048 -nodes -keyout "$1/key.pem" -subj "/C=JP/CN=JPKI card holder ${1##*/}" 2>/dev/null |
        openssl x509 -req -CA "$3/cert.der" -CAform DER -CAkey "$3/key.pem" -days 365 -outform DER -out "$1/cert.der" 2>/dev/null
else
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$1/key.pem" -outform DER -out "$1/cert.der" \
        -days 365 -subj "/C=JP/CN=JPKI card holder" 2>/dev/null
fi
printf '%s' "${2:-1234}" > "$1/pin"
