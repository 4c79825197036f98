#!/usr/bin/env bash
# Builds the service and the tests, starts the stand-ins (stubs/start.sh) and runs every test
# under Mono. Exit code 0 when all pass.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/stubs/start.sh"
dotnet build "$root/tests" -c Release -v q -nologo
export MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:${EVENTLOG_DIR:-/tmp/SyncAttendanceDataService-tests-eventlog}
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  "$root/tests/bin/Release/net48/SyncAttendanceDataService.Tests.dll"
