#!/usr/bin/env bash
# Builds the program and its tests, then runs the tests under Mono inside a virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ElmeZo.Tests -c Release -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
set +e
xvfb-run -a mono "$runner" tests/ElmeZo.Tests/bin/Release/net48/ElmeZo.Tests.dll -parallel none -noshadow | tee /tmp/elmezo-tests.txt
rc=${PIPESTATUS[0]}
set -e
sum=$(grep -E 'Total: [0-9]+' /tmp/elmezo-tests.txt | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$sum"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$sum")
echo "$((total - failed)) passed, $failed failed"
[ "$total" -gt 0 ] || exit 1
exit $rc
