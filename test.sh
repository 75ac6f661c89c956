#!/usr/bin/env bash
# Builds SysaRio and its tests and runs them under Mono and Xvfb; exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/common.sh

install_missing
xvfb-run -a dotnet test tests/SysaRio.Tests
