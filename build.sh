#!/usr/bin/env bash
# Builds TalvoNo, its stand-ins (stubs/) and its tests, puts the stand-ins beside TalvoNo.exe and
# the test assembly, and runs the tests under Mono 6.12 (stubs/mono-root). Exits non-zero when a
# test fails.
set -euo pipefail
cd "$(dirname "$0")"
command -v gcc >/dev/null || { apt-get update && apt-get install -y gcc; }

for project in src/TalvoNo.csproj stubs/System.Management stubs/FenlenoClient tests/TalvoNo.Tests; do
  dotnet build "$project" -nologo -v quiet
done
gcc -shared -fPIC -O2 -o stubs/libFenlenoDriveApi.so stubs/FenlenoDriveApi.c
for out in src/bin/Debug/net48 tests/TalvoNo.Tests/bin/Debug/net48; do
  cp stubs/libFenlenoDriveApi.so stubs/System.Management/bin/Debug/net48/System.Management.dll "$out/"
done

tests=tests/TalvoNo.Tests/bin/Debug/net48
stubs/mono-root mono "$tests/xunit.console.exe" "$tests/TalvoNo.Tests.dll" -noshadow -parallel none
