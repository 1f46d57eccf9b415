#!/usr/bin/env bash
# Starts TeldaBex here with its stand-ins: Xvfb with two screens (unless DISPLAY is set), pcscd
# with the virtual readers, and KioskPath pointing at the stand-in kiosk program.
cd "$(dirname "$0")"
[ -f src/bin/Release/net48/TeldaBex.exe ] || ./build.sh || exit 1
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :91 -screen 0 1280x1024x24 -screen 1 800x480x24 >/dev/null 2>&1 &
    export DISPLAY=:91
    sleep 1
fi
pgrep -x pcscd >/dev/null || { pcscd -f >/dev/null 2>&1 & }
cd src/bin/Release/net48
sed -i 's#C:\\Program Files (x86)\\SIGNificant Kiosk SDK\\#kiosk/#' TeldaBex.exe.config
MONO_IOMAP=all exec mono TeldaBex.exe "$@"
