#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, with HOME in a temporary folder so that no
# test touches the real home.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build Peltavia.sln -nologo -v q

test_home=$(mktemp -d)
trap 'rm -rf "$test_home"' EXIT
HOME="$test_home" DOTNET_CLI_HOME="$test_home" dotnet test Peltavia.sln --no-build -nologo
