#!/usr/bin/env bash
# Builds Backend.sln and runs every test: net10.0 builds with `dotnet test`, net48 builds under Mono with xunit's
# console runner. Ends with one line "N passed, N failed"; exits non-zero when the build or any test fails.
set -uo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
log=$(mktemp); reg=$(mktemp -d)
# Runs a command in a session of its own, its output going to $log and shown as it comes; when it ends, whatever it left
# running in its session is stopped, and killed a second later if still there (a leftover can neither keep running nor
# hold this script's output open).
run() {
  setsid "$@" >"$log" 2>&1 </dev/null & local pid=$!
  tail -n +1 -s 0.2 -f --pid=$pid "$log"
  wait $pid; local rc=$?
  kill -- -$pid 2>/dev/null && sleep 1 && kill -KILL -- -$pid 2>/dev/null
  return $rc
}
run dotnet build Backend.sln -nologo -v q -clp:ErrorsOnly || { echo "0 passed, 1 failed"; exit 1; }
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
sum() { awk '{ s += $1 } END { print s + 0 }'; }
passed=0; failed=0
for proj in tests/*/*.csproj; do
  dir=$(dirname "$proj"); name=$(basename "$proj" .csproj)
  # Each test project starts with an empty Mono registry of its own, whatever this machine's holds.
  export MONO_REGISTRY_PATH="$reg/$name"
  if [ -f "$dir/bin/Debug/net10.0/$name.dll" ]; then
    run dotnet test "$proj" --no-build -f net10.0 -nologo
    p=$(grep -oE 'Passed: +[0-9]+' "$log" | grep -oE '[0-9]+' | sum); f=$(grep -oE 'Failed: +[0-9]+' "$log" | grep -oE '[0-9]+' | sum)
    grep -qE 'Total: +[0-9]+' "$log" || f=$((f + 1))
    passed=$((passed + p)); failed=$((failed + f))
  fi
  if [ -f "$dir/bin/Debug/net48/$name.dll" ]; then
    run mono "$runner" "$dir/bin/Debug/net48/$name.dll" -noshadow -noappdomain
    t=$(grep -oE 'Total: [0-9]+' "$log" | grep -oE '[0-9]+' | tail -1); f=$(grep -oE '(Failed|Errors): [0-9]+' "$log" | grep -oE '[0-9]+' | sum)
    [ -n "$t" ] || { t=0; f=$((f + 1)); }
    passed=$((passed + t - f)); failed=$((failed + f))
  fi
done
rm -rf "$log" "$reg"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
