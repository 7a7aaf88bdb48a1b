#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono.
set -e
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build ExSign.slnx
runner="$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/ExSign.Tests/bin/Debug/net48/ExSign.Tests.dll
