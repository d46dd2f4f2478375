#!/usr/bin/env bash
# Installs (when missing) and starts PostgreSQL and MariaDB on 127.0.0.1, and creates what the tests use:
# login welrezo/welrezo with full rights on welrezo_test and welrezo_test2, and the read-only login
# welrezo_ro/welrezo_ro (SELECT only) on welrezo_test, in both servers. Safe to run again. Runs as root.
set -euo pipefail

export DEBIAN_FRONTEND=noninteractive
missing=()
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || missing+=(postgresql)
dpkg -s mariadb-server >/dev/null 2>&1 || missing+=(mariadb-server)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  apt-get install -y --no-install-recommends "${missing[@]}"
fi

# ---- PostgreSQL -------------------------------------------------------------------------------
pg_version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if ! pg_lsclusters -h | awk -v v="$pg_version" '$1 == v && $2 == "main"' | grep -q .; then
  pg_createcluster "$pg_version" main
fi
if ! pg_lsclusters -h | awk -v v="$pg_version" '$1 == v && $2 == "main" && $4 == "online"' | grep -q .; then
  pg_ctlcluster "$pg_version" main start
fi
pg_port=$(pg_lsclusters -h | awk -v v="$pg_version" '$1 == v && $2 == "main" { print $3 }')
for _ in $(seq 1 60); do
  pg_isready -q -h 127.0.0.1 -p "$pg_port" && break
  sleep 1
done
pg_isready -h 127.0.0.1 -p "$pg_port"

pg() { runuser -u postgres -- psql -p "$pg_port" -v ON_ERROR_STOP=1 -qAt "$@"; }
pg -d postgres <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', r) FROM unnest(ARRAY['welrezo', 'welrezo_ro']) AS r
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = r) \gexec
ALTER ROLE welrezo LOGIN PASSWORD 'welrezo';
ALTER ROLE welrezo_ro LOGIN PASSWORD 'welrezo_ro';
SELECT format('CREATE DATABASE %I OWNER welrezo', d) FROM unnest(ARRAY['welrezo_test', 'welrezo_test2']) AS d
WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = d) \gexec
GRANT CONNECT ON DATABASE welrezo_test TO welrezo_ro;
SQL
pg -d welrezo_test <<'SQL'
GRANT USAGE ON SCHEMA public TO welrezo_ro;
GRANT SELECT ON ALL TABLES IN SCHEMA public TO welrezo_ro;
ALTER DEFAULT PRIVILEGES FOR ROLE welrezo IN SCHEMA public GRANT SELECT ON TABLES TO welrezo_ro;
SQL

# ---- MariaDB ----------------------------------------------------------------------------------
if ! mysqladmin ping --silent >/dev/null 2>&1; then
  if ! service mariadb start; then
    install -d -o mysql -g mysql /run/mysqld
    (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  fi
fi
for _ in $(seq 1 60); do
  mysqladmin ping --silent >/dev/null 2>&1 && break
  sleep 1
done
mysqladmin ping

mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS welrezo_test;
CREATE DATABASE IF NOT EXISTS welrezo_test2;
CREATE USER IF NOT EXISTS 'welrezo'@'%' IDENTIFIED BY 'welrezo';
ALTER USER 'welrezo'@'%' IDENTIFIED BY 'welrezo';
GRANT ALL PRIVILEGES ON welrezo_test.* TO 'welrezo'@'%';
GRANT ALL PRIVILEGES ON welrezo_test2.* TO 'welrezo'@'%';
CREATE USER IF NOT EXISTS 'welrezo_ro'@'%' IDENTIFIED BY 'welrezo_ro';
ALTER USER 'welrezo_ro'@'%' IDENTIFIED BY 'welrezo_ro';
GRANT SELECT ON welrezo_test.* TO 'welrezo_ro'@'%';
SQL
mysql_port=$(mysql -uroot -N -e 'SELECT @@port')

echo "WELREZO_TEST_PG=Host=127.0.0.1;Port=$pg_port;Username=welrezo;Password=welrezo;Database=welrezo_test"
echo "WELREZO_TEST_PG_RO=Host=127.0.0.1;Port=$pg_port;Username=welrezo_ro;Password=welrezo_ro;Database=welrezo_test"
echo "WELREZO_TEST_MYSQL=Server=127.0.0.1;Port=$mysql_port;User ID=welrezo;Password=welrezo;Database=welrezo_test"
echo "WELREZO_TEST_MYSQL_RO=Server=127.0.0.1;Port=$mysql_port;User ID=welrezo_ro;Password=welrezo_ro;Database=welrezo_test"
