#!/usr/bin/env bash
# Builds the app, then runs the OBS client's tests against a real OBS Studio under Xvfb
# (Debian's obs-studio and xvfb). OBS and the tests run in a network namespace of their own that
# has loopback only, so nothing they do leaves this machine.
set -euo pipefail
cd "$(dirname "$0")/.."

if [ -z "${STREAMDOCK_IN_NETNS:-}" ]; then
    dotnet build src/StreamDockWinUI.csproj
    dotnet build tests/StreamDockWinUI.Tests.csproj
    exec env STREAMDOCK_IN_NETNS=1 unshare --net bash tests/run.sh
fi

ip link set lo up

# A fresh HOME holding the OBS settings and the scene collection from tests/obs.
home=$(mktemp -d)
config="$home/.config/obs-studio"
mkdir -p "$config/basic/scenes" "$config/basic/profiles/StreamDockTest"
cp tests/obs/global.ini "$config/"
cp tests/obs/scenes.json "$config/basic/scenes/StreamDockTest.json"
cp tests/obs/service.json "$config/basic/profiles/StreamDockTest/"
port=$(sed -n 's/^ServerPort=//p' tests/obs/global.ini)

display=:97
Xvfb "$display" -screen 0 1280x720x24 -nolisten tcp > "$home/xvfb.log" 2>&1 &
xvfb_pid=$!
obs_pid=
# OBS does not end on SIGTERM.
trap 'if [ -n "$obs_pid" ]; then kill -KILL "$obs_pid"; fi; kill "$xvfb_pid"; wait 2> /dev/null; rm -rf "$home"' EXIT
sleep 1

HOME="$home" XDG_CONFIG_HOME="$home/.config" DISPLAY="$display" \
    obs --minimize-to-tray --disable-updater --disable-shutdown-check > "$home/obs.log" 2>&1 &
obs_pid=$!

listening() { (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; }
for _ in $(seq 1 60); do
    if listening; then break; fi
    sleep 1
done
if ! listening; then
    echo "OBS did not open its WebSocket port $port" >&2
    tail -n 40 "$home/obs.log" >&2
    exit 1
fi

dotnet test tests/StreamDockWinUI.Tests.csproj --no-build
