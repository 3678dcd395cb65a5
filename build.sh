#!/usr/bin/env bash
# Installs what is missing, builds the native stand-in and the solution, and runs the tests under
# Mono and Xvfb. Ends non-zero on any failure; its last line is "N passed, N failed".
set -u
cd "$(dirname "$0")"
top=$(pwd)

missing=""
command -v mono >/dev/null 2>&1 || missing="$missing mono-complete"
command -v xvfb-run >/dev/null 2>&1 || missing="$missing xvfb"
command -v gcc >/dev/null 2>&1 || missing="$missing gcc"
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null \
    || { echo "build: cannot install$missing"; echo "0 passed, 1 failed"; exit 1; }
fi

gcc -shared -fPIC -O2 -o stubs/wer/libwer.so stubs/wer/wer.c \
  || { echo "build: stubs/wer failed"; echo "0 passed, 1 failed"; exit 1; }
dotnet build Security.sln -nologo -v q -clp:NoSummary \
  || { echo "build: the solution failed"; echo "0 passed, 1 failed"; exit 1; }

# The tests run through a copy of the mono binary named EMET_Agent, as the agent does (README).
out="$top/tests/Security.Tests/bin/Debug/net48"
cp "$(readlink -f "$(command -v mono)")" "$out/EMET_Agent"
# Mono starts a managed program found on the PATH when it may be executed.
chmod +x stubs/regsvr32/bin/Debug/net48/regsvr32.exe
runner=$(ls "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)

run=$(mktemp -d)
mkdir -p "$run/home" "$top/tests/results"
export HOME="$run/home" MONO_REGISTRY_PATH="$run/registry" MONO_EVENTLOG_TYPE="local:$run/eventlog" WER_QUEUE_DIR="$run/wer"
export PATH="$top/stubs/regsvr32/bin/Debug/net48:$PATH"
unset XDG_CONFIG_HOME
xml="$top/tests/results/results.xml"
rm -f "$xml"
(cd "$out" && xvfb-run -a "$out/EMET_Agent" --debug "$runner" "$out/Security.Tests.dll" -noshadow -parallel none -xml "$xml")
status=$?

passed=$(grep -o '<assembly [^>]*' "$xml" 2>/dev/null | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' "$xml" 2>/dev/null | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
[ -n "$passed" ] || { passed=0; failed=1; }
[ "$status" -eq 0 ] || [ "$failed" -gt 0 ] || failed=1
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
