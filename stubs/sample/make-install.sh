#!/usr/bin/env bash
# Builds a sample source installation (it stands in for the user's data): DIR/sysdb.mdb,
# DIR/logdb.mdb, DIR/datadb/ndatadb_<day>.mdb for two days and DIR/datadb/thermaldb.mdb, as SQLite
# files that the OleDb stand-in reads.
#   make-install.sh DIR [access|mysql] [DAY1 DAY2]
# Days are yyyy-MM-dd, by default the day before yesterday and yesterday. With "mysql" the dbsource
# row names MySQL and the two days are loaded into the MariaDB database DB_NAME (default
# eco_sample) through mariadb.sh's login (DB_PORT, DB_USER, DB_PASS).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$1; kind=${2:-access}
day1=${3:-$(date -d '2 days ago' +%F)}; day2=${4:-$(date -d 'yesterday' +%F)}
DB_NAME=${DB_NAME:-eco_sample}; DB_PORT=${DB_PORT:-3306}; DB_USER=${DB_USER:-backend}; DB_PASS=${DB_PASS:-backend}
DB_VERSION=${DB_VERSION:-1.4.1.6}
rm -rf "$dir"; mkdir -p "$dir/datadb"
dbtype=Access; [ "$kind" = mysql ] && dbtype=MySQL
sed -e "s/@DBTYPE@/$dbtype/; s/@DBNAME@/$DB_NAME/; s/@DBPORT@/$DB_PORT/; s/@DBUSER@/$DB_USER/; s/@DBPASS@/$DB_PASS/" \
    -e "s/@DBVERSION@/$DB_VERSION/" "$here/sysdb.sql" | sqlite3 "$dir/sysdb.mdb"
sed -e "s/@DAY1@/$day1/g; s/@DAY2@/$day2/g" "$here/logdb.sql" | sqlite3 "$dir/logdb.mdb"
sed -e "s/@DAY1@/$day1/g; s/@DAY2@/$day2/g" "$here/rci.sql" | sqlite3 "$dir/datadb/thermaldb.mdb"
for day in "$day1" "$day2"; do
  sed -e "s/@DAY@/$day/g; s/@SFX@//g" "$here/datadb.sql" | sqlite3 "$dir/datadb/ndatadb_${day//-/}.mdb"
done
if [ "$kind" = mysql ]; then
  {
    echo "DROP DATABASE IF EXISTS $DB_NAME; CREATE DATABASE $DB_NAME; USE $DB_NAME;"
    sed -e "s/@DAY1@/$day1/g; s/@DAY2@/$day2/g" "$here/rci.sql"
    for day in "$day1" "$day2"; do
      sed -e "s/@DAY@/$day/g; s/@SFX@/${day//-/}/g" "$here/datadb.sql"
    done
  } | mariadb -h 127.0.0.1 -P "$DB_PORT" -u "$DB_USER" -p"$DB_PASS"
fi
