#!/usr/bin/env bash
# Builds and starts SollaBex under Mono, with the stand-ins of stubs/: the port list that the WMI
# stand-in reads (SOLLABEX_PORTS, default /tmp/sollabex-ports) and the pty shim. Without a
# display it runs in a virtual one (Xvfb).
set -eu
cd "$(dirname "$0")"
dotnet build SollaBex.csproj -nologo -v q
export SOLLABEX_PORTS=${SOLLABEX_PORTS:-/tmp/sollabex-ports}
run="env LD_PRELOAD=$PWD/bin/Debug/net48/ptyshim.so mono bin/Debug/net48/SollaBex.exe"
if [ -n "${DISPLAY:-}" ]; then exec $run; else exec xvfb-run -a $run; fi
