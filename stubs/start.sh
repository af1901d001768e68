#!/bin/bash
# Starts TaskbarCreatures under Mono on $DISPLAY with the stand-ins for
# Windows (libuser32/libgdi32/libkernel32.so from win32.c, UIAutomation*.dll
# from uia.cs, taskmgr.exe), building what is missing or out of date.
# Builds land in a temporary folder first, so parallel starts never see half a file.
set -e
S=$(cd "$(dirname "$0")" && pwd); B=$S/build; M=$(dirname "$S")
mkdir -p "$B"; T=$(mktemp -d "$B/.tmp.XXXXXX"); trap 'rm -rf "$T"' EXIT
if [ ! "$B/libuser32.so" -nt "$S/win32.c" ]; then
  gcc -shared -fPIC -O2 -Wall -o "$T/libuser32.so" "$S/win32.c" -lX11 -lXss -lpthread
  mv -f "$T/libuser32.so" "$B/"
fi
for l in gdi32 kernel32; do [ -L "$B/lib$l.so" ] || ln -sf libuser32.so "$B/lib$l.so"; done
if [ ! "$B/UIAutomationClient.dll" -nt "$S/uia.cs" ]; then
  mcs -nologo -t:library -d:TYPES -r:WindowsBase -out:"$T/UIAutomationTypes.dll" "$S/uia.cs"
  mcs -nologo -t:library -r:WindowsBase -r:"$T/UIAutomationTypes.dll" -out:"$T/UIAutomationClient.dll" "$S/uia.cs"
  mv -f "$T/UIAutomationTypes.dll" "$T/UIAutomationClient.dll" "$B/"
fi
# Mono's own config sends gdi32(.dll) to libgdiplus and kernel32.dll to itself;
# this copy sends them to the stand-ins instead.
K=; for f in GetTickCount GlobalMemoryStatusEx GetSystemTimes; do K+="<dllentry dll=\"libkernel32.so\" name=\"$f\" target=\"$f\"/>"; done
sed -e '/dll="gdi32/d' -e "s|\"i:kernel32.dll\">|&$K|" /etc/mono/config > "$T/mono-config"
mv -f "$T/mono-config" "$B/"
E=$M/src/bin/Debug/net48/TaskbarCreatures.exe
[ -f "$E" ] || dotnet build "$M/src/TaskbarCreatures.csproj" >&2
export LD_LIBRARY_PATH=$B${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} MONO_PATH=$B${MONO_PATH:+:$MONO_PATH} \
  MONO_CONFIG=$B/mono-config PATH=$S:$PATH
rm -rf "$T"; trap - EXIT
exec mono "$E" "$@"
