/*
 * Writes order and customer-control state to Oracle through static methods that take a connection
 * the caller has already opened. Four methods open their own transaction, run one UPDATE or MERGE
 * with bound parameters and commit. torderexGift instead runs an anonymous PL/SQL block that loops
 * over recent orders and commits inside the database. Every method reports a failure the same way:
 * it awaits Polly.SendLogAsync for the remote monitor, writes the serialized exception to log4net,
 * rolls back where it owns a transaction, and rethrows so the caller decides what follows.
 */
using System;
using System.Threading.Tasks;
using selrolin.service;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using log4net;

namespace selrolin.repository;
using Polly = selrolin.service.Polly;

class atualizaPedido
{
    /// <summary>
    /// One log4net logger is shared by all methods and named after this class through reflection on
    /// the declaring type.
    /// </summary>
    private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Sets the status and its timestamp on every PRCT_ORDERS row whose Idforcavenda matches. The
    /// timestamp is the database's sysdate, not the caller's clock. An id that matches no row is
    /// not treated as an error, so the method commits an empty update.
    /// </summary>
    public static async Task AtualizaPedidoTorderex(OracleConnection connection, string idForcaVenda,
        string statusPedido, string origem)
    {
        // BeginTransaction needs the connection to be open already, and the method never opens or
        // closes it.
        using (
            OracleTransaction transaction =
                connection.BeginTransaction()) // iniciar uma transação para criar um contexto para o processo 
        {
            try
            {
                // Only the exact, case-sensitive value "VENDA" selects the sale columns, and any
                // other origem, null included, updates the BR pair. For example, "venda" writes
                // SITUACAO_PEDIDOBR and DATA_SITUACAOBR. Column names are spliced into the SQL
                // text because Oracle bind variables can carry values but not identifiers, so they
                // come from this fixed two-way choice.
                string campoUpdate = origem == "VENDA" ? "SITUACAO_PEDIDO" : "SITUACAO_PEDIDOBR";
                string campoUpdateData = origem == "VENDA" ? "DATA_SITUACAO" : "DATA_SITUACAOBR";

                // Criar um novo comando dentro da transação
                using (OracleCommand innerCommand = connection.CreateCommand())
                {
                    innerCommand.Transaction = transaction;
                        innerCommand.CommandText =
                            $"UPDATE  {ConfigHelper.GetApiPrefix()}PRCT_ORDERS S " +
                            $"SET S.{campoUpdate} = :statusPedido, S.{campoUpdateData} = sysdate " +
                            $"WHERE S.Idforcavenda = :idForcaVenda";

                    // ODP.NET binds parameters by position unless BindByName is set, so these Add
                    // calls must stay in the order the placeholders appear in the SQL:
                    // statusPedido first, then idForcaVenda.
                    innerCommand.Parameters.Add("statusPedido", OracleDbType.Varchar2).Value = statusPedido;

                    innerCommand.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idForcaVenda;

                    await innerCommand.ExecuteNonQueryAsync();
                }

                // Commit is reached only after the update has returned, and any exception skips it
                // and goes to the catch.
                transaction.Commit(); // Confirmar
            }
            catch (Exception ex)
            {
                // A null id is reported as "0" so the message still builds. The remote send is
                // awaited before the local log and the rollback, so both wait on that HTTP round
                // trip.
                await Polly.SendLogAsync("pedido: " + (idForcaVenda ?? "0"), ex);
                logger.Error("Erro ao executar AtualizaPedidoTorderex: " + JsonConvert.SerializeObject(ex));
                transaction.Rollback(); // reverter transação em caso de erro
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw; // Relança a exceção para tratar fora da classe
            }
        }
    }


