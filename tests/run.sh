#!/usr/bin/env bash
# Installs what the tests run, Node 24 and openclaw from the npm registry, into tests/tools
# (git-ignored) when it is missing, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
if [ ! -x tools/node_modules/.bin/openclaw ] || [ ! -x tools/node_modules/.bin/node ]; then
    (cd tools && npm install --ignore-scripts --omit=peer --no-package-lock --no-audit --no-fund)
fi
dotnet test OpenClawInstaller.Tests
