#!/bin/sh
# Starts an i-Vue program from out/ under Mono with the Windows host stand-ins in place:
# out/winbin on PATH (the Windows tool stand-in), MONO_IOMAP=all for the code's backslash paths,
# the registry key HKLM\System\CurrentControlSet\Control\Windows that every Windows host has, and
# Xvfb when there is no display. Usage: stubs/run-ivue.sh [iVue.exe|iVueUpdater.exe] [arguments]
out=$(cd "$(dirname "$0")/../out" && pwd)
export PATH="$out/winbin:$PATH" MONO_IOMAP=all
mkdir -p /etc/mono/registry/LocalMachine/system/currentcontrolset/control/windows
exe=iVue.exe
case "$1" in *.exe) exe=$1; shift;; esac
if [ -z "$DISPLAY" ]; then
  exec xvfb-run -a mono "$out/$exe" "$@"
fi
exec mono "$out/$exe" "$@"
