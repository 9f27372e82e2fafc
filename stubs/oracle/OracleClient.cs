// Stand-in do Oracle.ManagedDataAccess.Client (ODP.NET) para fora do Windows: so os membros que o
// selrolin chama, passando tudo ao PostgreSQL pelo Npgsql. Guarda o que o codigo espera do Oracle:
// leitores lidos por inteiro (outros comandos correm com um leitor aberto), parametros enviados como
// texto que o banco converte, string vazia = NULL, e o dialeto Oracle traduzido em OracleDialeto.
using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Varchar2 }

    public class OracleException : DbException
    {
        public OracleException(int number, string message, Exception inner) : base(message, inner) { Number = number; }
        public int Number { get; }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Npgsql;
        public OracleConnection(string connectionString) { Npgsql = new NpgsqlConnection(connectionString); }
        public void Open() => OracleCommand.Traduz(() => { Npgsql.Open(); return 0; });
        public void Close() => Npgsql.Close();
        public OracleCommand CreateCommand() => new OracleCommand(this);
        public OracleTransaction BeginTransaction() => new OracleTransaction(Npgsql.BeginTransaction());
        public void Dispose() => Npgsql.Dispose();
    }

    public class OracleTransaction : IDisposable
    {
        private readonly NpgsqlTransaction transaction;
        internal OracleTransaction(NpgsqlTransaction transaction) { this.transaction = transaction; }
        public void Commit() => transaction.Commit();
        public void Rollback() => transaction.Rollback();
        public void Dispose() => transaction.Dispose();
    }

    public class OracleParameter
    {
        public object Value { get; set; }
    }

    public class OracleParameterCollection
    {
        internal readonly List<KeyValuePair<string, OracleParameter>> Itens = new();
        public OracleParameter Add(string name, OracleDbType type)
        {
            var parametro = new OracleParameter();
            Itens.Add(new(name, parametro));
            return parametro;
        }
    }

    public class OracleCommand : IDisposable
    {
        private readonly OracleConnection connection;
        internal OracleCommand(OracleConnection connection) { this.connection = connection; }
        public string CommandText { get; set; }
        public OracleTransaction Transaction { get; set; }
        public OracleParameterCollection Parameters { get; } = new();

        public int ExecuteNonQuery() => Traduz(() => Cria().ExecuteNonQuery());

        // Termina antes de voltar: os comandos de uma conexao correm um de cada vez
        public Task<int> ExecuteNonQueryAsync() => Task.FromResult(ExecuteNonQuery());

        /// <summary>
        /// In this stub every row is read into memory before the method returns, unlike ODP.NET,
        /// whose reader fetches rows from the open cursor as Read advances.
        /// </summary>
        public OracleDataReader ExecuteReader() => Traduz(() =>
        {
            using var reader = Cria().ExecuteReader();
            var linhas = new List<object[]>();
            while (reader.Read())
            {
                var linha = new object[reader.FieldCount];
                reader.GetValues(linha);
                linhas.Add(linha);
            }
            return new OracleDataReader(linhas);
        });

        /// <summary>
        /// Empty in this stub, whereas ODP.NET's OracleCommand.Dispose releases the command's
        /// resources.
        /// </summary>
        public void Dispose() { }

        private NpgsqlCommand Cria()
        {
            var command = new NpgsqlCommand(OracleDialeto.ParaPostgres(CommandText), connection.Npgsql);
            foreach (var (nome, parametro) in Parameters.Itens)
            {
                string texto = Convert.ToString(parametro.Value, CultureInfo.InvariantCulture);
                command.Parameters.Add(new NpgsqlParameter(nome, NpgsqlDbType.Unknown) { Value = string.IsNullOrEmpty(texto) ? DBNull.Value : texto });
            }
            return command;
        }

        // Erros do banco chegam como OracleException, com o SQLSTATE na mensagem
        internal static T Traduz<T>(Func<T> acao)
        {
            // In this stub database errors surface with Number 0, whereas ODP.NET sets
            // OracleException.Number to the Oracle error code.
            try { return acao(); }
            catch (PostgresException ex) { throw new OracleException(0, ex.SqlState + ": " + ex.MessageText, ex); }
        }
    }

    public class OracleDataReader : IDisposable
    {
        private readonly List<object[]> linhas;
        private int atual = -1;
        internal OracleDataReader(List<object[]> linhas) { this.linhas = linhas; }
        public bool Read() => ++atual < linhas.Count;
        public bool IsDBNull(int i) => linhas[atual][i] is DBNull;
        public string GetString(int i) => Convert.ToString(linhas[atual][i], CultureInfo.InvariantCulture);
        public decimal GetDecimal(int i) => Convert.ToDecimal(linhas[atual][i], CultureInfo.InvariantCulture);
        public int GetInt32(int i) => Convert.ToInt32(linhas[atual][i], CultureInfo.InvariantCulture);
        public long GetInt64(int i) => Convert.ToInt64(linhas[atual][i], CultureInfo.InvariantCulture);
        public void Dispose() { }
    }
}
