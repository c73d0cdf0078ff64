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
# net48 tests: xunit's console runner under Mono (Xvfb for WinForms).
cd tests/VeriCek.Tests/bin/Debug/net48
out=$(PATH="$OLDPWD/stubs/bin:$PATH" xvfb-run -a mono xunit.console.exe VeriCek.Tests.dll -noshadow 2>&1); r=$?; echo "$out"
cd "$OLDPWD"
[ $r -eq 0 ] || rc=1
read -r t e f s < <(echo "$out" | sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' | tail -1)
passed=$((passed + ${t:-0} - ${e:-0} - ${f:-0} - ${s:-0})); failed=$((failed + ${e:-0} + ${f:-0}))
[ -n "${t:-}" ] || { rc=1; failed=$((failed+1)); }
echo "$passed passed, $failed failed"
[ $rc -eq 0 ] && [ $failed -eq 0 ]
