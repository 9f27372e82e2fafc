/*
 * Deletes the item, header and gift rows stored under one order code inside a single transaction,
 * so either all three deletes commit or none does. InserePedido calls it after a failed item or
 * gift insert so that a partly written order does not remain.
 */
using selrolin.service;
using log4net;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System.Reflection;

namespace selrolin.repository{
    class removePedido{

        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
        /// <summary>
        /// Matches idForcaVenda against IDFORCAVENDA in each table. An order code with no rows
        /// deletes nothing and still commits, and a null value matches no rows.
        /// </summary>
        public static async Task RemovePedidoTorderex(OracleConnection connection, string idForcaVenda)
        {
            // The caller must not have a transaction open on this connection, which is why the
            // item and gift inserts roll back before calling here.
            using (OracleTransaction transaction = connection.BeginTransaction())
            {
                try
                {
                    using (OracleCommand innerCommand = connection.CreateCommand())
                    {
                        innerCommand.Transaction = transaction;
                        // Oracle accepts DELETE without FROM, and the alias Z is used only in the
                        // WHERE clause.
                        innerCommand.CommandText = "DELETE " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERSITEM Z WHERE Z.IDFORCAVENDA = :idForcaVenda";
                        innerCommand.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idForcaVenda;
                        await innerCommand.ExecuteNonQueryAsync();

                    }
                    using (OracleCommand innerCommand = connection.CreateCommand())
                    {
                        innerCommand.Transaction = transaction;
                        innerCommand.CommandText = "DELETE " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERS Z WHERE Z.IDFORCAVENDA = :idForcaVenda";
                        innerCommand.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idForcaVenda;
                        await innerCommand.ExecuteNonQueryAsync();
                    }
                    using (OracleCommand innerCommand = connection.CreateCommand())
                    {
                        innerCommand.Transaction = transaction;
                        // Unquoted Oracle names are case-insensitive, so this is the
                        // PRCT_ORDERBRINDES table written by giftTorderex.
                        innerCommand.CommandText = "DELETE " + ConfigHelper.GetApiPrefix() + "prct_orderbrindes Z WHERE Z.IDFORCAVENDA = :idForcaVenda";
                        innerCommand.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idForcaVenda;
                        await innerCommand.ExecuteNonQueryAsync();
                    }

                    // One commit covers all three deletes.
                    transaction.Commit();

                }
                catch (Exception ex)
                {                    
                    await service.Polly.SendLogAsync("pedido: " + (idForcaVenda ?? "0"), ex);
                    logger.Error($"Erro ao executar RemovePedidoTorderex: " + JsonConvert.SerializeObject(ex));

                    // Undoes whichever deletes already ran, so the order's rows stay in place when
                    // the removal fails.
                    transaction.Rollback();
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }

    }
}
