#!/usr/bin/env bash
# Comando de inicio do servico (README): sobe os stand-ins com o exemplo de examples/service (um pedido na
# fila da Torderex e linhas do ERP) e roda o selrolin contra eles, com o log no console; Ctrl+C para.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/scripts/standins.sh" --orders "$root/examples/service/pedidos.json"
PGPASSWORD=consinco psql -q -h 127.0.0.1 -p 5433 -U postgres -d consinco -f "$root/examples/service/erp.sql"
out="$root/.run/selrolin"
dotnet build "$root/selrolin" -o "$out" -v q -nologo > /dev/null
# a cada inicio, a configuracao com os segredos puros, que o servico criptografa na primeira leitura
cp "$root/selrolin/appsettings.json" "$out/"
# EncryptedSettings guarda cripto.key e cripto.iv em BaseDirectory + @"..\": fora do Windows, uma pasta com esse nome
mkdir -p "$out/..\\"
tail -n0 -f "$root/.run/torderex-api.log" &
trap 'kill $!' EXIT
cd "$out"
dotnet selrolin.dll
