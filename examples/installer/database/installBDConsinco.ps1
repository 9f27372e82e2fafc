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
    # As permissoes que faltam, na lista |...|FIM| do ORA-20999 que o instalador le
    faltam=$(consulta -c "SELECT string_agg(falta, '|') FROM (
        SELECT unnest(array['CREATE_TABLE', 'CREATE_VIEW', 'CREATE_PROCEDURE']) AS falta WHERE NOT has_schema_privilege('public', 'CREATE')
        UNION ALL SELECT 'SYNONYM_' || upper(relname) FROM pg_class WHERE relname LIKE 'prcv%' AND NOT has_table_privilege(oid, 'SELECT')
        UNION ALL SELECT p || '_' || upper(relname) FROM pg_class, unnest(array['INSERT', 'UPDATE', 'DELETE']) p
                  WHERE relname LIKE 'prct%' AND relkind = 'r' AND NOT has_table_privilege(oid, p)
        UNION ALL SELECT 'EXECUTE_' || upper(proname) FROM pg_proc WHERE proname LIKE 'prcp%' AND NOT has_function_privilege(oid, 'EXECUTE')) f")
    if [ -n "$faltam" ]; then
      echo "ORA-20999: |$faltam|FIM|" >&2
      exit 1
    fi ;;
  Execute)
    consulta -f schema.sql ;;
esac
