#!/usr/bin/env bash
# Builds TormeDor and the stand-ins, lays out an install root, starts the stand-in update platform and
# Rollbar on 127.0.0.1:$TORMEDOR_PORT (default 8777) with the built config pointed at it, and starts the
# watcher from v_0.1.17.0:
#   [OFFER_UPDATE=1] [PLATFORM_ADDRESS=...] bash stubs/start.sh [arguments for TormeDor.exe]
# The root ($TORMEDOR_ROOT, default /tmp/tormedor-root) is kept between runs, so v_ folders added to it stay.
# OFFER_UPDATE=1 puts the package 0.1.18.0.zip into the platform's folder $TORMEDOR_ROOT/packages;
# PLATFORM_ADDRESS points the watcher at another update platform than the stand-in.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
root=${TORMEDOR_ROOT:-/tmp/tormedor-root}
port=${TORMEDOR_PORT:-8777}
platform=${PLATFORM_ADDRESS:-http://127.0.0.1:$port}
dotnet build "$repo/tests/TormeDor.Tests" -nologo -v q >/dev/null
built="$repo/tests/TormeDor.Tests/bin/Debug/net48"
current="$root/v_0.1.17.0"
packages="$root/packages"
mkdir -p "$current" "$packages"
cp "$built"/{TormeDor.exe,TormeDor.exe.config,log4net.dll,Newtonsoft.Json.dll,CalmezoConnector.exe} "$current/"
sed -i "s|https://store.example/|$platform|; s|https://api.rollbar.com/api/1/item/|http://127.0.0.1:$port/api/1/item/|" \
    "$current/TormeDor.exe.config"
if [ "${OFFER_UPDATE:-0}" = 1 ]; then
    # The stand-in main application has the file version 0.1.18.0; as TormeDor.exe it gives the package its version.
    package=$(mktemp -d)
    cp "$built/CalmezoConnector.exe" "$package/"
    cp "$built/CalmezoConnector.exe" "$package/TormeDor.exe"
    (cd "$package" && python3 -m zipfile -c "$packages/0.1.18.0.zip" CalmezoConnector.exe TormeDor.exe)
    rm -r "$package"
fi
mono "$built/StandInServer.exe" "$port" "$packages" &
server=$!
trap 'kill $server' EXIT
sleep 1
mono "$current/TormeDor.exe" "$@"
