#!/usr/bin/env bash
# Builds PortabilityMGT if needed and starts it under Mono on this machine, with the stand-ins from
# stubs/ for the Windows programs it calls. Arguments go to dotnet build, e.g. -p:Edition=Plain.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/src/bin/Release/net48"
dotnet build "$here/src" -c Release -nologo -v q "$@" >/dev/null

# Looked for beside the executable: 7z.exe (or 7-Zip/7z.exe) and LouZip/LouZip.exe.
mkdir -p "$out/LouZip"
cp "$here/stubs/7z.exe" "$out/7z.exe"
cp "$here/stubs/LouZip.exe" "$out/LouZip/LouZip.exe"

# Local folders stand in for the environments' network shares.
if [ ! -f "$out/environments.txt" ]; then
    shares="$HOME/PortabilityShares"
    mkdir -p "$shares/Dev/profiles" "$shares/QA/profiles" "$shares/Prod/profiles"
    printf 'Dev=%s\nQA=%s\nProd=%s\n' "$shares/Dev/profiles" "$shares/QA/profiles" "$shares/Prod/profiles" \
        > "$out/environments.txt"
fi

export PATH="$here/stubs:$PATH" MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$out/PortabilityMGT.exe"
else
    exec xvfb-run -a mono "$out/PortabilityMGT.exe"
fi
