#!/usr/bin/env bash
# Builds everything and runs every test; the last line is "N passed, N failed" over all runners.
set -u
cd "$(dirname "$0")"
export MONO_IOMAP=all
passed=0; failed=0; rc=0
dotnet build VeriCek.slnx -nologo -v q || exit 1
out=$(dotnet test VeriCek.slnx --no-build -nologo 2>&1); r=$?; echo "$out"
[ $r -eq 0 ] || rc=1
while read -r f p; do failed=$((failed+f)); passed=$((passed+p)); done < <(
  echo "$out" | sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+),.*/\1 \2/p')
echo "$passed passed, $failed failed"
[ $rc -eq 0 ] && [ $failed -eq 0 ]
