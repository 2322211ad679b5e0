#!/usr/bin/env bash
# Stand-in for the Active Directory server: Debian's slapd on 127.0.0.1:3890, with the schema in
# ad.schema and the users in directory.ldif, its data in a folder under /tmp.
# Usage: slapd.sh start | stop   (start loads the data anew, stopping a running one first)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run="${TMPDIR:-/tmp}/ldapsync-slapd"
url="ldap://127.0.0.1:3890/"

stop() {
    if [ -f "$run/slapd.pid" ]; then
        pid=$(cat "$run/slapd.pid")
        kill "$pid" 2>/dev/null || true
        while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
        rm -f "$run/slapd.pid"
    fi
}

case "${1:-}" in
start)
    stop
    rm -rf "$run"
    mkdir -p "$run/data"
    cat > "$run/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $here/ad.schema
pidfile $run/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=example,dc=com"
rootdn "cn=admin,dc=example,dc=com"
rootpw directory-secret
directory $run/data
CONF
    /usr/sbin/slapadd -q -f "$run/slapd.conf" -l "$here/directory.ldif"
    /usr/sbin/slapd -f "$run/slapd.conf" -h "$url"
    for _ in $(seq 50); do
        ldapsearch -x -H "$url" -b "dc=example,dc=com" -s base >/dev/null 2>&1 && exit 0
        sleep 0.1
    done
    echo "slapd did not start" >&2
    exit 1
    ;;
stop)
    stop
    ;;
*)
    echo "usage: $0 start|stop" >&2
    exit 2
    ;;
esac
