#!/usr/bin/env bash
# The test command: starts the test servers, builds and runs the tests, ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servers/start.sh
set -a; . tests/servers/servers.env; set +a
log=$(mktemp)
set +e
dotnet test tests/BackupManager.Tests 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
awk '/(Passed|Failed)! +- Failed:/ { n++; for (i = 1; i < NF; i++) {
       if ($i == "Failed:") f += $(i + 1); if ($i == "Passed:") p += $(i + 1); if ($i == "Skipped:") s += $(i + 1) } }
     END { if (n) printf "%d passed, %d failed, %d skipped\n", p, f, s }' "$log"
rm -f "$log"
exit "$rc"
