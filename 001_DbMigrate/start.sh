#!/usr/bin/env bash
# Starts DbMigrate on the sample source installation: builds the program and the installation
# (stubs/sample) if needed, lists the installation as the source's Monitor service in
# build/services.list and runs DbMigrate under Mono, on an Xvfb display where none is set.
#   001_DbMigrate/start.sh [access|mysql]      (SOURCE: the installation folder)
set -euo pipefail
cd "$(dirname "$0")/.."
kind=${1:-access}
src=${SOURCE:-/tmp/backend-source}
[ -f build/DbMigrate.exe ] || dotnet build BackEnd.slnx -nologo -v q
[ "$kind" = mysql ] && bash stubs/sample/mariadb.sh
[ -f "$src/sysdb.mdb" ] || bash stubs/sample/make-install.sh "$src" "$kind"
printf 'eco Sensors Monitor\tStopped\t%s/MonitorService.exe\n' "$src" > build/services.list
cd build
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono DbMigrate.exe; fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" mono DbMigrate.exe
