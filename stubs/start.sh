#!/usr/bin/env bash
# Starts the service on this machine with what it needs from stubs/: the stubs' site certificate
# in the machine store, the stand-in update server, then the service under mono-service --debug.
# Usage: bash stubs/start.sh [updates folder]   (stop it with Ctrl+C or kill)
set -e
cd "$(dirname "$0")/.."
dotnet build -v q -nologo -clp:ErrorsOnly
certmgr -add -c -m My stubs/site.cer > /dev/null
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "${1:-stubs/updates}" &
server=$!
trap "kill $server" EXIT
mono-service --debug -l:/tmp/dorvaFen.AdapterManagement.Service.lock src/bin/Debug/net48/dorvaFen.AdapterManagement.Service.exe
