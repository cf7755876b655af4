#!/bin/bash
# Stand-in for the product's installer: builds Unpack64 and the stand-ins of stubs/, lays out
# DIR/install/ (Unpack64.exe, its .config and the 12 packages) and DIR/components/, then starts
# `Unpack64.exe install` there the way the installer does, and exits with its exit code.
# Usage: stubs/setup.sh DIR
set -e
mkdir -p "$1/install" "$1/components"
dir=$(cd "$1" && pwd)
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -nologo -v q
dotnet build "$root/stubs/CursorNodeExt" -nologo -v q
mkdir -p "$root/stubs/bin"
gcc -shared -fPIC -o "$root/stubs/bin/Interface.2" "$root/stubs/Interface.2.c"
out=$root/src/bin/Debug/net48
cp "$out/Unpack64.exe" "$out/Unpack64.exe.config" "$dir/install/"

# Each package is packed with Unpack64's own PACKAGE TARGET command, which undoes itself.
pack() { mono "$out/Unpack64.exe" "$1" "$dir/install/$2.pkg"; }
pack "$root/stubs/CursorNodeExt/bin/Debug/net48/CursorNodeExt.exe" CursorNodeExt
pack "$root/stubs/bin/Interface.2" Interface2
for name in CursorNodeExt2 Interface1 Interface3 Interface4 Interface5 Interface6 CursorNode Starter CursorNode64 Starter64; do
    pack "$out/Unpack64.exe" $name
done

MONO_IOMAP=all exec mono "$dir/install/Unpack64.exe" install
