#!/bin/bash
# Starts (or, with "stop", stops) the Exchange stand-in: Debian's apache2 with
# httpd.conf beside this script, WebDAV at http://127.0.0.1:$EXCHANGE_PORT/Exchange/.
# EXCHANGE_PORT (default 8089) and EXCHANGE_ROOT (default /tmp/selrania-exchange)
# come from the environment. Run as root; apache's workers run as www-data.
set -euo pipefail
port="${EXCHANGE_PORT:-8089}"
root="${EXCHANGE_ROOT:-/tmp/selrania-exchange}"
conf="$(cd "$(dirname "$0")" && pwd)/httpd.conf"
args=(-C "Define EXCHANGE_PORT $port" -C "Define EXCHANGE_ROOT $root" -f "$conf")

if [ "${1:-start}" = stop ]; then
    apache2 "${args[@]}" -k stop
    for _ in $(seq 50); do [ -e "$root/httpd.pid" ] || exit 0; sleep 0.2; done
    echo "Exchange stand-in still running (pid file $root/httpd.pid)" >&2
    exit 1
fi

mkdir -p "$root/Exchange"
chown -R www-data:www-data "$root"
apache2 "${args[@]}" -k start
for _ in $(seq 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "Exchange stand-in answers at http://127.0.0.1:$port/Exchange/ (root $root)"
        exit 0
    fi
    sleep 0.2
done
echo "Exchange stand-in did not answer; see $root/error.log" >&2
exit 1
