#!/usr/bin/env bash
# Directory stand-in: starts OpenLDAP's slapd on 127.0.0.1:<port> with the seed users.
# Usage: stubs/ad/start.sh <port> [data folder]   (stop: kill "$(cat <data folder>/slapd.pid)")
# Base DN dc=example,dc=com; bind DN cn=admin,dc=example,dc=com, password "secret".
set -e
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:?port}"
data="${2:-/tmp/exsign-ldap-$port}"
[ -f "$data/slapd.pid" ] && kill "$(cat "$data/slapd.pid")" 2>/dev/null && sleep 1
rm -rf "$data" && mkdir -p "$data/db"
sed "s#@DATA@#$data#g" "$here/slapd.conf" > "$data/slapd.conf"
slapadd -f "$data/slapd.conf" -l "$here/seed.ldif"
slapd -d 0 -f "$data/slapd.conf" -h "ldap://127.0.0.1:$port/" > "$data/slapd.log" 2>&1 &
echo $! > "$data/slapd.pid"
for i in $(seq 50); do
    kill -0 "$(cat "$data/slapd.pid")" 2>/dev/null || break
    ldapsearch -x -H "ldap://127.0.0.1:$port/" -b dc=example,dc=com -s base >/dev/null 2>&1 && exit 0
    sleep 0.2
done
echo "slapd did not start on port $port" >&2
exit 1
