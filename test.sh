#!/usr/bin/env bash
# Builds the library and runs all the tests (Windows Forms under Xvfb, backslash paths through MONO_IOMAP).
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
xvfb-run -a dotnet test tests
