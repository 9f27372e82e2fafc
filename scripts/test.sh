#!/usr/bin/env bash
# Comando de testes (README): compila a solucao, sobe os stand-ins e roda os testes.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build Tortador.slnx -nologo -v q
bash scripts/standins.sh
dotnet test tests/selrolin.Tests --no-build -nologo
