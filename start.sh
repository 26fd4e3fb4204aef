#!/usr/bin/env bash
# Builds, starts the stand-ins with the sample data, and runs the service under mono-service in
# the foreground until Ctrl-C; then stops it with SIGTERM (OnStop logs STOP) and the stand-ins.
set -u
source "$(dirname "$0")/stubs/stubs.sh"
install_deps
mkdir -p "$RUN"
build || exit 1
"$ROOT/stubs/sample-data.sh" "$BANK_PORT" "$MAIL_PORT" > "$RUN/sample.sql" || exit 1
start_stubs "$RUN/data" "PSD2srv=$RUN/sample.sql" || { stop_stubs; exit 1; }
echo "Stand-ins: SQL Server 127.0.0.1:$SQL_PORT (databases in $RUN/data), bank APIs 127.0.0.1:$BANK_PORT, mail 127.0.0.1:$MAIL_PORT (mails in $MAIL_DIR)"
export MONO_IOMAP=all
rm -f "$RUN/mideVel.lock"
mono-service --debug -l:"$RUN/mideVel.lock" "$ROOT/src/bin/Debug/net48/mideVel.exe" &
service=$!
trap 'kill -TERM $service 2>/dev/null' INT TERM
wait $service
trap - INT TERM
kill -TERM $service 2>/dev/null
wait $service 2>/dev/null
stop_stubs
