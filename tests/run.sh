#!/usr/bin/env bash
# Builds the program and its tests, then runs each test class in its own Mono process (the classes
# open windows and start stand-ins) inside a virtual X display.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ElmeZo.Tests -c Release -nologo -v q || exit 1
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe) || exit 1
dll=tests/ElmeZo.Tests/bin/Release/net48/ElmeZo.Tests.dll
passed=0 failed=0 rc=0
# The program keeps its settings and registry under HOME: the tests get an empty one of their own.
export HOME=$(mktemp -d); unset XDG_CONFIG_HOME
for c in $(sed -nE 's/^\s*public (sealed )?class (\w+Tests)\b.*/\2/p' tests/ElmeZo.Tests/*.cs); do
  # The summary line decides: Mono may abort on a leftover pool thread while shutting down after it.
  out=$(timeout 600 xvfb-run -a mono "$runner" "$dll" -parallel none -noshadow -noappdomain -class "ElmeZo.Tests.$c" 2>&1)
  echo "$out" | grep -vE '^\s*(Discover|Start|Finish)'
  sum=$(grep -E 'Total: [0-9]+' <<<"$out" | tail -1)
  [ -n "$sum" ] || { echo "$c: no result"; failed=$((failed + 1)); rc=1; continue; }
  t=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$sum"); e=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$sum")
  f=$(( $(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$sum") + e )); [ "$f" -eq 0 ] || rc=1
  passed=$((passed + t - f)); failed=$((failed + f))
done
echo "$passed passed, $failed failed"
[ "$passed" -gt 0 ] || rc=1
exit $rc
