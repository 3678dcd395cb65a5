#!/usr/bin/env bash
# Starts the agent (README): builds it if needed, gives it a display, and runs it through a copy of
# the mono binary named EMET_Agent, so that it finds EMET_GUI.exe beside itself.
set -eu
cd "$(dirname "$0")"
top=$(pwd)
out="$top/HelperProcess/bin/Debug/net48"

if [ ! -f "$out/EMET_Agent.exe" ] || [ ! -f "$out/libwer.so" ] || ! command -v mono >/dev/null 2>&1; then
  ./build.sh
fi
cp "$(readlink -f "$(command -v mono)")" "$out/EMET_Agent"
chmod +x "$top/stubs/regsvr32/bin/Debug/net48/regsvr32.exe"
export PATH="$top/stubs/regsvr32/bin/Debug/net48:$PATH"

if [ -z "${MONO_EVENTLOG_TYPE:-}" ]; then
  mkdir -p "$HOME/.emet/eventlog"
  export MONO_EVENTLOG_TYPE="local:$HOME/.emet/eventlog"
fi
echo "start: events go to ${MONO_EVENTLOG_TYPE#local:}"

cd "$out"
if [ -n "${DISPLAY:-}" ]; then
  exec ./EMET_Agent EMET_Agent.exe
fi
exec xvfb-run -a ./EMET_Agent EMET_Agent.exe
