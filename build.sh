#!/usr/bin/env bash
# Builds TeldaBex, its stand-ins (stubs/) and the tests (Release, net48, run with mono).
set -e
cd "$(dirname "$0")"
out=stubs/bin
mkdir -p "$out/kiosk/config"
gcc -shared -fPIC -O2 -o $out/libwinstub.so stubs/Native/winstub.c -lX11 -ldl
gcc -shared -fPIC -O2 -o $out/wintab32.dll stubs/Native/wintab32.c
gcc -O2 -o "$out/kiosk/SIGNificant Kiosk SDK.exe" stubs/Kiosk/kiosk.c -lX11
cp stubs/Kiosk/_global.xml $out/kiosk/config/
# KioskUtil reads "config\_global.xml" beside the kiosk; Mono keeps the backslash in the name.
ln -sfn config/_global.xml "$out/kiosk/config\\_global.xml"
gcc -O2 -o $out/card stubs/PCSC/card.c
dotnet build tests/TeldaBex.Tests.csproj -c Release -nologo -v q
for d in src/bin/Release/net48 tests/bin/Release/net48; do
    cp $out/libwinstub.so $out/wintab32.dll $d/
    rm -rf $d/kiosk && cp -r $out/kiosk $d/
done
