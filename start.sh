#!/usr/bin/env bash
# Starts the add-on in the stand-in Alibre Design host, joined to the stand-in EvsaVio service
# and browser (see README.md).   ./start.sh [--configs A,B] [file.stl ...]
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/EvsaVio.sln" -nologo -v q
source "$root/stubs/evsavio-server.sh"
start_evsavio_server
trap 'kill $EVSAVIO_SERVER_PID 2>/dev/null' EXIT
stdbuf -oL mono --trace=M:System.Diagnostics.ProcessStartInfo:.ctor \
  "$root/stubs/AlibreHost/bin/Debug/net48/AlibreHost.exe" "$@" 2>&1 | "$root/stubs/browser.sh"
