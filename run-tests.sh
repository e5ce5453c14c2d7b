#!/usr/bin/env bash
# Builds everything and runs all tests. Needs: .NET SDK, mono, a C compiler, MariaDB server binaries.
# Database: MariaDB on 127.0.0.1:3306, database/user/password fenrifen, lower_case_table_names=1.
# If nothing answers on that port, a private server is started under .work/ for this run.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD

answers() { (exec 3<>/dev/tcp/127.0.0.1/3306) 2>/dev/null; }

if answers; then
    # An existing server: use root through its socket, else root without password over TCP.
    ADMIN=(mariadb --no-defaults -uroot)
    "${ADMIN[@]}" -e 'select 1' >/dev/null 2>&1 || ADMIN=(mariadb --no-defaults -uroot -h127.0.0.1 -P3306)
else
    DATA=$ROOT/.work/mariadb
    SOCK=$DATA/mysqld.sock
    if [ ! -d "$DATA/mysql" ]; then
        mkdir -p "$DATA"
        mariadb-install-db --no-defaults --datadir="$DATA" --user=root \
            --auth-root-authentication-method=normal --lower-case-table-names=1 >"$ROOT/.work/install-db.log"
    fi
    mariadbd --no-defaults --datadir="$DATA" --socket="$SOCK" --pid-file="$DATA/mysqld.pid" \
        --port=3306 --bind-address=127.0.0.1 --lower-case-table-names=1 --user=root \
        --log-error="$ROOT/.work/mariadb.log" &
    DBPID=$!
    trap 'kill $DBPID; wait $DBPID' EXIT
    ADMIN=(mariadb --no-defaults -uroot -S "$SOCK")
    for _ in $(seq 60); do "${ADMIN[@]}" -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
    "${ADMIN[@]}" -e 'select 1' >/dev/null || { echo "MariaDB did not start; see .work/mariadb.log" >&2; exit 1; }
fi
ADMIN+=(--default-character-set=utf8mb4)

if [ "$("${ADMIN[@]}" -N -e 'select @@lower_case_table_names')" != 1 ]; then
    echo "The MariaDB server on 127.0.0.1:3306 must run with lower_case_table_names=1." >&2
    exit 1
fi

"${ADMIN[@]}" <<'SQL'
DROP DATABASE IF EXISTS fenrifen;
CREATE DATABASE fenrifen CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'fenrifen'@'%' IDENTIFIED BY 'fenrifen';
CREATE USER IF NOT EXISTS 'fenrifen'@'localhost' IDENTIFIED BY 'fenrifen';
GRANT ALL PRIVILEGES ON fenrifen.* TO 'fenrifen'@'%';
GRANT ALL PRIVILEGES ON fenrifen.* TO 'fenrifen'@'localhost';
SQL
"${ADMIN[@]}" fenrifen <002_fenriFen/db/fenriFen.sql

for p in 002_fenriFen/fenriFen.csproj 001_DataTranLib/example/*.csproj; do
    [ -f "$p" ] && dotnet build "$p"
done

# The device libraries' stand-ins, under the names .NET probes on Linux for MStationLib.dll and IRNetSDK.
for d in 002_fenriFen/bin/Debug/net10.0-windows tests/fenriFen.Tests/bin/Debug/net10.0-windows; do
    mkdir -p "$d"
    cc -shared -fPIC -o "$d/libMStationLib.dll.so" stubs/DeviceSdks/MStationLib.c
    cc -shared -fPIC -o "$d/libIRNetSDK.so" stubs/DeviceSdks/IRNetSDK.c
done

# WinForms under Mono wants a display.
RUN=()
[ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null && RUN=(xvfb-run -a)
for t in tests/DataTranLib.Tests tests/fenriFen.Tests; do
    [ -d "$t" ] && "${RUN[@]}" dotnet test "$t"
done
echo "All builds and tests passed."
