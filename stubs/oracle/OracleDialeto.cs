// Parte do stand-in do Oracle (ver OracleClient.cs): traduz o dialeto Oracle das instrucoes do
// selrolin para PostgreSQL. nvl e trunc(data) sao funcoes do schema.sql.
using System.Text.RegularExpressions;

namespace Oracle.ManagedDataAccess.Client
{
    internal static class OracleDialeto
    {
        private const RegexOptions Opcoes = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string ParaPostgres(string sql)
        {
            sql = Regex.Replace(sql, @"\bsysdate\b", "LOCALTIMESTAMP", Opcoes);
            sql = Regex.Replace(sql, @"\bTO_DATE\(", "to_timestamp(", Opcoes);
            // DELETE tabela alias (sem FROM)
            sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)", "DELETE FROM ", Opcoes);
            // SET alias.coluna = : o PostgreSQL nao aceita o alias no SET
            var update = Regex.Match(sql, @"^\s*(?:UPDATE|MERGE\s+INTO)\s+\S+\s+(\w+)\s", Opcoes);
            if (update.Success)
                sql = Regex.Replace(sql, @"\bSET\b.*", set => Regex.Replace(set.Value, @"\b" + update.Groups[1].Value + @"\.(?=\w+\s*=)", "", Opcoes), Opcoes);
            // MERGE ... WHEN MATCHED THEN UPDATE SET ... WHERE cond -> WHEN MATCHED AND cond THEN UPDATE SET ...
            sql = Regex.Replace(sql, @"when\s+matched\s+then\s+update\s+set\s+(.*?)\s+where\s+(.*?)\s+when\s+not\s+matched", "WHEN MATCHED AND $2 THEN UPDATE SET $1 WHEN NOT MATCHED", Opcoes);
            // Blocos anonimos: BEGIN proc(:a, :b); END;  ->  CALL proc(:a, :b)
            var chamada = Regex.Match(sql, @"^\s*BEGIN\s+([\w.]+\s*\(.*\))\s*;\s*END\s*;\s*$", Opcoes);
            if (chamada.Success)
                return "CALL " + chamada.Groups[1].Value;
            if (Regex.IsMatch(sql, @"^\s*BEGIN\b", Opcoes))
            {
                // Bloco com FOR ... IN (select) LOOP: as variaveis do laco viram record, e as chamadas CALL
                string declaracoes = string.Concat(Regex.Matches(sql, @"\bFor\s+(\w+)\s+In\b", Opcoes).Select(m => m.Groups[1].Value + " record; "));
                sql = Regex.Replace(sql, @"\bBegin(\s+)(?!For\b)([\w.]+\s*\()", "BEGIN$1CALL $2", Opcoes);
                return "DO $$ DECLARE " + declaracoes + sql + " $$";
            }
            return sql;
        }
    }
}
