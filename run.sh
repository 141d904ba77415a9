#!/usr/bin/env bash
# Builds and starts the two programs on Linux under Mono, with the stand-ins of stubs/ (README).
#   bash run.sh build            build everything into bin/
#   bash run.sh test             build, then run all tests
#   bash run.sh service          start PocketCloudService under mono-service, in the foreground
#   bash run.sh wizard [-u|-r]   start the setup wizard PocketCloudAgent.exe
set -euo pipefail
cd "$(dirname "$0")"
top="$(pwd)"
export MONO_IOMAP=all
export LD_LIBRARY_PATH="$top/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

build() {
    mkdir -p bin
    # Native stand-ins: each folder of stubs/ with C files becomes bin/lib<folder>.so
    for dir in stubs/*/; do
        name="$(basename "$dir")"
        compgen -G "$dir*.c" > /dev/null || continue
        gcc -shared -fPIC -O2 -Wall -o "bin/lib$name.so" "$dir"*.c -lpthread $(cat "${dir}ldflags" 2> /dev/null || true)
    done
    mcs -nologo -out:bin/RegistrySetup.exe stubs/Registry/RegistrySetup.cs
    dotnet build -nologo -v q build/PocketCloudAgent/PocketCloudAgent.csproj
    dotnet build -nologo -v q build/PocketCloudService/PocketCloudService.csproj
}

# What Windows and the installer would have made: registry keys, and a configuration that
# points the chat server, the companion web service and the ports at this machine.
setup() {
    mono bin/RegistrySetup.exe "$top/stubs/Registry"
    [ -f bin/PocketCloudConfig.txt ] || cp stubs/PocketCloudConfig.txt bin/PocketCloudConfig.txt
    [ -f bin/AetherAccounts.txt ] || cp stubs/AetherCommLib/AetherAccounts.txt bin/AetherAccounts.txt
}

case "${1:-}" in
    build) build ;;
    test)
        build
        xvfb-run -a dotnet test tests/PocketCloud.Tests/PocketCloud.Tests.csproj -nologo
        ;;
    service)
        setup
        python3 stubs/Companion/companion.py 127.0.0.1 27990 &
        companion=$!
        trap 'kill $companion 2> /dev/null' EXIT
        rm -f "$top/bin/PocketCloudService.lock" # left by a service that did not stop
        mono-service --no-daemon -l:"$top/bin/PocketCloudService.lock" -d:"$top/bin" "$top/bin/PocketCloudService.exe"
        ;;
    wizard)
        setup
        shift
        mono bin/PocketCloudAgent.exe "$@"
        ;;
    *) sed -n '2,6p' "$0"; exit 2 ;;
esac
