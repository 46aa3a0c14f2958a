#!/bin/bash
# Builds the C# projects and the native stand-ins of stubs/ into bin/.
# "bash build.sh test" then runs every test under Xvfb and ends with "N passed, N failed".
set -e
cd "$(dirname "$0")"
dotnet build DeviceTools.slnx -nologo -v q
gcc -shared -fPIC -Wall -o bin/libshell32.so stubs/shell32.c
gcc -shared -fPIC -Wall -o bin/libCryptoAPIWrapper.so stubs/CryptoAPIWrapper.c -lcrypto
gcc -shared -fPIC -Wall -o bin/librapi.Dll.so stubs/rapi.c
gcc -shared -fPIC -Wall -o bin/libkernel32.Dll.so stubs/rapi.c
[ "$1" = test ] || exit 0

export MONO_IOMAP=all MONO_REGISTRY_PATH=$(mktemp -d)
runner=$(dotnet nuget locals global-packages -l | sed 's/^[^/]*//')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
set +e
xvfb-run -a mono "$runner" bin/Tests.dll -parallel none -noshadow | tee bin/tests.log
set -e
read total errors failed < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\),.*/\1 \2 \3/p' bin/tests.log)
echo "$((total - failed)) passed, $((failed + errors)) failed"
[ "$((failed + errors))" = 0 ] && [ "${total:-0}" -gt 0 ]
