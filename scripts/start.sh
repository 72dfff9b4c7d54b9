#!/usr/bin/env bash
# Starts what the program needs (MariaDB with the gardelia database, an SMTP server on
# 127.0.0.1:2525 that prints every mail), then the program on the prefix of src/appsettings.json.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/scripts/db.sh" gardelia
if ! python3 -c "import aiosmtpd" >/dev/null 2>&1 && ! /usr/bin/python3 -c "import aiosmtpd" >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q python3-aiosmtpd
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 &
fi
exec dotnet run --project "$root/src" -- "$root/src/appsettings.json"
