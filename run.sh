#!/bin/sh
# Start command: builds src quietly, then runs SiamSetup.exe under Mono with the stand-ins in stubs/.
here=$(cd "$(dirname "$0")" && pwd)
out=$(dotnet build "$here/src" -nologo -v q 2>&1) || { echo "$out" >&2; exit 1; }
export MONO_IOMAP=all LOCALAPPDATA="$here/stubs" PATH="$here/stubs:$PATH"
exec mono "$here/src/bin/Debug/net48/SiamSetup.exe" "$@"
