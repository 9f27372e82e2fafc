#!/usr/bin/env bash
# Comando de testes (README): compila a solucao, sobe os stand-ins e roda os testes do servico (dotnet) e os do
# instalador e das configuracoes (net48, sob o Mono, com MONO_IOMAP=all e o sc.exe de stubs/ no PATH).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build Tortador.slnx -nologo -v q
bash scripts/standins.sh
dotnet test tests/selrolin.Tests --no-build -nologo
# O runner vai para a pasta dos testes e roda sem AppDomain proprio: o BaseDirectory fica o dessa pasta, com a / final
saida=tests/customactions.Tests/bin/Debug/net48
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/* "$saida/"
MONO_IOMAP=all PATH="$root/stubs:$PATH" mono "$saida/xunit.console.exe" "$saida/customactions.Tests.dll" -appdomains denied
