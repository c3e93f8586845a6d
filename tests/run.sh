#!/bin/bash
# Builds the service and the tests, starts the stand-ins' servers and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
../stubs/start.sh
dotnet build tests.csproj
mono "$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" bin/Debug/net48/tests.dll "$@"
