#!/usr/bin/env bash
# Builds src/, stubs/ and tests/, then runs every test under Mono.
set -e
export MONO_IOMAP=all
cd "$(dirname "$0")"
dotnet build Tests.csproj -nologo -v q
LOG=$(mktemp)
STATUS=0
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" bin/Debug/net48/Tests.dll > "$LOG" 2>&1 || STATUS=$?
cat "$LOG"
awk '/Tests  Total:/ { gsub(",", ""); print "tests: " ($3 - $5 - $7 - $9) " passed, " ($5 + $7) " failed" }' "$LOG"
rm -f "$LOG"
exit $STATUS
