#!/usr/bin/env bash
# Builds everything, makes a SoftHSM2 token with a key pair and its certificate, starts the stand-in
# verifier and timestamp services (stubs/Services) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
dotnet build Security.sln
out=$root/tests/bin/Debug/net48

# The token: SoftHSM2 with its own store; the tests find it through SOFTHSM2_CONF.
export SOFTHSM2_CONF=$out/softhsm2.conf
rm -rf "$out/tokens" && mkdir -p "$out/tokens"
echo "directories.tokendir = $out/tokens" > "$SOFTHSM2_CONF"
softhsm2-util --init-token --free --label Desktop --pin 123456 --so-pin 12345678
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$out/token-key.pem" -out "$out/token-cert.pem" -days 365 \
  -subj "/serialNumber=880202025555/emailAddress=token@example.com/CN=Token User/OU=Signing/O=Example Org/L=Putrajaya" \
  -addext "basicConstraints=critical,CA:FALSE"
openssl x509 -in "$out/token-cert.pem" -outform der -out "$out/token-cert.der"
softhsm2-util --import "$out/token-key.pem" --token Desktop --label signing --id 01 --pin 123456
pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --token-label Desktop -l -p 123456 \
  --write-object "$out/token-cert.der" --type cert --id 01 --label signing
# An EC key (CKA_ID 02, no certificate object) whose certificate the RSA key above issued: the tests put it
# into the CertInfo XML themselves.
openssl genpkey -algorithm EC -pkeyopt ec_paramgen_curve:P-256 -out "$out/token-ec-key.pem"
openssl req -new -key "$out/token-ec-key.pem" -subj "/serialNumber=880202025555/CN=Token User/OU=Signing/O=Example Org" |
  openssl x509 -req -CA "$out/token-cert.pem" -CAkey "$out/token-key.pem" -set_serial 2 -days 365 -outform der -out "$out/token-ec-cert.der"
softhsm2-util --import "$out/token-ec-key.pem" --token Desktop --label ec-signing --id 02 --pin 123456

# The verifier and timestamp services, at the URLs of src/app.config.
mono stubs/Services/bin/Debug/net48/Services.exe http://localhost:8390/ "$root/tests/revoked.txt" &
services=$!
trap 'kill $services' EXIT
for _ in $(seq 120); do (exec 3<>/dev/tcp/localhost/8390) 2>/dev/null && break; sleep 0.5; done

mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe "$out/Tests.dll" -appdomains required "$@"
