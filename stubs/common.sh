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

CERTS=stubs/Portal/certs

# A PEM certificate for localhost, made once with openssl and added to the system CA store;
# cert-sync hands it on to Mono, which checks the host name: the portal is https://localhost:PORT.
trust_portal_cert() {
    mkdir -p $CERTS
    if [ ! -f $CERTS/cert.pem ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
            -addext subjectAltName=DNS:localhost -keyout $CERTS/key.pem -out $CERTS/cert.pem 2>/dev/null
    fi
    if ! cmp -s $CERTS/cert.pem /usr/local/share/ca-certificates/sysario-portal.crt; then
        $SUDO cp $CERTS/cert.pem /usr/local/share/ca-certificates/sysario-portal.crt
        $SUDO update-ca-certificates >/dev/null 2>&1
        $SUDO cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
    fi
}

portal_answers() {
    curl -sk -o /dev/null --max-time 2 "https://localhost:$1/downloads/sysario/latest.json"
}

# Starts the portal stand-in on port $1 in the background, its further arguments being its
# settings (--delay_seconds=2 …), and waits until it answers; PORTAL_PID is its process, its log
# run/portal-$1.log.
run_portal() {
    local port=$1; shift
    trust_portal_cert
    dotnet build stubs/Portal -c Release -nologo -v q -clp:ErrorsOnly
    mkdir -p run
    nohup dotnet stubs/Portal/bin/Release/net10.0/Portal.dll --port=$port --cert="$PWD/$CERTS/cert.pem" \
        --key="$PWD/$CERTS/key.pem" "$@" > run/portal-$port.log 2>&1 &
    PORTAL_PID=$!
    for _ in $(seq 60); do
        kill -0 $PORTAL_PID 2>/dev/null || break
        portal_answers $port && return 0
        sleep 0.5
    done
    echo "The portal stand-in did not start: see run/portal-$port.log" >&2
    return 1
}
