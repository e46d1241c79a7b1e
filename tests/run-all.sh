#!/usr/bin/env bash
# The project's test command: installs what is missing (Mono, Xvfb, xdotool from Debian; NuGet
# packages through the restore), builds the program and the tests, and runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
need=""
for pkg in mono-complete xvfb xauth xdotool x11-apps openssl; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need="$need $pkg"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build tests/HospitalPayslipSender.Tests -c Release -nologo -v q
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^[^:]*: *//')
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"
set +e
xvfb-run -a -s "-screen 0 1400x1000x24" mono "$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/HospitalPayslipSender.Tests/bin/Release/net48/HospitalPayslipSender.Tests.dll -noshadow "$@" | tee /tmp/xunit_out.txt
rc=${PIPESTATUS[0]}
set -e
# xunit's console summary as the plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/xunit_out.txt | tail -1 |
  while read -r total errors failed skipped; do
    echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
  done
exit $rc
