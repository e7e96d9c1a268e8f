#!/usr/bin/env bash
# The start: builds the program and the stand-in SQL Server, serves the host's database on the port
# that stubs/ClearDent.exe.config names, runs the program under Mono with these arguments, then stops
# the server. The database (stubs/SqlServer/bin/host.db) and the read log keep their state.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
dotnet build stubs/SqlServer -nologo -v q
export MONO_IOMAP=all
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14333 stubs/SqlServer/bin/host.db stubs/host-rows.sql &
server=$!
trap 'kill $server' EXIT
until (echo > /dev/tcp/127.0.0.1/14333) 2>/dev/null; do sleep 0.2; done
mono src/bin/Debug/net48/CyvaRo.exe "$@"
