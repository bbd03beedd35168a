#!/usr/bin/env bash
# Builds the solution and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TorritixUpdater.sln -c Release
export MONO_IOMAP=all
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    tests/TorritixUpdater.Tests/bin/Release/net48/TorritixUpdater.Tests.exe -noshadow "$@"
