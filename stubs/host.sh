# Stand-in host for 更新ツール.exe under Mono: what Windows and an installed VAP would hold.
# Lays out, once, in $VAP_HOST (default ~/vap-host): Mono's registry (MONO_REGISTRY_PATH) with the
# values that VAP's installers leave, the install folders VAP, VAPWS, APServer and Python, and
# copies of record.sh where the tool looks for Windows' and VAP's programs. Sourced by start.sh;
# the tests run it alone and set VAP_HOST, MONO_REGISTRY_PATH and PATH themselves (tests/Tool.cs).
export VAP_HOST=${VAP_HOST:-$HOME/vap-host}
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
reg() { # key folder under HKEY_LOCAL_MACHINE, in lower case, then name=value pairs
    mkdir -p "$VAP_HOST/registry/LocalMachine/$1"
    { echo "<values>"
      for pair in "${@:2}"; do echo "<value name=\"${pair%%=*}\" type=\"string\">${pair#*=}</value>"; done
      echo "</values>"; } > "$VAP_HOST/registry/LocalMachine/$1/values.xml"
}
stub() { mkdir -p "$(dirname "$1")" && cp "$stubs/record.sh" "$1"; }
if [ ! -d "$VAP_HOST" ]; then
    reg "software/wow6432node/mivaren./visual analytics platform/runtime" "ROOTDIR=$VAP_HOST/VAP"
    reg "software/wow6432node/mivaren./visual analytics platform web server/info" \
        "ROOTDIR=$VAP_HOST/VAPWS" "VERSION=V5.0.0"
    reg "software/mivaren./visual analytics platform apserver/info" "ROOTDIR=$VAP_HOST/APServer"
    reg "software/wow6432node/mivaren./python64/pythoncore/2.6/installpath" "=$VAP_HOST/Python"
    mkdir -p "$VAP_HOST/VAPWS"
    stub "$VAP_HOST/VAP/Cmd/tar11.exe"
    stub "$VAP_HOST/APServer/aps/bin/VAPAPTools.exe"
    stub "$VAP_HOST/Python/python.exe"
    stub "$VAP_HOST/bin/cipher.exe"
    # A drive path runs as <folder>/C:/..., found through a file of its literal name (HOST.md)
    stub "$VAP_HOST/bin/C:/Windows/System32/sc.exe"
    stub "$VAP_HOST/bin/C:\\Windows\\System32\\sc.exe"
    stub "$VAP_HOST/bin/C:/WINDOWS/SysWOW64/msiapacheconf64.exe"
fi
export MONO_IOMAP=all MONO_REGISTRY_PATH="$VAP_HOST/registry" PATH="$VAP_HOST/bin:$PATH"
