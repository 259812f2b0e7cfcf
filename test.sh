#!/usr/bin/env bash
# Builds and runs every test: installs what is missing with apt-get, then runs the xunit tests
# under Mono (in Xvfb when there is no display), one after another. Ends with "N passed, N failed".
set -u
here=$(cd "$(dirname "$0")" && pwd)

if ! command -v dotnet >/dev/null; then
    echo "The .NET SDK (dotnet) is needed and is not on this machine." >&2
    exit 1
fi
missing=()
for package in mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth gcc; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    sudo=""
    [ "$(id -u)" -eq 0 ] || sudo=sudo
    $sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}" || exit 1
fi

run=(dotnet test "$here/tests/Trace.Tests.csproj" --nologo)
if [ -z "${DISPLAY:-}" ]; then
    run=(xvfb-run -a -s "-screen 0 1280x1024x24" "${run[@]}")
fi
log=$(mktemp)
"${run[@]}" 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
summary=$(grep -E 'Total: +[0-9]+' "$log" | tail -n 1)
rm -f "$log"
passed=$(echo "$summary" | grep -oE 'Passed: +[0-9]+' | grep -oE '[0-9]+')
failed=$(echo "$summary" | grep -oE 'Failed: +[0-9]+' | grep -oE '[0-9]+')
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"
