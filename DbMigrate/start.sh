#!/usr/bin/env bash
# Starts DbMigrate on the sample source installation: builds the program and the installation
# (stubs/sample) if needed, lists the installation as the source's Monitor service in
# build/services.list and runs DbMigrate under Mono, on an Xvfb display where none is set.
#   DbMigrate/start.sh [access|mysql] [migrate]
# SOURCE is the installation folder. With "migrate" a destination is listed too: its service,
# a folder (DESTINATION) holding the migration utility stand-in, and its version 1.0.095 in the
# registry value DbMigrate reads.
set -euo pipefail
cd "$(dirname "$0")/.."
kind=${1:-access}
src=${SOURCE:-/tmp/backend-source}
[ -f build/DbMigrate.exe ] || dotnet build BackEnd.slnx -nologo -v q
[ "$kind" = mysql ] && bash stubs/sample/mariadb.sh
[ -f "$src/sysdb.mdb" ] || bash stubs/sample/make-install.sh "$src" "$kind"
printf 'eco Sensors Monitor\tStopped\t%s/MonitorService.exe\n' "$src" > build/services.list
if [ "${2:-}" = migrate ]; then
  dest=${DESTINATION:-/tmp/backend-destination/dc}
  mkdir -p "$dest" && cp build/ecoDCUtility.jar "$dest/"
  printf 'ecoDCservice\tRunning\t%s/ecoDCservice.exe\n' "$dest" >> build/services.list
  csharp -e 'Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\JavaSoft\Prefs\jaten\eco/D/C").SetValue("/Version", "1.0.095");'
fi
cd build
export MONO_IOMAP=all PATH="$PWD/../stubs/bin:$PATH"
if [ -n "${DISPLAY:-}" ]; then exec mono DbMigrate.exe; fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" mono DbMigrate.exe
