#!/usr/bin/env bash
# Builds the launcher and the stand-ins, starts the stand-ins on this machine, and runs the
# launcher pointed at them (SYSANIA_ENDPOINT). Each stubs/start.d/*.sh part prepares one area.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/stubs/.run"
mkdir -p "$run"
dotnet build "$root/src" -v q -nologo
dotnet build "$root/stubs/StandIn" -v q -nologo
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x900x24 >"$run/xvfb.log" 2>&1 &
  export DISPLAY=:99
fi
port=${SYSANIA_PORT:-5080}
export SYSANIA_ENDPOINT=http://127.0.0.1:$port SYSANIA_RUN="$run" PATH="$root/stubs/bin:$PATH"
dotnet "$root/stubs/StandIn/bin/Debug/net10.0/StandIn.dll" "$root/stubs/data" "$port" >"$run/standin.log" 2>&1 &
pids=($!)
# Waits until the stand-in says it is listening, so the launcher's first requests reach it; it is
# not connected to meanwhile, as a connection while its listener starts can end it.
for _ in $(seq 100); do grep -q "^stand-in listening" "$run/standin.log" && break; sleep 0.1; done
launcher_env=()
for part in "$root"/stubs/start.d/*.sh; do [ -e "$part" ] && source "$part"; done
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
# Mono hands an address to open in the browser to process_create, which finds no such program
# here; its process log (on standard output) names the address, kept in stubs/.run/opened.log.
env "${launcher_env[@]}" MONO_LOG_LEVEL=debug MONO_LOG_MASK=io-layer-process \
  mono "$root/src/bin/Debug/net48/SysaNia.exe" "$@" \
  | sed -un "s/^Mono: process_create: Couldn't find executable \(.*:\/\/.*\)/\1/p" >>"$run/opened.log"
