#!/usr/bin/env bash
# Sets up what the Gestionnaire needs on Linux (Mono, Xvfb, PowerShell 7), builds it, puts stubs/ first on PATH
# and runs its command line there, under xvfb-run when there is no screen.
#   stubs/run.sh dotnet test tests/Gestion.Tests
#   stubs/run.sh mono src/gestion/bin/Debug/net48/Gestion.exe -Racine stubs/worker
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
cd "$stubs/.."
need=""
for p in mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil xvfb xauth; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q $need
fi
[ -x "$stubs/pwsh/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$stubs/pwsh"
# Mono looks up the literal name WindowsPowerShell\v1.0\powershell.exe on PATH, then runs it with slashes.
ln -sf "WindowsPowerShell/v1.0/powershell.exe" "$stubs/WindowsPowerShell\\v1.0\\powershell.exe"
dotnet build src/gestion -nologo -v q
export PATH="$stubs:$PATH"
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "$@"; fi
exec "$@"
