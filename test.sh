#!/usr/bin/env bash
# Installs what is missing, makes the test token, builds everything and runs every test.
set -euo pipefail
cd "$(dirname "$0")"

need=()
for package in mono-complete xvfb xauth softhsm2 opensc openssl trayer; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if ((${#need[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi

bash stubs/make-token.sh
dotnet build CalbeLor.EtaSigningAgent.sln

# One test project at a time: the agent-side and console-side tests each run an agent, and
# one control pipe name serves the whole machine.
log=$(mktemp)
status=0
for project in tests/*/; do
  dotnet test --no-build "$project" 2>&1 | tee -a "$log" || status=1
done
awk '/^(Passed|Failed)!/ { gsub(",", ""); p += $6; f += $4 } END { print p + 0 " passed, " f + 0 " failed" }' "$log"
exit $status
