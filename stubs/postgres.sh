#!/usr/bin/env bash
# Stand-in for SQL Server: a throwaway PostgreSQL 15 cluster on 127.0.0.1:55432 holding database agas
# with the schema of src/Database/Agas.sql. A second run leaves a running server as it is.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT=55432
DATA=/tmp/agas-postgres
if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
BIN=$(dirname "$(ls /usr/lib/postgresql/*/bin/pg_ctl | tail -n 1)")
if "$BIN/pg_isready" -q -h 127.0.0.1 -p $PORT; then
    exit 0
fi
as_postgres() { runuser -u postgres -- "$@"; }
rm -rf $DATA && mkdir -p $DATA && chown postgres $DATA
as_postgres "$BIN/initdb" -D $DATA -U postgres --auth=trust >/dev/null
as_postgres "$BIN/pg_ctl" -D $DATA -l $DATA/server.log -w \
    -o "-c listen_addresses=127.0.0.1 -p $PORT -k $DATA" start >/dev/null
psql() { command psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -p $PORT -U postgres "$@"; }
psql -c "CREATE DATABASE agas"
# SQL Server compares N'8' with an int column; PostgreSQL needs this cast for it.
psql -d agas -c "CREATE CAST (bpchar AS integer) WITH INOUT AS IMPLICIT"
psql -d agas -f src/Database/Agas.sql
echo "PostgreSQL (standing in for SQL Server) listens on 127.0.0.1:$PORT, database agas"
