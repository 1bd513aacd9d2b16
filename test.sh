#!/usr/bin/env bash
# Builds everything and runs the tests: installs Mono from Debian's packages when it is missing
# (the net48 tests and DownloadTool run under it), then runs dotnet test on the solution.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v cert-sync >/dev/null; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y mono-devel ca-certificates-mono
fi
dotnet test Programs.sln
