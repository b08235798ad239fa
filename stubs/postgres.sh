#!/usr/bin/env bash
# Stand-in for the hotel's SQL Server: starts a local PostgreSQL 15 on 127.0.0.1 (installing
# Debian's postgresql package first where it is missing) and prints the connection string.
# The reports' T-SQL reaches it through stubs/TSqlProviderFactory.
set -euo pipefail
PORT="${TORTEBEX_PG_PORT:-55432}"
DATA="${TORTEBEX_PG_DATA:-/tmp/tortebex-pg}"
BIN=/usr/lib/postgresql/15/bin
if [ ! -x "$BIN/pg_ctl" ]; then
  apt-get update -qq >&2 && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >&2
fi
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$1"; else bash -c "$1"; fi; }
if ! "$BIN/pg_isready" -q -h 127.0.0.1 -p "$PORT"; then
  mkdir -p "$DATA"
  [ "$(id -u)" = 0 ] && chown postgres "$DATA"
  [ -f "$DATA/PG_VERSION" ] || as_pg "$BIN/initdb -D '$DATA' -A trust -U postgres" >&2
  as_pg "$BIN/pg_ctl -D '$DATA' -o '-h 127.0.0.1 -p $PORT -k /tmp' -l '$DATA/server.log' -w start" >&2
fi
echo "Host=127.0.0.1;Port=$PORT;Username=postgres;Database=postgres"
