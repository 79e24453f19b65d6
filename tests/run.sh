#!/bin/sh
# Builds the program, its stand-ins and the tests, then runs the tests under Mono and Xvfb.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/CefTools.Tests/CefTools.Tests.csproj -nologo -v q
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    src/bin/Debug/net48/CefTools.Tests.dll -noshadow -parallel none "$@"
