#!/bin/sh
# Builds the chess website stand-in (ChessSite.java) into <dir>/Chess-1.0-SNAPSHOT.jar, the name
# the launcher looks for. Usage: sh stubs/build-jar.sh <dir>
set -e
classes=$(mktemp -d)
javac -d "$classes" "$(dirname "$0")/ChessSite.java"
mkdir -p "$1"
jar --create --file "$1/Chess-1.0-SNAPSHOT.jar" --main-class ChessSite -C "$classes" .
rm -rf "$classes"
