#!/usr/bin/env bash
# The README test command: builds the launcher and the stand-ins, then runs every test under
# Mono in xvfb-run, with the win32 stand-in and a temporary launcher folder (on Mono the
# ApplicationData folder is $XDG_CONFIG_HOME), so no test touches the real user's files.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
"$here/stubs/build.sh"
home=$(mktemp -d)
trap 'rm -rf "$home"' EXIT
export XDG_CONFIG_HOME="$home" MONO_CONFIG="$here/stubs/win32/abyss-mono.config" \
       LD_LIBRARY_PATH="$here/stubs/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
       PATH="$here/stubs/bin:$PATH" ABYSS_OPEN_LOG="$home/xdg-open.log"
xvfb-run -a -s "-screen 0 1400x900x24" dotnet test "$here/tests/AbyssLauncher.Tests" "$@"
