# installBDConsinco.ps1 do exemplo, escrito para o stand-in do powershell.exe (stubs/powershell.exe), que o roda com sh.
# Confere a conexao Oracle recebida contra o PostgreSQL que faz o papel do banco (Validation e Privileges) e carrega
# schema.sql (Execute). Os erros saem com o codigo ORA- que o instalador interpreta.
#   -Action Validation|Privileges|Execute -ConectionString 'Data Source=(DESCRIPTION = ...); User ID=usuario; Password=senha'
acao=$2
shift 3
conexao=$(echo "$*" | tr -d "'")
campo() { echo "$conexao" | sed -n "s/.*$1 *= *\([^);]*\).*/\1/p"; }
banco=$(campo SID)$(campo SERVICE_NAME)
export PGHOST=$(campo HOST) PGPORT=$(campo PORT) PGUSER=$(campo 'User ID') PGPASSWORD=$(campo Password) PGOPTIONS='-c client_min_messages=warning'
consulta() { psql -d "$banco" -v ON_ERROR_STOP=1 -qAt "$@"; }

if ! erro=$(consulta -c 'SELECT 1' 2>&1 > /dev/null); then
  case "$erro" in
    *password*|*role*) echo "ORA-01017: invalid username/password; logon denied" >&2 ;;
    *database*) [ -n "$(campo SID)" ] && echo "ORA-12505: TNS:listener does not currently know of SID given in connect descriptor" >&2 \
                                      || echo "ORA-12514: TNS:listener does not currently know of service requested in connect descriptor" >&2 ;;
    *) echo "ORA-12541: TNS:no listener: $erro" >&2 ;;
  esac
  exit 1
fi

case "$acao" in
  Privileges)
    faltam=$(consulta -c "SELECT CASE WHEN has_schema_privilege('public', 'CREATE') THEN '' ELSE '|CREATE_TABLE|CREATE_VIEW|CREATE_PROCEDURE' END")
    if [ -n "$faltam" ]; then
      echo "ORA-20999: $faltam|FIM|" >&2
      exit 1
    fi ;;
  Execute)
    consulta -f schema.sql ;;
esac
