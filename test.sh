#!/usr/bin/env bash
# Builds everything, starts the service stand-in (stubs/ServiceStandIn) in the background, runs the
# tests under Mono with HOME in a temporary folder (so no test touches the real home), and stops
# the stand-in.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Peltavia.sln -nologo -v q

test_home=$(mktemp -d)
storage="$test_home/storage"
user="peltavia-test-user"
dotnet stubs/ServiceStandIn/bin/Debug/net10.0/ServiceStandIn.dll \
    --storage "$storage" --pageSize 2 --userId "$user" >"$test_home/stand-in.log" 2>&1 &
stand_in=$!
trap 'kill "$stand_in" 2>/dev/null || true; rm -rf "$test_home"' EXIT

for _ in $(seq 1 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null && (exec 3<>/dev/tcp/127.0.0.1/5444) 2>/dev/null; then
        break
    fi
    if ! kill -0 "$stand_in" 2>/dev/null; then
        cat "$test_home/stand-in.log"
        exit 1
    fi
    sleep 0.5
done

HOME="$test_home" DOTNET_CLI_HOME="$test_home" PELTAVIA_TEST_STORAGE="$storage" PELTAVIA_TEST_USER="$user" \
    dotnet test Peltavia.sln --no-build -nologo
