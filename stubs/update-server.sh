#!/usr/bin/env bash
# Stand-in for the FairlyPlay update server, which can't be reached from here:
# serves VERSION as FairlyPlay/main/Version.txt and the stand-in launcher as
# FairlyPlay/raw/main/Launcher.zip on 127.0.0.1. Usage: update-server.sh VERSION [PORT]
set -e
[ -n "$1" ] || { echo "usage: $0 VERSION [PORT]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/Launcher" >&2
root=$(mktemp -d)
mkdir -p "$root/FairlyPlay/main" "$root/FairlyPlay/raw/main"
printf '%s' "$1" > "$root/FairlyPlay/main/Version.txt"
(cd "$here/Launcher/bin/Debug/net48" && python3 -m zipfile -c "$root/FairlyPlay/raw/main/Launcher.zip" Launcher.exe)
exec python3 -m http.server "${2:-8000}" --bind 127.0.0.1 --directory "$root"
