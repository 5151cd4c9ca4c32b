#!/usr/bin/env bash
# Builds both programs, the licence library stand-in and the tests, then runs the tests under Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj
for dir in Galsarel.Workgroup.CustomInstall/bin/Debug/net48 tests/bin/Debug/net48; do
    gcc -shared -fPIC -o "$dir/libCGO_INST_Rel.so" stubs/CGO_INST_Rel.c
done
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
PATH="$PWD/stubs:$PATH" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/Galsarel.Workgroup.Tests.dll -noshadow
