#!/usr/bin/env bash
# Builds everything, starts the MariaDB server of the sample installation and Xvfb (where no
# DISPLAY is set) and runs the xunit tests under Mono; the last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
# cmd.exe and java.exe, which DbMigrate starts by name (stubs/bin).
export PATH="$PWD/stubs/bin:$PATH"
dotnet build BackEnd.slnx -nologo -v q || exit 1
bash stubs/sample/mariadb.sh || exit 1
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  xdpyinfo >/dev/null 2>&1 || { Xvfb :99 -screen 0 1280x1024x24 >/dev/null 2>&1 & sleep 2; }
fi
cd build
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe Tests.dll -noshadow "$@" | tee ../tests/last-run.log
rc=${PIPESTATUS[0]}
summary=$(grep -E "Total: [0-9]+" ../tests/last-run.log | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
[ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $rc
