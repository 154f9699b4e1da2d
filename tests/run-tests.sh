#!/usr/bin/env bash
# Builds the solution and runs the tests against a throwaway MariaDB server on 127.0.0.1.
set -u
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server || exit 1
fi
export PATH="$PATH:/usr/sbin"

tmp=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$tmp/data" --auth-root-authentication-method=socket >"$tmp/install.log" 2>&1 || { cat "$tmp/install.log"; exit 1; }
mariadbd --no-defaults --user="$(id -un)" --datadir="$tmp/data" --socket="$tmp/mysqld.sock" \
    --bind-address=127.0.0.1 --port="$port" --skip-name-resolve >"$tmp/server.log" 2>&1 &
server=$!

stop_server() {
    kill "$server" 2>/dev/null
    wait "$server" 2>/dev/null
    rm -rf "$tmp"
}
trap stop_server EXIT

for _ in $(seq 1 60); do
    mariadb-admin --no-defaults --socket="$tmp/mysqld.sock" ping >/dev/null 2>&1 && break
    sleep 1
done
mariadb --no-defaults --socket="$tmp/mysqld.sock" -u root \
    -e "CREATE USER 'azma'@'127.0.0.1' IDENTIFIED BY 'azma-test'; GRANT ALL ON *.* TO 'azma'@'127.0.0.1';" || { cat "$tmp/server.log"; exit 1; }

export AZMA_TEST_DB_HOST=127.0.0.1 AZMA_TEST_DB_PORT="$port" AZMA_TEST_DB_USER=azma AZMA_TEST_DB_PASSWORD=azma-test
# dotnet test builds only the test projects; the build covers the WPF program as well.
dotnet build ArbeitszeiterfassungMA.slnx || exit 1
dotnet test ArbeitszeiterfassungMA.slnx --no-build
