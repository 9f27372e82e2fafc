#!/usr/bin/env bash
# Sobe os stand-ins desta maquina (ver README): o PostgreSQL no lugar do Oracle do Consinco, numa pasta
# de dados propria (usuario postgres, senha "consinco", 127.0.0.1:5433), com um banco "consinco" novo e
# stubs/oracle/schema.sql; e o stand-in da Torderex em http://127.0.0.1:5080 e, como o gateway do monitor
# https://gatewaymonitor.example/api/, em https://127.0.0.1:443 (linha no /etc/hosts e certificado autoassinado
# confiado pelo Mono), com os distribuidores de examples/installer e os argumentos dados a este script;
# e o powershell.exe de stubs/ nos caminhos do Windows onde o instalador o procura.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
mkdir -p "$run"
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
pgdata=/var/tmp/tortador-pgdata
export PGHOST=127.0.0.1 PGPORT=5433 PGUSER=postgres PGPASSWORD=consinco

if [ ! -s "$pgdata/PG_VERSION" ]; then
  install -d -o postgres -m 700 "$pgdata"
  echo "$PGPASSWORD" > /tmp/tortador-pgpass && chown postgres /tmp/tortador-pgpass
  su postgres -s /bin/sh -c "$pgbin/initdb -D $pgdata -U postgres --auth=scram-sha-256 --pwfile=/tmp/tortador-pgpass" > "$run/initdb.log"
  rm -f /tmp/tortador-pgpass
fi
if ! "$pgbin/pg_isready" -q; then
  su postgres -s /bin/sh -c "$pgbin/pg_ctl -D $pgdata -l $pgdata/server.log -o '-h 127.0.0.1 -p 5433 -k /tmp' -w start" > /dev/null
fi
# consinco: o banco do servico; consinco_instalacao: vazio, para o instalador; consulta: usuario sem permissoes
psql -q -d postgres -c "DROP DATABASE IF EXISTS consinco WITH (FORCE)" -c "CREATE DATABASE consinco" \
  -c "DROP DATABASE IF EXISTS consinco_instalacao WITH (FORCE)" -c "CREATE DATABASE consinco_instalacao" \
  -c "DO \$\$ BEGIN CREATE ROLE consulta LOGIN PASSWORD 'consulta'; EXCEPTION WHEN duplicate_object THEN NULL; END \$\$"
psql -q -v ON_ERROR_STOP=1 -d consinco -f "$root/stubs/oracle/schema.sql"

cert=/var/tmp/tortador-gateway
if [ ! -f "$cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=gatewaymonitor.example -addext subjectAltName=DNS:gatewaymonitor.example \
    -keyout "$cert.key" -out "$cert.pem" 2> /dev/null
  # o cert-sync nao troca um certificado de mesmo nome que ja confia: sai o antigo antes
  rm -f ~/.config/.mono/new-certs/Trust/"$(openssl x509 -noout -subject_hash -in "$cert.pem")".0
  cert-sync --quiet --user "$cert.pem"
fi
# powershell.exe onde o instalador o procura (sc.exe vai no PATH de quem roda o instalador)
for pasta in System32 SysWOW64; do
  install -D "$root/stubs/powershell.exe" "/Windows/$pasta/WindowsPowerShell/v1.0/powershell.exe"
done
grep -q gatewaymonitor.example /etc/hosts || echo "127.0.0.1 gatewaymonitor.example" >> /etc/hosts

pkill -f torderex-api.dll && sleep 1 || true
dotnet build "$root/stubs/torderex-api" -o "$run/torderex-api" -v q -nologo > "$run/torderex-api-build.log"
ASPNETCORE_Kestrel__Certificates__Default__Path="$cert.pem" ASPNETCORE_Kestrel__Certificates__Default__KeyPath="$cert.key" \
  nohup dotnet "$run/torderex-api/torderex-api.dll" --urls "http://127.0.0.1:5080;https://127.0.0.1:443" \
  --distributors "$root/examples/installer/distribuidores.json" "$@" > "$run/torderex-api.log" 2>&1 &
for _ in $(seq 50); do
  curl -s -o /dev/null http://127.0.0.1:5080/recorded && exit 0
  sleep 0.2
done
echo "stand-in da Torderex nao respondeu: $run/torderex-api.log" >&2
exit 1
