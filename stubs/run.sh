#!/usr/bin/env bash
# Usage: stubs/run.sh COMMAND...
# Builds the native stand-ins and Security.sln, starts the sign-in stand-in, then runs COMMAND with
# the stand-ins in place and exits with its status.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
out=$stubs/out
mkdir -p "$out"
cc -shared -fPIC -o "$out/libVisionBoostLogger.so" "$stubs/VisionBoostLogger.c"
cc -shared -fPIC -o "$out/libwininet.so" "$stubs/wininet.c"
dotnet build "$stubs/../Security.sln" -v q -nologo

# Once: a local certificate authority and a certificate for both hosts. The authority's name is
# unique, as the user's trust store keeps one authority of a name. Each run: Mono trusts it.
if [ ! -f "$out/server.pfx" ]; then
    (
        cd "$out"
        openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=SignInStandIn CA $(date +%s%N)" -keyout ca.key -out ca.crt
        openssl req -newkey rsa:2048 -nodes -subj "/CN=login.microsoftonline.com" -keyout server.key -out server.csr
        printf 'subjectAltName=DNS:login.microsoftonline.com,DNS:graph.windows.net\n' > server.ext
        openssl x509 -req -days 365 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -extfile server.ext -out server.crt
        openssl pkcs12 -export -inkey server.key -in server.crt -passout pass: -out server.pfx \
            -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    ) > "$out/certificates.log" 2>&1
fi
cert-sync --user "$out/ca.crt" >> "$out/certificates.log" 2>&1

mono "$stubs/SignInStandIn/bin/Debug/net48/SignInStandIn.exe" 0 "$stubs/SignInStandIn/users.json" "$out/server.pfx" "$out/refresh-tokens.txt" > "$out/signin.log" 2>&1 &
standin=$!
for _ in $(seq 100); do
    port=$(sed -n 's/^listening on 127\.0\.0\.1://p' "$out/signin.log")
    [ -n "$port" ] && break
    sleep 0.1
done
if [ -z "$port" ]; then
    cat "$out/signin.log"
    kill $standin
    exit 1
fi

export LD_LIBRARY_PATH=$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export VISION_LOG_FILE=${VISION_LOG_FILE:-$out/vision.log}
export http_proxy=http://127.0.0.1:$port https_proxy=http://127.0.0.1:$port no_proxy=localhost,127.0.0.1
set +e
"$@"
status=$?
kill $standin
exit $status
