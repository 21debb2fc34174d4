#!/usr/bin/env bash
# The README start command: builds the launcher and the stand-ins, starts stubs/server.py and
# runs the launcher under Mono, pointed at the server (ABYSS_MIRROR), with the win32 stand-in
# (mono --config) and the xdg-open stand-in on PATH. Without a display it runs in xvfb-run.
# Arguments go to the launcher (--screenshot FILE, --icon FILE, --logo FILE [SIZE], --bench).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if [ -z "${ABYSS_BUILT:-}" ]; then "$here/build.sh"; export ABYSS_BUILT=1; fi
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1400x900x24" "$0" "$@"; fi

log=$(mktemp)
python3 "$here/server.py" > "$log" &
server=$!
trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 50); do grep -q listening "$log" && break; sleep 0.1; done
export ABYSS_MIRROR=$(sed -n 's/^listening on //p' "$log")
echo "stand-in server at $ABYSS_MIRROR"
export PATH="$here/bin:$PATH" LD_LIBRARY_PATH="$here/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mono --config "$here/win32/abyss-mono.config" "$here/../src/bin/Debug/net48/AbyssLauncher.exe" "$@"
