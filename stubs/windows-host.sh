#!/usr/bin/env bash
# Stand-in for the Windows machine the installer expects. It puts down what Windows would have,
# where it is not there yet: the environment variable `temp`, the processor Identifier and the empty
# Uninstall keys in Mono's file registry. Then it runs the built installer under mono with this
# script's arguments and returns its exit code.
# PROCESSOR_IDENTIFIER, when set, replaces the Identifier (one containing x86 makes a 32-bit machine).
here=$(cd "$(dirname "$0")" && pwd)
export temp="${temp:-${TMPDIR:-/tmp}}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$HOME/.mono/machine-registry}"
cpu="$MONO_REGISTRY_PATH/LocalMachine/hardware/description/system/centralprocessor/0"
mkdir -p "$cpu" "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall" \
  "$MONO_REGISTRY_PATH/LocalMachine/software/wow6432node/microsoft/windows/currentversion/uninstall" \
  "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall"
if [ -n "$PROCESSOR_IDENTIFIER" ] || [ ! -f "$cpu/values.xml" ]; then
  printf '<values>\n<value name="Identifier"\ntype="string">%s</value>\n</values>\n' \
    "${PROCESSOR_IDENTIFIER:-Intel64 Family 6 Model 158 Stepping 10, GenuineIntel}" > "$cpu/values.xml"
fi
exec mono "$here/../src/bin/Debug/net48/C1ImageLibraryInstaller.exe" "$@"
