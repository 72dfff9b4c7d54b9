#!/usr/bin/env bash
# Installs MariaDB from Debian's packages if missing, starts it, and creates the database $1
# (default gardelia) with the user gardelia/gardelia from src/schema.sql if it isn't there.
set -euo pipefail
db=${1:-gardelia}
root=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mysqld_safe >/dev/null 2>&1 &)
    for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
if ! mariadb -e "USE \`$db\`" >/dev/null 2>&1; then
    mariadb -e "CREATE DATABASE \`$db\` CHARACTER SET utf8mb4;
        CREATE USER IF NOT EXISTS 'gardelia'@'localhost' IDENTIFIED BY 'gardelia';
        CREATE USER IF NOT EXISTS 'gardelia'@'127.0.0.1' IDENTIFIED BY 'gardelia';
        GRANT ALL ON \`$db\`.* TO 'gardelia'@'localhost';
        GRANT ALL ON \`$db\`.* TO 'gardelia'@'127.0.0.1';"
    mariadb "$db" < "$root/src/schema.sql"
fi
