#!/usr/bin/env bash
# Builds the four programs and the tests, then runs the tests with Mono under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash stubs/seed-machine-guid.sh >/dev/null  # the Windows machine id that local vault mode needs
dotnet build tests/PelmeVia.Tests/PelmeVia.Tests.csproj -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/PelmeVia.Tests/bin/Release
status=0
# Xvfb picks a free display itself and writes its number once it takes connections.
rm -f "$out/display" "$out/results.xml"
Xvfb -displayfd 3 -screen 0 1280x1024x24 -nolisten tcp 3>"$out/display" 2>"$out/xvfb.log" &
xvfb=$!
trap 'kill $xvfb 2>/dev/null || true' EXIT
for i in $(seq 300); do [ -s "$out/display" ] && break; sleep 0.1; done
[ -s "$out/display" ] || { cat "$out/xvfb.log"; echo "Xvfb did not start"; exit 1; }
DISPLAY=:$(cat "$out/display") mono "$runner" "$out/PelmeVia.Tests.dll" -noshadow -parallel none -xml "$out/results.xml" "$@" || status=$?
python3 - "$out/results.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print('%s passed, %s failed, %s skipped' % (a.get('passed'), a.get('failed'), a.get('skipped')))
PY
exit $status
