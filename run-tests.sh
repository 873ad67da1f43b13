#!/usr/bin/env bash
# Builds everything, then runs the xunit tests under Mono in a virtual X display, closing with
# "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Zalnevel.slnx -nologo -v quiet
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
xvfb-run -a -s "-screen 0 2560x1600x24" mono "$runner" tests/bin/Debug/net48/Zalnevel.Tests.dll -noshadow | tee /tmp/zalnevel-tests.log || status=$?
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" /tmp/zalnevel-tests.log | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed"
exit "$status"
