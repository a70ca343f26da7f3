#!/usr/bin/env bash
# Starts a MariaDB server of its own on 127.0.0.1 (DB_PORT, default 3306) with its own data folder
# and the login DB_USER / DB_PASS (default backend / backend), for the MySQL data source of the
# sample installation. Table names are case-insensitive, as on the Windows servers the code names
# them for. Does nothing when the server already answers.
set -euo pipefail
DB_PORT=${DB_PORT:-3306}; DB_USER=${DB_USER:-backend}; DB_PASS=${DB_PASS:-backend}
data=${DB_DATA:-/tmp/backend-mariadb}
if mariadb-admin -h 127.0.0.1 -P "$DB_PORT" -u "$DB_USER" -p"$DB_PASS" ping >/dev/null 2>&1; then exit 0; fi
if [ ! -d "$data/mysql" ]; then
  mkdir -p "$data"
  mariadb-install-db --user=root --datadir="$data" --auth-root-authentication-method=normal >/dev/null
fi
mariadbd --user=root --datadir="$data" --bind-address=127.0.0.1 --port="$DB_PORT" --socket="$data/mysqld.sock" \
  --lower-case-table-names=1 --skip-log-bin --pid-file="$data/mysqld.pid" >"$data/server.log" 2>&1 &
for i in $(seq 60); do
  mariadb-admin --socket="$data/mysqld.sock" -u root ping >/dev/null 2>&1 && break
  sleep 1
done
mariadb --socket="$data/mysqld.sock" -u root -e "CREATE USER IF NOT EXISTS '$DB_USER'@'%' IDENTIFIED BY '$DB_PASS'; GRANT ALL ON *.* TO '$DB_USER'@'%'; CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS'; GRANT ALL ON *.* TO '$DB_USER'@'localhost';"
