#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests, then runs every test under Mono and Xvfb
# against the portal stand-in (set up and started here; needs root for its setup).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Agent.slnx -c Release

bash stubs/Portal/setup.sh
export PORTAL_FILES=$(mktemp -d)
echo "tester@example.com secret Tester" > "$PORTAL_FILES/accounts.txt"
dotnet stubs/Portal/bin/Release/net10.0/Portal.dll --files "$PORTAL_FILES" --accounts "$PORTAL_FILES/accounts.txt" \
    --out "$PORTAL_FILES/out" < /dev/null > "$PORTAL_FILES/portal.log" 2>&1 &
portal=$!
trap 'kill $portal' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done

runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" \
    tests/AgentUpdater.Tests/bin/Release/net48/AgentUpdater.Tests.exe tests/Agent.Tests/bin/Release/net48/Agent.Tests.dll -noshadow -parallel none
