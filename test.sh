#!/usr/bin/env bash
# Installs what a new machine lacks, builds, starts the stand-ins, runs the xunit tests under
# Mono, stops the stand-ins and prints "N passed, N failed"; exits non-zero when anything fails.
set -u
source "$(dirname "$0")/stubs/stubs.sh"
install_deps
mkdir -p "$RUN"
dotnet build "$ROOT/tests/mideVel.Tests.csproj" -nologo -v q || exit 1
build || exit 1
"$ROOT/stubs/sample-data.sh" "$BANK_PORT" "$MAIL_PORT" > "$RUN/sample.sql" || exit 1
start_stubs "$RUN/test-data" || { stop_stubs; exit 1; }
export MONO_IOMAP=all SAMPLE_SQL=$RUN/sample.sql MAIL_DIR
runner=$(dotnet nuget locals global-packages -l | sed "s/^global-packages: //")xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
mono "$runner" "$ROOT/tests/bin/Debug/net48/mideVel.Tests.dll" -noshadow -parallel none "$@" 2>&1 | tee "$RUN/xunit.log"
status=${PIPESTATUS[0]}
stop_stubs
summary=$(grep -E "Total: [0-9]+" "$RUN/xunit.log" | tail -n 1)
num() { echo "$summary" | sed -nE "s/.*$1: ([0-9]+).*/\1/p"; }
total=$(num Total); failed=$(( $(num Failed) + $(num Errors) )); skipped=$(num Skipped)
[ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]
