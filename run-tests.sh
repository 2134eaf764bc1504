#!/usr/bin/env bash
# Builds every part into bin/ and runs the xunit tests under mono (the net48 console runner).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build DorleRa.sln -nologo -v q -clp:ErrorsOnly
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
status=0
# The Windows Forms tests need a display: without one, the runner gets a virtual one from xvfb-run.
display=()
if [ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null; then display=(xvfb-run -a); fi
${display[@]+"${display[@]}"} mono "$runner" bin/Tests.dll -parallel none -noshadow "$@" | tee "$log" || status=$?
# The plain closing line: N passed, N failed.
awk -F'[:,]' '/Total:/ { t=$2+0; e=$4+0; f=$6+0; s=$8+0; printf "Tests: %d passed, %d failed\n", t-e-f-s, f+e }' "$log"
rm -f "$log"
exit $status
