#!/usr/bin/env bash
# Builds the whole program and runs every test under Mono (and Xvfb, for Windows Forms).
# Installs what a new machine lacks: mono-complete and xvfb from Debian's packages.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth
fi
dotnet build Backend.slnx
MONO_IOMAP=all xvfb-run -a dotnet test Backend.slnx --no-build
