#!/usr/bin/env bash
# Builds everything (out/plugin, out/mcp, the stand-ins) and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Ralvenor.slnx -nologo -v q
# -noappdomain: Mono 6.8 can hang for good unloading the tests' domain when its timer thread is aborted mid-sort.
# -noreset: by default Xvfb resets when its last client leaves, and a window opened meanwhile finds no display.
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono out/tests/runner/xunit.console.exe out/tests/Ralvenor.Tests.dll -noshadow -noappdomain "$@" | tee out/tests/run.log
# The runner's summary as one plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' out/tests/run.log |
    { read -r total errors failed skipped; echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"; }
