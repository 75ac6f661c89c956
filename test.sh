#!/usr/bin/env bash
# Builds SysaRio and its tests and runs them under Mono and Xvfb, against the portal stand-in on
# https://localhost:5444; exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/common.sh

install_missing
build_run >&2
tmp=$(mktemp -d)
run_portal 5444 --delay_seconds=2 --manifest="$tmp/latest.json"
trap 'kill $PORTAL_PID; rm -rf "$tmp"' EXIT
mkdir -p "$tmp/data"
# The job tests reach the portal here, change its manifest there, and keep the program's data
# folder (Program.DataDir, under XDG_DATA_HOME on Mono) in a fresh temporary folder.
SYSARIO_TEST_PORTAL=https://localhost:5444 SYSARIO_TEST_MANIFEST="$tmp/latest.json" XDG_DATA_HOME="$tmp/data" \
    xvfb-run -a dotnet test tests/SysaRio.Tests
