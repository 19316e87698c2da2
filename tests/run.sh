#!/usr/bin/env bash
# Builds src/, stubs/ and tests/, then runs every test under Mono.
set -e -o pipefail
export MONO_IOMAP=all
cd "$(dirname "$0")"
dotnet build Tests.csproj -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Debug/net48/Tests.dll \
    | tee /dev/stderr | awk '/Tests  Total:/ { gsub(",", ""); print "tests: " ($3 - $5 - $7 - $9) " passed, " ($5 + $7) " failed" }'
