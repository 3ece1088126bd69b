#!/usr/bin/env bash
# Installs what is missing, starts PostgreSQL, Firebird, Xvfb and the ANAF stand-in, creates both test
# databases from sql/, builds eFactura.exe and runs the tests. The services stay up afterwards, so the
# program can then be started by hand as the README shows.
set -euo pipefail
cd "$(dirname "$0")/.."
ROOT=$PWD

STUB_PORT=${STUB_PORT:-8089}
export DISPLAY=${DISPLAY:-:99}
export EFACTURA_FB_DB=${EFACTURA_FB_DB:-/var/lib/firebird/3.0/data/efactura.fdb}
export EFACTURA_STUB=http://127.0.0.1:$STUB_PORT/
export EFACTURA_EXE=$ROOT/src/bin/Release/net48/eFactura.exe

missing=()
for p in mono-complete postgresql firebird3.0-server xvfb; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

# Xvfb: the program's MessageBox needs a display
if ! pgrep -f "Xvfb $DISPLAY" >/dev/null; then
  rm -f "/tmp/.X${DISPLAY#:}-lock" "/tmp/.X11-unix/X${DISPLAY#:}"   # left by a killed session
  setsid Xvfb "$DISPLAY" -screen 0 1024x768x24 >/tmp/efactura-xvfb.log 2>&1 < /dev/null &
fi

# PostgreSQL: database and user efactura
# a killed session leaves its socket lock behind, and a live process may by now hold its old PID
pg_lsclusters -h 15 main | grep -q online || rm -f /var/run/postgresql/.s.PGSQL.* /var/run/postgresql/15-main.pid
pg_ctlcluster 15 main start 2>/dev/null || true
for i in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
su postgres -c "psql -q -c \"drop database if exists efactura\" -c \"drop role if exists efactura\" -c \"create role efactura login password 'efactura'\" -c \"create database efactura owner efactura\""
PGPASSWORD=efactura psql -q -h localhost -U efactura -d efactura -v ON_ERROR_STOP=1 -f sql/postgresql.sql
PGPASSWORD=efactura psql -q -h localhost -U efactura -d efactura -v ON_ERROR_STOP=1 \
  -c "insert into efactura_setari values ('efactura-test', 'secret-test', 'https://localhost/callback', '$EFACTURA_STUB', '$EFACTURA_STUB', 30)"

# Firebird: the SYSDBA password of a fresh install is in the file Debian's package writes
service firebird3.0 start >/dev/null
. /etc/firebird/3.0/SYSDBA.password
export EFACTURA_FB_PASSWORD=$ISC_PASSWORD
for i in $(seq 30); do (echo > /dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
rm -f "$EFACTURA_FB_DB"
{
  echo "create database 'localhost:$EFACTURA_FB_DB' user 'SYSDBA' password '$ISC_PASSWORD' default character set utf8;"
  cat sql/firebird.sql
  echo "insert into efactura_setari values ('efactura-test', 'secret-test', 'https://localhost/callback', '$EFACTURA_STUB', '$EFACTURA_STUB', 30);"
  echo "commit;"
} | isql-fb -q -bail

# the ANAF stand-in
pkill -f "anaf_stub.py $STUB_PORT" && sleep 1 || true
setsid python3 stubs/anaf_stub.py "$STUB_PORT" efactura-test secret-test >/tmp/efactura-stub.log 2>&1 < /dev/null &
for i in $(seq 30); do (echo > /dev/tcp/127.0.0.1/$STUB_PORT) 2>/dev/null && break; sleep 0.5; done

dotnet build src/eFactura.csproj -c Release -nologo -v q
dotnet test tests/eFactura.Tests.csproj -nologo
