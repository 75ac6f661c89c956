# Shared by test.sh and start.sh: what SysaRio needs on this machine to build and run under Mono.

SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO=sudo

# Installs from Debian's packages whatever is missing: Mono with WinForms, System.Web.Extensions,
# System.Security and System.Net.Http, the .NET Standard facade the test runner loads (mono-devel),
# Mono's CA store, and Xvfb.
install_missing() {
    local pkgs="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil
        libmono-system-security4.0-cil libmono-system-net-http4.0-cil ca-certificates-mono xvfb xauth"
    local missing=""
    for p in $pkgs; do
        dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "ok installed" || missing="$missing $p"
    done
    if [ -n "$missing" ]; then
        $SUDO apt-get update -qq >&2
        DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $missing >&2
    fi
}