    /// <summary>
    /// Sets AUTORIZADO = 'S' on each order that has at least one item with status, estoqueok and
    /// precook all 'S', and no item with estoqueok or precook equal to 'N'. For example, items
    /// (S,S,S) and (S,S,N) exclude the order, while items (S,S,S) and (N,S,S) include it, because
    /// item status is checked only by the IN subquery. A null flag counts neither as 'S' nor as
    /// 'N'. The statement takes no parameters and covers the whole table at once.
    /// </summary>
    public static async Task MarcaStatusPedidoTorderexOk(OracleConnection connection)
    {
        using (OracleTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                // Criar um novo comando dentro da transação
                using (OracleCommand innerCommand = connection.CreateCommand())
                {
                    innerCommand.Transaction = transaction;
                    innerCommand.CommandText =
                        $"UPDATE "+ConfigHelper.GetApiPrefix()+"PRCT_ORDERS S SET " +
                        "S.AUTORIZADO = 'S' WHERE S.IDFORCAVENDA IN (select DISTINCT(X.IDFORCAVENDA) " +
                        $"from "+ConfigHelper.GetApiPrefix()+"PRCT_ORDERSITEM x where x.status = 'S' " +
                        "and x.estoqueok = 'S' And x.precook = 'S' " +
                        $"AND NOT EXISTS (SELECT 1 FROM "+ConfigHelper.GetApiPrefix()+"PRCT_ORDERSITEM Z " +
                        "WHERE Z.IDFORCAVENDA = X.IDFORCAVENDA " +
                        "AND (Z.ESTOQUEOK = 'N' OR Z.PRECOOK = 'N')))";

                    await innerCommand.ExecuteNonQueryAsync();
                }

                transaction.Commit(); // Confirmar
            }
            catch (Exception ex)
            {
                await Polly.SendLogAsync("erro MarcaStatusPedidoTorderexOk", ex);
                logger.Error("Erro ao executar a proc torderexGift MarcaStatusPedidoTorderexOk: " +
                             JsonConvert.SerializeObject(ex));
                transaction.Rollback(); // reverter transação em caso de erro
                throw; // Relança a exceção para tratar fora da classe
            }
        }
    }

    /// <summary>
    /// Runs one PL/SQL block. For each sales order included since two days before today's midnight
    /// (trunc(sysdate)-2), it checks that the order's PRCT_ORDERS row has no gift order number and
    /// that the order has prct_orderbrindes rows, then calls PRCP_CRIAPEDIDOBRINDE. Because COMMIT
    /// sits inside the loop, each order's result is kept even if a later iteration fails. No .NET
    /// transaction is opened, and ExecuteNonQuery runs synchronously until the whole loop ends.
    /// </summary>
    public static async Task torderexGift(OracleConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            try
            {
                command.CommandText =
                    $"Begin" +
                    $"  For t In (  select x.nropedvenda" +
                    $"                   from  {ConfigHelper.GetApiPrefix()}view_mad_pedvenda x" +
                    $"                   where x.dtainclusao>= trunc(sysdate)-2" +
                    $"                  and exists (select 1 from  {ConfigHelper.GetApiPrefix()}PRCT_ORDERS y where x.pedidoid = y.idforcavenda and y.nro_pedvendabrinde is null)" +
                    $"                  and exists (select 1 from  {ConfigHelper.GetApiPrefix()}prct_orderbrindes z where z.idforcavenda = x.pedidoid )" +
                    $"            )" +
                    $"  Loop" +
                    $"    Begin" +
                    $"          {ConfigHelper.GetApiPrefix()}PRCP_CRIAPEDIDOBRINDE(t.nropedvenda);" +
                    $"    end;" +
                    $"    COMMIT;" +
                    $"  end loop;" +
                    $"  END;";

                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // There is no rollback here, so commits already made inside the block stay in
                // place.
                await Polly.SendLogAsync("erro torderexGift", ex);
                logger.Error("Erro ao executar a proc torderexGift: " + JsonConvert.SerializeObject(ex));

                throw; // Relança a exceção para tratar fora da classe
            }
        }
    }
    
    /// <summary>
    /// Follows the same pattern as AtualizaPedidoTorderex, but against prct_orders_canais keyed by
    /// nro_pedvenda, and it always writes situacao_pedido and data_situacao.
    /// </summary>
    public static async Task MarcaStatusPedidoCanais(OracleConnection connection, string status, string idPedido)
    {
        using (OracleTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                // Criar um novo comando dentro da transação
                using (OracleCommand innerCommand = connection.CreateCommand())
                {
                    innerCommand.Transaction = transaction;
                    innerCommand.CommandText =
                        $"UPDATE  {ConfigHelper.GetApiPrefix()}prct_orders_canais S " +
                        $"SET        S.situacao_pedido = :status, S.data_situacao = sysdate " +
                        $"WHERE S.nro_pedvenda = :idPedido";

                    // The parameters are added in placeholder order, status then idPedido, to
                    // match positional binding.
                    innerCommand.Parameters.Add("status", OracleDbType.Varchar2).Value = status;

                    innerCommand.Parameters.Add("idPedido", OracleDbType.Varchar2).Value = idPedido;

                    await innerCommand.ExecuteNonQueryAsync();
                }

                transaction.Commit(); // Confirmar
            }
            catch (Exception ex)
            {
                await Polly.SendLogAsync("pedido: " + (idPedido ?? "0"), ex);
                logger.Error("Erro ao executar a proc torderexGift MarcaStatusPedidoCanais: " +
                             JsonConvert.SerializeObject(ex));
                transaction.Rollback(); // reverter transação em caso de erro
                throw; // Relança a exceção para tratar fora da classe
            }
        }
    }

    //gravar na tabela, para depois persistir os dados da view
    public static async Task AtualizaListaControleCliente(OracleConnection connection, string codInterno)
    {
        // The MERGE reads the PRCV_CLIENTE rows for codInterno. It inserts a PRC_ENVIOCLIENTE row
        // stamped with sysdate, or, if a row already exists, sets data_envio to sysdate only when
        // it differs from dta_alteracao, or from dta_inclusao when dta_alteracao is null. If the
        // view has no row for codInterno, nothing changes. A null on either side of != makes the
        // test unknown, so that row is left as it is.
        using (OracleTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                using (OracleCommand innerCommand = connection.CreateCommand())
                {
                    innerCommand.Transaction = transaction;
                    // Example: an existing data_envio T1, with source dta_alteracao null and
                    // dta_inclusao T2 different from T1, is updated to sysdate. If dta_alteracao
                    // equals T1, nothing changes.
                    innerCommand.CommandText =
                        $"merge into  {ConfigHelper.GetApiPrefix()}PRC_ENVIOCLIENTE a   " +
                        $"  using ( select t.* from  {ConfigHelper.GetApiPrefix()}PRCV_CLIENTE t where t.COD_INTERNO = :codInterno    ) b on ( a.cod_interno = b.COD_INTERNO )     " +
                        $"      when matched then update set  a.data_envio = sysdate" +
                        $" where a.data_envio != nvl(b.dta_alteracao,b.dta_inclusao)" +
                        $" when not matched then insert ( cod_interno, data_envio)" +
                        $" values  (b.cod_interno, sysdate)";
                    
                    innerCommand.Parameters.Add("codInterno", OracleDbType.Varchar2).Value = codInterno;

                    await innerCommand.ExecuteNonQueryAsync();
                }

                transaction.Commit(); // Confirmar
            }
            catch (Exception ex)
            {
                // The label says pedido but carries the customer code, and a null code becomes
                // "0".
                await Polly.SendLogAsync("pedido: " + (codInterno ?? "0"), ex);
                logger.Error("Erro ao executar a proc torderexGift AtualizaListaControleCliente: " +
                             JsonConvert.SerializeObject(ex));
                transaction.Rollback(); // reverter transação em caso de erro
                throw; // Relança a exceção para tratar fora da classe
            }
        }
    }
}
