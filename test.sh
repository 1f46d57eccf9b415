#!/usr/bin/env bash
# Builds everything and runs the tests under Xvfb (two screens) with pcscd and the virtual
# readers; prints xunit's summary and one line "N passed, N failed".
cd "$(dirname "$0")"
./build.sh || exit 1
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :90 -screen 0 1280x1024x24 -screen 1 800x480x24 >/dev/null 2>&1 &
    export DISPLAY=:90
    sleep 1
fi
pgrep -x pcscd >/dev/null || { pcscd -f >/dev/null 2>&1 & sleep 1; }
export MONO_IOMAP=all
cd tests/bin/Release/net48
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe TeldaBex.Tests.dll -noshadow -parallel none | tee /tmp/teldabex-tests.log
status=${PIPESTATUS[0]}
pkill -f "$PWD/kiosk/SIGNificant Kiosk SDK.exe"
line=$(grep -E "Total: [0-9]+" /tmp/teldabex-tests.log | tail -1)
total=$(echo "$line" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$line" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$line" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$line" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
echo "$((${total:-0} - ${failed:-0} - ${skipped:-0})) passed, $((${failed:-0} + ${errors:-0})) failed"
exit $status
