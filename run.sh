#!/usr/bin/env bash
# One command for the whole project, run from anywhere:
#   bash run.sh test      builds and runs every test
#   bash run.sh example   runs example/ against the local MariaDB
# It installs Debian's mariadb-server and postgresql when missing, starts MariaDB and PostgreSQL on
# loopback in a scratch folder (and, for the tests, the SeaweedFS stand-in in stubs/), loads
# src/Sql/log.mariadb.sql, runs, and stops everything it started.
set -u
cd "$(dirname "$0")"
mode=${1:-test}
MY_PORT=${MY_PORT:-3307}; PG_PORT=${PG_PORT:-5433}; SW_PORT=${SW_PORT:-9333}
work=$(mktemp -d /tmp/raldaza.XXXXXX); chmod 755 "$work"
pids=(); pgdata=""

cleanup() {
  [ -n "$pgdata" ] && as_pg "$pgbin/pg_ctl -D $pgdata -m fast stop" >/dev/null 2>&1
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null; wait "$p" 2>/dev/null; done
  rm -rf "$work"
}
trap cleanup EXIT
wait_for() { for _ in $(seq 1 60); do eval "$1" >/dev/null 2>&1 && return 0; sleep 0.5; done; echo "run.sh: $2 did not start"; exit 1; }

# --- install what is missing ---
need=()
command -v mariadbd >/dev/null 2>&1 || need+=(mariadb-server)
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || need+=(postgresql)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null || { echo "run.sh: cannot install ${need[*]}"; exit 1; }
fi
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/sh -c "$1"; else sh -c "$1"; fi; }

# --- MariaDB on 127.0.0.1:$MY_PORT ---
sock="$work/mysql.sock"
mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$work/mysql" --auth-root-authentication-method=socket >"$work/mysql-install.log" 2>&1 \
  || { cat "$work/mysql-install.log"; exit 1; }
mariadbd --no-defaults --user="$(id -un)" --datadir="$work/mysql" --socket="$sock" --port="$MY_PORT" \
  --bind-address=127.0.0.1 --log-error="$work/mysql.err" 2>"$work/mysql.out" &
pids+=($!)
wait_for "mariadb --no-defaults -S $sock -e 'SELECT 1'" MariaDB
mariadb --no-defaults -S "$sock" -e "CREATE DATABASE raldaza_test CHARACTER SET utf8mb4; CREATE USER 'raldaza'@'127.0.0.1' IDENTIFIED BY 'raldaza'; GRANT ALL ON raldaza_test.* TO 'raldaza'@'127.0.0.1';"
mariadb --no-defaults -S "$sock" raldaza_test < src/Sql/log.mariadb.sql || exit 1
export RALDAZA_MYSQL="[MYSQL]Server=127.0.0.1;Port=$MY_PORT;Database=raldaza_test;User ID=raldaza;Password=raldaza;"

if [ "$mode" = example ]; then
  dotnet run --project example/Example.csproj
  exit $?
fi

# --- PostgreSQL on 127.0.0.1:$PG_PORT ---
pgdata="$work/pg"; mkdir -p "$pgdata"
[ "$(id -u)" = 0 ] && chown postgres "$pgdata"
as_pg "$pgbin/initdb -D $pgdata -U postgres --auth=trust" >"$work/pg-init.log" 2>&1 || { cat "$work/pg-init.log"; exit 1; }
as_pg "$pgbin/pg_ctl -D $pgdata -l $pgdata/log -w -o '-p $PG_PORT -k $pgdata -c listen_addresses=127.0.0.1' start" >/dev/null || { cat "$pgdata/log"; exit 1; }
psql -h 127.0.0.1 -p "$PG_PORT" -U postgres -q -c "CREATE ROLE raldaza LOGIN PASSWORD 'raldaza'" -c "CREATE DATABASE raldaza_test OWNER raldaza" || exit 1
export RALDAZA_POSTGRESQL="[POSTGRESQL]Host=127.0.0.1;Port=$PG_PORT;Database=raldaza_test;Username=raldaza;Password=raldaza;"

# --- SeaweedFS stand-in on 127.0.0.1:$SW_PORT ---
python3 stubs/seaweedfs.py "$SW_PORT" &
pids+=($!)
wait_for "python3 -c 'import socket; socket.create_connection((\"127.0.0.1\", $SW_PORT))'" "SeaweedFS stand-in"
export SEAWEEDFS_URL="http://127.0.0.1:$SW_PORT"

dotnet test tests/RALDAZA.Tests.csproj
