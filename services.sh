#!/usr/bin/env bash
# Starts what HCCAPI needs: PostgreSQL with the hcc role and database, db/schema.sql loaded,
# and the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:1433 in the background.
set -euo pipefail
cd "$(dirname "$0")"
pg_ctlcluster "$(ls /etc/postgresql | sort -n | tail -1)" main start >/dev/null 2>&1 || true
for i in $(seq 60); do pg_isready -q -h 127.0.0.1 && break; sleep 0.5; done
pg_isready -q -h 127.0.0.1 || { tail -5 /var/log/postgresql/*.log; echo "PostgreSQL did not start" >&2; exit 1; }
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'hcc'\"" | grep -q 1 ||
    su postgres -c "psql -qc \"CREATE ROLE hcc LOGIN PASSWORD 'hcc'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname = 'hcc'\"" | grep -q 1 ||
    su postgres -c "psql -qc 'CREATE DATABASE hcc OWNER hcc'"
PGPASSWORD=hcc PGOPTIONS=--client-min-messages=warning psql -q -h 127.0.0.1 -U hcc -d hcc -v ON_ERROR_STOP=1 -f db/schema.sql
if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
    dotnet build -v q -nologo stubs/SqlServer
    nohup mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe >/tmp/hccapi-sqlserver.log 2>&1 &
    for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
fi
