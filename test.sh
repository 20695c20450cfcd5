#!/bin/sh
# Builds the Windows stand-ins and both programs, then runs every test under Mono.
set -e
cd "$(dirname "$0")"
make -s -C stubs
dotnet build tests -c Release -v q -nologo
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Valtenia.Tests.dll -noshadow
