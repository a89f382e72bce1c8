#!/usr/bin/env bash
# Builds the solution and runs the tests against the stand-in EvsaVio service, with a scratch HOME
# (tokens and preferences go to ~/.evsavio) and an X display from Xvfb for the windows.
set -e
root=$(cd "$(dirname "$0")" && pwd)
export NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages}
dotnet build "$root/EvsaVio.sln" -nologo -v q
scratch=$(mktemp -d)
export HOME=$scratch EVSAVIO_PORT=${EVSAVIO_TEST_PORT:-8444} EVSAVIO_SERVER_DATA=$scratch/server
source "$root/stubs/evsavio-server.sh"
start_evsavio_server > "$scratch/server.log"
trap 'kill $EVSAVIO_SERVER_PID; rm -rf "$scratch"' EXIT
set +e
xvfb-run -a dotnet test "$root/tests/EvsaVio.Tests.csproj" --no-build 2>&1 | tee "$scratch/test.log"
rc=${PIPESTATUS[0]}
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 passed, \1 failed/p' "$scratch/test.log"
exit $rc
