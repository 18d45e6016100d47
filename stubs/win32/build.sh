#!/bin/sh
# Builds the Windows system DLL stand-ins into OUTDIR/lib<name>.so, beside memo_terminal.exe (the
# build takes memo_terminal.exe.config, which points Mono's kernel32.dll here, as the app config).
set -e
out=${1:?usage: build.sh OUTDIR}
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
for c in "$here"/*.c; do
    n=$(basename "$c" .c)
    gcc -shared -fPIC -O2 -Wall -Wno-unused-parameter -o "$out/lib$n.so" "$c" -lutil -lpthread
done

