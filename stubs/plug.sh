#!/usr/bin/env bash
# Plugs a stand-in device (E1, E3 or BLE, the BLED112 dongle) on a pseudo-terminal for the
# program started by start.sh, until Ctrl-D or Ctrl-C. Lines typed are sent to the program.
set -eu
cd "$(dirname "$0")/.."
export SOLLABEX_PORTS=${SOLLABEX_PORTS:-/tmp/sollabex-ports}
exec bin/Debug/net48/device "$@"
