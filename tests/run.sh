#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono in a virtual X display, with
# the pty shim preloaded, the user32 stand-in on the library path (the tests load the program from
# their own folder, away from the libuser32.so beside the exe) and a port list of their own.
set -eu
cd "$(dirname "$0")"
dotnet build SollaBex.Tests.csproj -nologo -v q
export SOLLABEX_PORTS=$(mktemp)
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
set +e
timeout 1200 xvfb-run -a env LD_PRELOAD="$PWD/../bin/Debug/net48/ptyshim.so" LD_LIBRARY_PATH="$PWD/../bin/Debug/net48" mono "$runner" bin/Debug/net48/SollaBex.Tests.dll -parallel none | tee /tmp/sollabex-tests.log
status=${PIPESTATUS[0]}
rm -f "$SOLLABEX_PORTS"
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/echo "$((\1-\3-\4)) passed, $((\2+\3)) failed, \4 skipped"/p' /tmp/sollabex-tests.log | tail -1 | bash
exit $status
