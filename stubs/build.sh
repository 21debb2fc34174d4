#!/usr/bin/env bash
# Builds the launcher and the stand-ins it runs against here: the win32 library, the stand-in
# game and Fabric loader jars that server.py hands out, and the stand-in Abyss client jar that
# goes next to the exe as bundled/abyss-launcher.jar.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/build"
mkdir -p "$out/classes"
gcc -shared -fPIC -O2 -o "$out/libabysswin32.so" "$here/win32/win32.c" -lX11 -lXext -lpthread
javac -d "$out/classes" $(find "$here/game" -name '*.java')
(cd "$out/classes" && jar cf "$out/client.jar" net/minecraft && jar cf "$out/loader.jar" net/fabricmc)
(cd "$here/abyss" && jar cf "$out/abyss-launcher.jar" fabric.mod.json)
dotnet build -nologo -v q "$here/../src/AbyssLauncher.csproj"
mkdir -p "$here/../src/bin/Debug/net48/bundled"
cp "$out/abyss-launcher.jar" "$here/../src/bin/Debug/net48/bundled/"
