#!/usr/bin/env bash
# Test certificate for the municipal-service stand-in: a CA and a certificate it signs, in a PFX that holds
# the chain (password 1234), with the CA trusted in Mono's user root store. Usage: certificado-teste.sh FOLDER
set -euo pipefail
pasta=${1:?folder}
mkdir -p "$pasta" && cd "$pasta"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout ca.key -out ca.crt -subj "/C=BR/O=AC Teste/CN=AC Teste RenriDex" \
  -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout cert.key -out cert.csr -subj "/C=BR/O=Prestador Teste/CN=PRESTADOR TESTE:11222333000181" 2>/dev/null
printf 'basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment,nonRepudiation\nextendedKeyUsage=clientAuth,emailProtection\n' > ext.cnf
openssl x509 -req -in cert.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 20 -out cert.crt -extfile ext.cnf 2>/dev/null
openssl pkcs12 -export -out cert.pfx -inkey cert.key -in cert.crt -certfile ca.crt -passout pass:1234 \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
echo y | certmgr -add -c Root ca.crt >/dev/null
echo "$pasta/cert.pfx"
