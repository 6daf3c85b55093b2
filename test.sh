#!/usr/bin/env bash
# Builds the library and runs all the tests (Windows Forms under Xvfb, backslash paths through MONO_IOMAP),
# with the SQL Server stand-in started on a loopback port over a fresh database.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
export STANDIN_PORT=${STANDIN_PORT:-14330}
dotnet build stubs/SqlServer
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$STANDIN_PORT" "$data/standin.db" &
standin=$!
trap 'kill $standin; rm -rf "$data"' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$STANDIN_PORT") 2>/dev/null; do sleep 0.2; done
xvfb-run -a dotnet test tests
