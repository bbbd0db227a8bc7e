#!/usr/bin/env bash
# Builds everything (out/plugin, out/mcp, the stand-ins) and runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Ralvenor.slnx -nologo -v q
xvfb-run -a mono out/tests/runner/xunit.console.exe out/tests/Ralvenor.Tests.dll -noshadow "$@"
