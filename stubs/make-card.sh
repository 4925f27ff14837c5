#!/bin/sh
# Makes a card folder for the card stand-ins (native/card.h): an RSA key, a self-signed
# certificate and a PIN. Usage: make-card.sh DIR [PIN]
set -e
mkdir -p "$1"
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$1/key.pem" -outform DER -out "$1/cert.der" \
    -days 365 -subj "/C=JP/CN=JPKI card holder" 2>/dev/null
printf '%s' "${2:-1234}" > "$1/pin"
