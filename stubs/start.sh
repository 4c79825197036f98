#!/usr/bin/env bash
# Starts what the service needs from stubs/ on this machine: MariaDB (when it isn't running) with
# the attendance database of attendance.sql, then the stand-ins' process (StandIns/: SQL Server on
# port 1433, the access-control servers on 18801 and 18802) in the background, its console going
# to $STANDINS_LOG (default /tmp/standins.log). Returns once their ports answer.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
log=${STANDINS_LOG:-/tmp/standins.log}

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_for() {
  for _ in $(seq 1 120); do answers "$1" && return 0; sleep 0.5; done
  echo "port $1 did not answer" >&2; return 1
}

answers 3306 || service mariadb start >/dev/null || { nohup mysqld_safe >/dev/null 2>&1 & }
wait_for 3306
mariadb < "$here/attendance.sql"

if ! answers 1433; then
  dotnet build "$here/StandIns" -c Release -o "$here/StandIns/bin/out" -v q -nologo >/dev/null
  nohup dotnet "$here/StandIns/bin/out/StandIns.dll" "$here/StandIns/settings.json" >"$log" 2>&1 &
fi
for port in 1433 18801 18802; do wait_for "$port"; done
echo "stand-ins ready (log: $log)"
