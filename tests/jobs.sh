#!/usr/bin/env bash
# Builds the programs, runs the sdk-net self-tests, then drives each job of ../shared/JOBS.md through the built
# programs in a temporary folder, with the registry stand-in on a free loopback port. Ends with "N passed, N failed".
set -u
ROOT=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$ROOT/Melvotro.slnx" -nologo -v q || exit 1
CLI="dotnet $ROOT/src/Melvotro.Sdk/bin/Debug/net10.0/Melvotro.Sdk.dll"
HARNESS="dotnet $ROOT/src/Melvotro.SdkNet/bin/Debug/net10.0/Melvotro.SdkNet.dll"
WORK=$(mktemp -d)
cd "$WORK"
passed=0 failed=0

# check <name> <expected text> <command...>: the command's output holds the text (and its exit code is $EXIT, 0 by default)
check() {
    local name=$1 want=$2; shift 2
    out=$("$@" 2>&1); rc=$?
    if [[ "$out" == *"$want"* && $rc == "${EXIT:-0}" ]]; then passed=$((passed + 1)); echo "ok   $name"
    else failed=$((failed + 1)); echo "FAIL $name (exit $rc)"; echo "$out" | sed 's/^/     /'; fi
}

check "harness self-tests" "All .NET SDK Tests PASSED!" $HARNESS
check "usage" "keygen <priv_out> <pub_out>" $CLI
check "keygen" "Keypair generated" $CLI keygen dev_key dev_key.pub
check "keygen writes raw 32-byte keys" "32 32" stat --printf '%s ' dev_key dev_key.pub
echo "asset one" > asset.txt
check "forge -lock" "Forged successfully" $CLI forge -lock asset.txt lock.nx
check "forge -lock writes the sidecars" "lock.nx.sig" ls lock.nx.manifest lock.nx.sig
check "verify of a good lock container" "L1 - Forge Signature Integrity: PASS
L2 - Payload Hash Integrity: PASS
L3 - Governance Extension Consistency: PASS
L4 - Lock Extension Consistency: PASS" $CLI verify lock.nx
python3 -c "d = bytearray(open('lock.nx', 'rb').read()); d[-65] ^= 1; open('changed.nx', 'wb').write(d)"
EXIT=1 check "verify of a changed payload" "SHA-256 Checksum Validation: FAIL" $CLI verify changed.nx

openssl genpkey -algorithm ed25519 -out harness.pem && openssl pkey -in harness.pem -pubout -out harness.pub.pem
check "harness forge with PEM keys" "success" $HARNESS forge asset.txt harness.nx harness.pem harness.pub.pem me melvotro-local
check "harness verify with PEM keys" '{"valid":true,"hash_verified":true,' $HARNESS verify harness.nx harness.pub.pem
check "harness verify with another key" '{"valid":false,' $HARNESS verify harness.nx dev_key.pub
head -c -10 harness.nx > truncated.nx
EXIT=1 check "harness verify of a truncated container" '{"error":"Truncated or corrupted .nx container"}' $HARNESS verify truncated.nx harness.pub.pem
$HARNESS sign-jcs harness.pem | xxd -r -p > jcs.sig
printf '%s' '{"certificate_id":"cert123","issued_at":"2026-07-17T12:00:00.000000000Z","issuer":"melvotro-local","status":"active","valid_until":"2026-10-15T12:00:00.000000000Z"}' > jcs.json
check "sign-jcs checks out with openssl" "Signature Verified Successfully" openssl pkeyutl -verify -pubin -inkey harness.pub.pem -rawin -in jcs.json -sigfile jcs.sig
check "canonicalize-jcs" '{"certificate_id":"c1","issued_at":"2026-07-17T12:00:00.000000000Z","issuer":"melvotro-local","status":"revoked","valid_until":"2026-10-15T12:00:59.000000000Z"}' \
    $HARNESS canonicalize-jcs c1 melvotro-local revoked 2026-07-17T12:00:00.123456789Z 2026-10-15T12:00:59.9Z

# The registry stand-in, on a port the system picks
$CLI keygen registry_key registry_key.pub > /dev/null
dotnet "$ROOT/stubs/registry/bin/Debug/net10.0/Melvotro.Registry.dll" registry_key --urls http://127.0.0.1:0 > registry.log 2>&1 &
REGISTRY_PID=$!
trap 'kill $REGISTRY_PID 2> /dev/null; rm -rf "$WORK"' EXIT
for _ in $(seq 100); do grep -q "Now listening on" registry.log && break; sleep 0.2; done
export MELVOTRO_REGISTRY_DOMAIN=$(grep -o 'http://127.0.0.1:[0-9]*' registry.log | head -1)

check "info" '"registry": "melvotro-local"' $CLI info
check "forge -registry" "Revocation token: melvotro:revoke:" $CLI forge -registry "$MELVOTRO_REGISTRY_DOMAIN" asset.txt registered.nx
ID=$(grep -o 'melvotro:cert:asset:[0-9a-f]*' <<< "$out") TOKEN=$(grep -o 'melvotro:revoke:[0-9a-f]*' <<< "$out")
check "query" '"status": "active"' $CLI query "$ID"
EXIT=1 check "query of an unknown id" "Query failed" $CLI query melvotro:cert:asset:unknown
check "refresh" "\"not_found\": [
    \"melvotro:cert:asset:unknown\"" $CLI refresh -registry "$MELVOTRO_REGISTRY_DOMAIN" "$ID" melvotro:cert:asset:unknown
check "refresh finds the known id" "\"certificate_id\": \"$ID\"" echo "$out"
check "revoke" "Revoked successfully" $CLI revoke "$TOKEN"
check "query after revoke" '"status": "revoked"' $CLI query "$ID"
EXIT=1 check "revoke of a token of the wrong length" "Invalid revocation token length" $CLI revoke melvotro:revoke:abcd
EXIT=1 check "revoke of an unknown token" "Remote revocation failed" $CLI revoke "$(printf '%-64s' '{"issuance_ttl":1}' | xxd -p -c 64)"
EXIT=1 check "harness forge refused by the registry (key does not match)" "{\"error\":\"Certificate registration failed\"}" \
    $HARNESS forge asset.txt refused.nx dev_key harness.pub.pem me melvotro-local "$MELVOTRO_REGISTRY_DOMAIN"
echo "asset two" > asset2.txt
check "harness forge with a registry" "success" $HARNESS forge asset2.txt h2.nx harness.pem harness.pub.pem me melvotro-local "$MELVOTRO_REGISTRY_DOMAIN"
check "harness verify with the registry key" '"certificate_status":"active","registry_verified":true}' \
    $HARNESS verify h2.nx harness.pub.pem "$MELVOTRO_REGISTRY_DOMAIN" registry_key.pub
check "harness verify with another registry key" '"registry_verified":false}' \
    $HARNESS verify h2.nx harness.pub.pem "$MELVOTRO_REGISTRY_DOMAIN" dev_key.pub

echo "$passed passed, $failed failed"
[ "$failed" == 0 ]
