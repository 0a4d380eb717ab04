#!/bin/sh
# Builds the receiver, the stand-ins under stubs/, the example and the tests, then runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj
dotnet build example/Example.csproj
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -parallel none -noshadow
