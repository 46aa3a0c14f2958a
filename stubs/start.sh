#!/bin/bash
# Starts a program of bin/ with the stand-ins of stubs/ in place; what they keep lives in
# /tmp/devicetools, outside the checkout.
#   bash stubs/start.sh SDAuthUtil
#   bash stubs/start.sh SDAuthDevice [folder] [platform code]
#   [RAPI_DEVICE_CPU=2577] bash stubs/start.sh WinCECPU
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
state=/tmp/devicetools
export MONO_IOMAP=all MONO_REGISTRY_PATH=$state/registry XDG_DATA_HOME=$state/appdata
# The SDK install root, as Windows paths end: with backslashes and a trailing backslash.
mkdir -p $MONO_REGISTRY_PATH/LocalMachine/software/microsoft/.netframework $XDG_DATA_HOME
echo "<values><value name=\"sdkInstallRootv1.1\" type=\"string\">${stubs//\//\\}\\sdk\\SDK\\v1.1\\</value></values>" \
	> $MONO_REGISTRY_PATH/LocalMachine/software/microsoft/.netframework/values.xml
# The sample datastore, where WinCECPU's LoadDataStore looks; a saved one is kept.
datastore=$XDG_DATA_HOME/Microsoft/VisualStudio/devices/7.1/conman_ds
mkdir -p $datastore
cp -n "$stubs/conman_ds/datastore.xml" $datastore/
program=$1
shift
exec mono "$stubs/../bin/$program.exe" "$@"
