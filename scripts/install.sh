#!/usr/bin/env bash
# Comandos do instalador (README): monta em .run/instalacao uma pasta de instalacao a partir de examples/installer e roda
# nela, sob o Mono, as acoes personalizadas como o Windows Installer faria (o exemplo de examples/installer faz esse papel).
#   bash scripts/install.sh [install [CHAVE]]   (chave padrao DIST001, que o stand-in do gateway conhece)
#   bash scripts/install.sh uninstall
#   bash scripts/install.sh settings [conexao chaveGateway chaveMonitor [schema urlGateway urlMonitor]]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
inst="$root/.run/instalacao"
exemplo="$root/examples/installer"
export MONO_IOMAP=all PATH="$root/stubs:$PATH"

case "${1:-install}" in
  install)
    bash "$root/scripts/standins.sh"
    dotnet build "$exemplo" -v q -nologo > /dev/null
    rm -rf "$inst"
    cp -r "$exemplo/instalacao" "$inst"
    mkdir -p "$inst/customactions"
    cp "$exemplo"/bin/Debug/net48/*.{exe,dll} "$inst/customactions/"
    # Database() roda o script com WorkingDirectory = directory + @"customactions\", que o Mono nao traduz
    ln -s customactions "$inst/customactions\\"
    python3 -m zipfile -c "$inst/customactions/Service.zip" "$exemplo/Service/appsettings.json"
    python3 -m zipfile -c "$inst/customactions/database.zip" "$exemplo/database/installBDConsinco.ps1" "$root/stubs/oracle/schema.sql"
    cd "$inst/customactions"
    mono instalador-exemplo.exe install targetdir="$inst/" distributorkey="${2-DIST001}" typesid=1 dbhost=127.0.0.1 dbport=5433 \
      dbsid=consinco_instalacao dbuser=postgres dbpwd=consinco dbschema=CONSINCO ;;
  uninstall)
    cd "$inst/customactions"
    mono instalador-exemplo.exe uninstall targetdir="$inst/" ;;
  settings)
    mkdir -p "$inst/MonitorSettings"
    cp "$exemplo"/bin/Debug/net48/*.{exe,dll} "$inst/MonitorSettings/"
    cd "$inst/MonitorSettings"
    mono instalador-exemplo.exe "$@" ;;
esac
