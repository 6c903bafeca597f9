#!/usr/bin/env bash
# Starts the launcher as a user would here: the licensing API stand-in (stubs/LicenseServer) on
# 127.0.0.1, COTWINBOT_API_URL pointed at it, MONO_IOMAP=all, and an Xvfb display when none is set.
# The launcher relaunches itself from ~/.local/share/COTwinBot/launcher and the first process ends,
# so this waits for that copy before it stops the display and the stand-in.
# Arguments are handed to the launcher (--no-reader, --seed ZIP ENVELOPE), from the folder it was run in.
set -eu
root=$(cd "$(dirname "$0")" && pwd)
command -v mono >/dev/null && command -v Xvfb >/dev/null || { apt-get update && apt-get install -y mono-complete xvfb; }
dotnet build "$root/COTwinBot.sln" -c Release -v quiet -nologo
port=${LICENSE_SERVER_PORT:-8765}
mono "$root/stubs/LicenseServer/bin/Release/net48/LicenseServer.exe" "$port" & pids=$!
if [ -z "${DISPLAY:-}" ]; then
  n=99; while [ -e /tmp/.X11-unix/X$n ] || [ -e /tmp/.X$n-lock ]; do n=$((n + 1)); done
  Xvfb :$n -screen 0 1024x768x24 -nolisten tcp & pids="$pids $!"; export DISPLAY=:$n; sleep 1
fi
trap 'kill $pids 2>/dev/null' EXIT
export COTWINBOT_API_URL=http://127.0.0.1:$port MONO_IOMAP=all
mono "$root/COTwinBot/bin/Release/net48/COTwinBot.exe" "$@"
while pgrep -f 'COTwinBot/launcher/COTwinBot.exe' >/dev/null; do sleep 1; done
