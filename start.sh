#!/usr/bin/env bash
# Starts SysaRio here, under Mono (and Xvfb unless DISPLAY is set), with the stand-ins in stubs/.
# Standard input and output are the page's channel (the WebView2 stand-in): one JSON message a
# line in, replies and events a line out. Everything else goes to standard error.
set -euo pipefail
cd "$(dirname "$0")"
. stubs/common.sh

install_missing
build_run >&2
# The portal stand-in on https://localhost:5443 (PORTAL_PORT), unless one answers there already.
PORTAL_PORT=${PORTAL_PORT:-5443}
portal_answers $PORTAL_PORT || run_portal $PORTAL_PORT >&2
cd run
if [ -n "${DISPLAY:-}" ]; then
    exec mono SysaRio.exe "$@"
else
    exec xvfb-run -a mono SysaRio.exe "$@"
fi
