#!/usr/bin/env bash
# Stand-in for the product's SQL Server: a private MariaDB on 127.0.0.1:${EXAM_DB_PORT:-3307},
# data in .db/ (ignored). Starts it when it is not running, then drops and creates database `exam`
# and loads schema.sql and procedures.sql.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(dirname "$here")"
port="${EXAM_DB_PORT:-3307}"
data="$root/.db/data"
sock="$root/.db/mysqld.sock"
client=(mariadb --protocol=TCP -h 127.0.0.1 -P "$port" -u root)

if ! "${client[@]}" -e 'SELECT 1' >/dev/null 2>&1; then
  mkdir -p "$root/.db"
  if [ ! -d "$data/mysql" ]; then
    echo "db: initialising $data"
    mariadb-install-db --no-defaults --datadir="$data" --user="$(id -un)" --auth-root-authentication-method=normal >"$root/.db/install.log" 2>&1
  fi
  echo "db: starting MariaDB on 127.0.0.1:$port"
  nohup mariadbd --no-defaults --datadir="$data" --socket="$sock" --pid-file="$root/.db/mysqld.pid" \
    --port="$port" --bind-address=127.0.0.1 --user="$(id -un)" --skip-name-resolve \
    --lower-case-table-names=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
    --sql-mode=NO_BACKSLASH_ESCAPES,NO_ENGINE_SUBSTITUTION --log-error="$root/.db/error.log" >>"$root/.db/error.log" 2>&1 </dev/null &
  for _ in $(seq 1 60); do
    "${client[@]}" -e 'SELECT 1' >/dev/null 2>&1 && break
    sleep 0.5
  done
  "${client[@]}" -e 'SELECT 1' >/dev/null || { cat "$root/.db/error.log"; exit 1; }
fi
"${client[@]}" -e 'DROP DATABASE IF EXISTS exam; CREATE DATABASE exam CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci'
"${client[@]}" exam < "$here/schema.sql"
"${client[@]}" exam < "$here/procedures.sql"
echo "db: database exam loaded on 127.0.0.1:$port"
