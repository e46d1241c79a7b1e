#!/usr/bin/env bash
# Builds the program and starts it with Mono (under Xvfb when no display is set), with stubs/ on
# PATH. Its data folder is created beside the executable, in src/bin/Release/net48/data.
set -euo pipefail
cd "$(dirname "$0")"
for pkg in mono-complete xvfb xauth; do
  dpkg -s "$pkg" >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null; break; }
done
dotnet build src -c Release -nologo -v q
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1400x1000x24" mono src/bin/Release/net48/HospitalPayslipSender.exe "$@"
fi
exec mono src/bin/Release/net48/HospitalPayslipSender.exe "$@"
