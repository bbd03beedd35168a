#!/usr/bin/env bash
# Builds the solution and runs all tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build TorritixUpdater.sln -c Release
export MONO_IOMAP=all
# The saved state of the test runs (Mono keeps user.config files there) starts empty each run.
export XDG_DATA_HOME="$(mktemp -d)"
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
    tests/TorritixUpdater.Tests/bin/Release/net48/TorritixUpdater.Tests.exe -noshadow "$@"
