#!/usr/bin/env bash
# Starts the stand-ins (stubs/: SQL Server on 127.0.0.1,14330 with a new database, and the
# server-list web service on 127.0.0.1:18080 serving stubs/servers.xml), then runs the example
# under Mono against them.
set -e
cd "$(dirname "$0")/.."
dotnet build MagicFolder.sln -v q -nologo > /dev/null
work=$(mktemp -d)
dotnet stubs/bin/RalvavanStubs.dll --tds-port 14330 --database "$work/MagicFolder.db" \
    --schema MagicFolderCreator/MagicFolder.sql --http-port 18080 --servers stubs/servers.xml &
stubs=$!
trap 'kill $stubs' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
run=""
[ -n "${DISPLAY:-}" ] || run="xvfb-run -a"
$run mono examples/MagicFolderExample/bin/Debug/net48/MagicFolderExample.exe "$work/MagicFolderExample.log"
