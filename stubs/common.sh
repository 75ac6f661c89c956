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

# Lays out run/: SysaRio.exe (its build output keeps only the exe, with its embedded resources),
# the WebView2 stand-in assemblies, and the user32 and shell32 stand-ins as the .so files that Mono
# looks for beside the exe.
build_run() {
    dotnet build src/SysaRio.csproj -c Release -nologo -v q -clp:ErrorsOnly
    dotnet build stubs/WebView2/WinForms -c Release -nologo -v q -clp:ErrorsOnly
    mkdir -p run
    cp src/bin/Release/net48/SysaRio.exe src/bin/Release/net48/SysaRio.exe.config run/
    cp stubs/WebView2/WinForms/bin/Release/net48/Microsoft.Web.WebView2.*.dll run/
    cc -shared -fPIC -O2 -o run/libuser32.so stubs/native/user32.c
    cc -shared -fPIC -O2 -o run/libshell32.so stubs/native/shell32.c
}
