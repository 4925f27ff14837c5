#!/bin/sh
# Makes a DER CRL, issued with a card folder's key and certificate (make-card.sh), that lists the
# given DER certificates as revoked. Usage: make-crl.sh CARD-DIR OUT.crl [CERT.der ...]
set -e
card=$1 out=$2
shift 2
work=$(mktemp -d)
openssl x509 -inform DER -in "$card/cert.der" -out "$work/ca.pem"
: > "$work/index.txt"
echo 01 > "$work/crlnumber"
printf '[ca]\ndefault_ca=d\n[d]\ndatabase=%s/index.txt\ncrlnumber=%s/crlnumber\ndefault_md=sha256\ndefault_crl_days=7\n' \
    "$work" "$work" > "$work/ca.cnf"
for cert in "$@"; do
    openssl x509 -inform DER -in "$cert" -out "$work/revoked.pem"
    openssl ca -config "$work/ca.cnf" -keyfile "$card/key.pem" -cert "$work/ca.pem" -revoke "$work/revoked.pem" 2>/dev/null
done
openssl ca -config "$work/ca.cnf" -keyfile "$card/key.pem" -cert "$work/ca.pem" -gencrl -out "$work/crl.pem" 2>/dev/null
openssl crl -in "$work/crl.pem" -outform DER -out "$out"
rm -rf "$work"
