#!/usr/bin/env bash
# Stand-in for the product's Windows installer: lays ROOT out as an install that
# src/GarteTia.cs accepts. Usage: stubs/install.sh ROOT
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 ROOT" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
src="$here/../src"
exe="$src/bin/Debug/net48/GarteTia.exe"
# Builds only when a source is newer than the last build, so that installs run one after
# another share a single build.
if [ ! -f "$exe" ] || [ -n "$(find "$src" -maxdepth 1 -type f -newer "$exe")" ]; then
  dotnet build "$src/GarteTia.csproj" >&2
fi
root=$(realpath -ms "$1")
scripts="$root/runtime/app/node_modules/@melnomex/windows-installer/dist/src"
mkdir -p "$root/bin" "$root/config" "$root/state" "$root/runtime/node" "$scripts"
cp "$exe" "$root/bin/"
ln -sfn "$(command -v node)" "$root/runtime/node/node.exe"
cp "$here/browser-native-pairing-cli.js" "$here/browser-native-connection-cli.js" "$scripts/"
printf '[layout]\ninstallRoot=%s\nconfigRoot=%s\nstateRoot=%s\n' "$root" "$root/config" "$root/state" > "$root/setup-layout.ini"
printf '{"schemaVersion":1,"installRoot":"%s","configRoot":"%s","stateRoot":"%s"}\n' "$root" "$root/config" "$root/state" > "$root/config/setup-owner.json"
