#!/usr/bin/env bash
# Starts the SQL Server stand-in: PostgreSQL (as the postgres user, data outside the checkout)
# and the TDS listener on 127.0.0.1:1433 that hands statements to it. Safe to run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${STANDIN_PGDATA:-/var/tmp/sqlserver-standin-pg}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$*"; else bash -c "$*"; fi; }

if [ ! -f "$data/PG_VERSION" ]; then
  mkdir -p "$data"
  [ "$(id -u)" = 0 ] && chown postgres "$data"
  as_pg "$bin/initdb -D '$data' -A trust -U postgres -E UTF8 >/dev/null"
fi
if ! as_pg "$bin/pg_ctl -D '$data' status" >/dev/null 2>&1; then
  as_pg "$bin/pg_ctl -D '$data' -w -l '$data/server.log' -o \"-p 5433 -k /tmp -c listen_addresses=127.0.0.1\" start" >/dev/null
fi
as_pg "$bin/psql -h 127.0.0.1 -p 5433 -U postgres -tAc \"select 1 from pg_database where datname='sqlserver'\"" | grep -q 1 \
  || as_pg "$bin/createdb -h 127.0.0.1 -p 5433 -U postgres sqlserver"

if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
  dotnet build "$here/SqlServerStandIn.csproj" -c Release -o "$here/bin/out" >/dev/null
  nohup dotnet "$here/bin/out/SqlServerStandIn.dll" >"$data/../sqlserver-standin.log" 2>&1 &
  for i in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.5; done
fi
(exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && echo "SQL Server stand-in listening on 127.0.0.1:1433"
