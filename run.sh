#!/usr/bin/env bash
# Starts the example: ./run.sh BOOK CELL precedents|dependents [MORE_BOOKS...]
# Builds it when needed, then runs it under Mono (in Xvfb when there is no display).
set -e
here=$(cd "$(dirname "$0")" && pwd)
log=$(mktemp)
if ! dotnet build "$here/example/Example.csproj" -c Release -nologo -v q >"$log" 2>&1; then
    cat "$log" >&2
    exit 1
fi
rm -f "$log"
exe="$here/example/bin/Release/net48/Example.exe"
if [ -n "$DISPLAY" ]; then
    exec mono "$exe" "$@"
fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" mono "$exe" "$@"
