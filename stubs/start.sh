#!/usr/bin/env bash
# Builds TormeDor and the stand-ins, lays out an install root and starts the watcher from v_0.1.17.0:
#   bash stubs/start.sh [arguments for TormeDor.exe]
# The root ($TORMEDOR_ROOT, default /tmp/tormedor-root) is kept between runs, so v_ folders added to it stay.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
root=${TORMEDOR_ROOT:-/tmp/tormedor-root}
dotnet build "$repo/tests/TormeDor.Tests" -nologo -v q >/dev/null
built="$repo/tests/TormeDor.Tests/bin/Debug/net48"
current="$root/v_0.1.17.0"
mkdir -p "$current"
cp "$built"/{TormeDor.exe,TormeDor.exe.config,log4net.dll,Newtonsoft.Json.dll,CalmezoConnector.exe} "$current/"
exec mono "$current/TormeDor.exe" "$@"
