#!/bin/sh
# Builds the launcher into out/ and the chess website stand-in into out/app/, then runs the
# launcher with stubs/ first on PATH (java.exe and the browser stand-in).
set -e
cd "$(dirname "$0")"
dotnet build src -o out
sh stubs/build-jar.sh out/app
PATH="$PWD/stubs:$PATH" dotnet out/ChessWebsiteLauncher.dll
