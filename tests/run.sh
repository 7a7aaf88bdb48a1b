#!/usr/bin/env bash
# Builds the solution, starts the directory stand-in and runs the tests under Mono.
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
export EXSIGN_LDAP_PORT="${EXSIGN_LDAP_PORT:-3899}"
dotnet build ExSign.slnx
bash stubs/ad/start.sh "$EXSIGN_LDAP_PORT" /tmp/exsign-test-ldap
trap 'kill "$(cat /tmp/exsign-test-ldap/slapd.pid)"' EXIT
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/ExSign.Tests/bin/Debug/net48/ExSign.Tests.dll
