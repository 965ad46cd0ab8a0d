#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build OneDriveClassifier.slnx -nologo -v q
export MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# -noappdomain: the code reads Assembly.GetEntryAssembly(), which is null in a test AppDomain.
set +e
mono "$runner" tests/bin/Debug/net48/OneDriveClassifier.Tests.dll -noshadow -noappdomain -parallel none | tee /tmp/onedrive-tests.log
status=${PIPESTATUS[0]}
set -e
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' /tmp/onedrive-tests.log | tail -n 1)
if [ -n "$summary" ]; then
    read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
    echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
fi
exit "$status"
