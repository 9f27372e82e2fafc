/*
 * Writes orders from an API response into Oracle staging tables whose names carry a configured
 * prefix. Each order header goes into PRCT_ORDERS, then its items into PRCT_ORDERSITEM and its
 * gifts into PRCT_ORDERBRINDES, linked by the creator system order code and by the numpedrca value
 * taken from the order's additional information. Each insert runs and commits in its own
 * transaction on the caller's connection, so a header is committed before any of its items is
 * written. If an item or gift insert fails, removePedido.RemovePedidoTorderex deletes the rows
 * already written for that order code. Every failure is sent through Polly.SendLogAsync, logged as
 * JSON and rethrown.
 */
using System.Reflection;
using System.Globalization;
using selrolin.model;
using selrolin.service;
using Oracle.ManagedDataAccess.Client;
using Newtonsoft.Json;
using log4net;

namespace selrolin.repository{
    /// <summary>
    /// Holds no state except the logger, and every method begins a transaction on the connection it
    /// is given, so that connection must already be open.
    /// </summary>
    public static class InserePedido{
        
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
        /// <summary>
        /// Handles the orders one after another, and for each order writes the header, then the
        /// items, then the gifts. The header comes first because OrdersTorderex returns the
        /// numpedrca value that item and gift rows are stored under. The first failure stops the
        /// loop, and orders finished before it stay committed.
        /// </summary>
        public static async Task ExecuteInsertPedidoTorderex(OracleConnection connection, RootResponse rootResponse)
        {
            using (OracleCommand command = connection.CreateCommand())
            {
                // Stays null until the loop reaches an order, and the catch then reports "0".
                string ultimoIdForcaVenda = null;
                try
                {
                    command.CommandText = "SELECT * FROM " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERS"; 

                    using OracleDataReader reader = command.ExecuteReader();

                    foreach (OrderResponse order in rootResponse.Orders)
                    {
                        // Set before any insert so that a failure in the header, an item or a gift
                        // is reported under this order's code.
                        ultimoIdForcaVenda = order.CreatorSystemOrderCode;

                        // Holds the numeropedidorca value from the additional information, or ""
                        // when that key is absent.
                        string numPedRca = await OrdersTorderex(connection, order);

                        foreach (ItemResponse item in order.Items)
                        {
                            // Passing the order code lets ItemsTorderex delete the whole order if
                            // this item fails.
                            await ItemsTorderex(connection, numPedRca, item, order.CreatorSystemOrderCode);
                        }                        

                        foreach (GiftResponse gift in order.Gifts)
                        {
                            await giftTorderex(connection, numPedRca, gift, order.CreatorSystemOrderCode);
                        }                        
                    }
                }
                catch (Exception ex)
                {                   
                    // For an order code "ABC" the report is tagged "pedido: ABC".
                    await service.Polly.SendLogAsync("pedido: " + (ultimoIdForcaVenda ?? "0"), ex);
                    logger.Error($"Erro ao executar a consulta ExecuteInsertPedidoTorderex: " + JsonConvert.SerializeObject(ex));
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }

        /// <summary>
        /// Runs the same header, items and gifts sequence for a single order. Unlike
        /// ExecuteInsertPedidoTorderex, its error report carries a fixed label and not the order
        /// code.
        /// </summary>
        public static async Task ExecuteReprocessaPedidoTorderex(OracleConnection connection, OrderResponse orderResponse)
        {
            using (OracleCommand command = connection.CreateCommand())
            {
                try
                {
                    string numPedRca = await OrdersTorderex(connection, orderResponse);
                    foreach (ItemResponse item in orderResponse.Items)
                    {
                        await ItemsTorderex(connection, numPedRca, item, orderResponse.CreatorSystemOrderCode);
                    }
                    foreach (GiftResponse gift in orderResponse.Gifts)
                    {
                        await giftTorderex(connection, numPedRca, gift, orderResponse.CreatorSystemOrderCode);
                    }  

                }
                catch (Exception ex)
                {                    
                    await service.Polly.SendLogAsync("erro ExecuteReprocessaPedidoTorderex", ex);
                    logger.Error($"Erro ao executar a consulta ExecuteReprocessaPedidoTorderex: " + JsonConvert.SerializeObject(ex));

                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }

        /// <summary>
        /// Inserts one order header in its own transaction and returns the RCA order number. Values
        /// come from the key/value list AdditionalOrderInformation. Keys are compared
        /// case-sensitively, a repeated key keeps its last value, and a missing key leaves "" in
        /// its parameter.
        /// </summary>
        public static async Task<string> OrdersTorderex(OracleConnection connection, OrderResponse orderResponse)
        {
            using (OracleTransaction transaction = connection.BeginTransaction())
            using (OracleCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                try
                {
                    string valueCodCli = "", valueFilial = "", valueCodnf = "", value_dorca = "", dataTransformada = "";
                    foreach (AdditionalInformationResponse additional in orderResponse.AdditionalOrderInformation)
                    {
                        if (additional.Key == "codcli")
                        {
                            valueCodCli = additional.Value;
                        }
                        if (additional.Key == "codfilial")
                        {
                            valueFilial = additional.Value;
                        }
                        if (additional.Key == "codfilialnf")
                        {
                            // An empty codfilialnf is stored as "0", but a missing codfilialnf key
                            // still leaves "".
                            if(additional.Value == "")
                                valueCodnf = "0";
                            else
                                valueCodnf = additional.Value;
                        }
                        if (additional.Key == "numeropedidorca")
                        {
                            value_dorca = additional.Value;
                        }
                        if (additional.Key == "dataAbertura")
                        {
                            // RoundtripKind keeps the kind or offset that an ISO 8601 value
                            // carries. A value that cannot be parsed throws FormatException, so
                            // the header is not inserted.
                            DateTime dataRecebida = DateTime.Parse(additional.Value, null, System.Globalization.DateTimeStyles.RoundtripKind);
                            // HH gives 24-hour time, which matches the hh24 in the TO_DATE mask of
                            // the INSERT, because the date travels to Oracle as text.
                            dataTransformada = dataRecebida.ToString("dd/MM/yyyy HH:mm:ss");
                        }
                    }

                    // Ordens SQL: INSERT
                    string sql = @"
                        INSERT INTO " + ConfigHelper.GetApiPrefix() + @"PRCT_ORDERS 
                        (cnpj_cpf, numpedrca, codplpag, dtinclusao, codcli, codfilial, codfilialnf, codcob, CODUSUR, idforcavenda) 
                        VALUES 
                        (:cpf_cnpj, :value_dorca, :payment_plan_code, TO_DATE(:dataTransformada, 'dd/MM/yyyy hh24:mi:ss'), 
                        :value_cod_cli, :value_filial, :value_codnf, :paymento_mode, :vendorCode, :creatorSystemOrderCode)";
                    
                    // ODP.NET binds parameters by position unless BindByName is set, so the Add
                    // calls below must stay in the same order as the placeholders in VALUES.
                    command.CommandText = sql;

                    // Parâmetros para INSERT
                    command.Parameters.Add("cpf_cnpj", OracleDbType.Varchar2).Value = orderResponse.People.Document.Document;
                    command.Parameters.Add("value_dorca", OracleDbType.Varchar2).Value = value_dorca;
                    // PaymentInformation must be non-null, as must People.Document above. A null
                    // throws NullReferenceException, which is reported and rolls back this insert.
                    command.Parameters.Add("payment_plan_code", OracleDbType.Varchar2).Value = orderResponse.PaymentInformation.PaymentPlanCode;
                    command.Parameters.Add("dataTransformada", OracleDbType.Varchar2).Value = dataTransformada;
                    command.Parameters.Add("value_cod_cli", OracleDbType.Varchar2).Value = valueCodCli;
                    command.Parameters.Add("value_filial", OracleDbType.Varchar2).Value = valueFilial;
                    command.Parameters.Add("value_codnf", OracleDbType.Varchar2).Value = valueCodnf;
                    command.Parameters.Add("paymento_mode", OracleDbType.Varchar2).Value = orderResponse.PaymentInformation.PaymentMode;
                    command.Parameters.Add("vendorCode", OracleDbType.Varchar2).Value = orderResponse.VendorCode;
                    command.Parameters.Add("creatorSystemOrderCode", OracleDbType.Varchar2).Value = orderResponse.CreatorSystemOrderCode;
                    

                    await command.ExecuteNonQueryAsync();
                    // The header commits at once. It stays in the table even if a later item or
                    // gift fails, until RemovePedidoTorderex deletes it.
                    transaction.Commit();
                    // Returns the numeropedidorca text and not a database-generated key.
                    return value_dorca;
                }
                catch (Exception ex)
                {
                    await service.Polly.SendLogAsync("erro OrdersTorderex", ex);
                    logger.Error($"Erro ao inserir os dados OrdersTorderex: " + JsonConvert.SerializeObject(ex));
                    // Unlike the item and gift methods, this method does not call the removal, so
                    // a failure here only undoes this one header insert.
                    transaction.Rollback();
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }

        /// <summary>
        /// Inserts one item row in its own transaction and returns "sucesso" when it succeeds.
        /// Quantities and prices are all bound as Varchar2.
        /// </summary>
        public static async Task<string> ItemsTorderex(OracleConnection connection, string numPedRca, ItemResponse item, string creatorSystemOrderCode)
        {
            using (OracleTransaction transaction = connection.BeginTransaction())
            using (OracleCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                try
                {
                    // Ordens SQL: INSERT
                    string sql = @"
                        INSERT INTO " + ConfigHelper.GetApiPrefix() + @"PRCT_ORDERSITEM 
                        (numpedrca, numitem, qtvendida, qtpromocionada, ptabela, pvenda, ppromocao, CODAUXILIAR, idforcavenda)
                        VALUES 
                        (:numpedrca, :itemNumber, :itemQuantidade, :itemPromotion, 
                        :itemOriginalPrice, :itemUnitPrice, :itemPromotionPrice, :itemEan, :creatorSystemOrderCode)";
                    
                    // Parameters bind by position, so the Add calls must follow the order of the
                    // column list.
                    command.CommandText = sql;

                    // Parâmetros para INSERT
                    command.Parameters.Add("numpedrca", OracleDbType.Varchar2).Value = numPedRca;
                    command.Parameters.Add("itemNumber", OracleDbType.Varchar2).Value = item.DistributorItemNumber;
                    command.Parameters.Add("itemQuantidade", OracleDbType.Varchar2).Value = item.RequestedQuantity;
                    command.Parameters.Add("itemPromotion", OracleDbType.Varchar2).Value = item.PromotionQuantity;
                    command.Parameters.Add("itemOriginalPrice", OracleDbType.Varchar2).Value = item.UnitOriginalPrice;
                    command.Parameters.Add("itemUnitPrice", OracleDbType.Varchar2).Value = item.UnitPrice;
                    command.Parameters.Add("itemPromotionPrice", OracleDbType.Varchar2).Value = item.UnitPromoPrice;
                    command.Parameters.Add("itemEan", OracleDbType.Varchar2).Value = item.Ean;
                    command.Parameters.Add("creatorSystemOrderCode", OracleDbType.Varchar2).Value = creatorSystemOrderCode;

                    await command.ExecuteNonQueryAsync();
                    transaction.Commit();
                    return "sucesso";
                }
                catch (Exception ex)
                {
                    await service.Polly.SendLogAsync("erro ItemsTorderex", ex);
                    
                    logger.Error($"Erro ao inserir os dados ItemsTorderex: " + JsonConvert.SerializeObject(ex));

                    // The connection holds one local transaction at a time, so this one must be
                    // rolled back before RemovePedidoTorderex begins its own.
                    transaction.Rollback();
                    // Deletes the header and any earlier items and gifts stored under this order
                    // code. If the removal itself throws, that exception replaces the original
                    // one.
                    await removePedido.RemovePedidoTorderex(connection, creatorSystemOrderCode); // Sem o item, o pedido não fica gravado pela metade
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }

        /// <summary>
        /// Inserts one gift row in its own transaction and returns "sucesso". Here idforcavenda is
        /// the first column, so the parameter order differs from the item insert and must keep
        /// following this column list.
        /// </summary>
        public static async Task<string> giftTorderex(OracleConnection connection, string numPedRca, GiftResponse gift, string creatorSystemOrderCode)
        {
            using (OracleTransaction transaction = connection.BeginTransaction())
            using (OracleCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                try
                {
                    // Ordens SQL: INSERT
                    string sql = @"
                        INSERT INTO " + ConfigHelper.GetApiPrefix() + @"PRCT_ORDERBRINDES 
                        (idforcavenda, numpedrca, numitem, codauxiliar, qt)
                        VALUES 
                        (:creatorSystemOrderCode, :numpedrca, :giftNumber, :giftEan, :giftPromotion)";
                    command.CommandText = sql;

                    // Parâmetros para INSERT
                    command.Parameters.Add("creatorSystemOrderCode", OracleDbType.Varchar2).Value = creatorSystemOrderCode;
                    command.Parameters.Add("numpedrca", OracleDbType.Varchar2).Value = numPedRca;
                    command.Parameters.Add("giftNumber", OracleDbType.Varchar2).Value = gift.ItemNumber;
                    command.Parameters.Add("giftEan", OracleDbType.Varchar2).Value = gift.Ean;
                    command.Parameters.Add("giftPromotion", OracleDbType.Varchar2).Value = gift.PromotionQuantity;

                    await command.ExecuteNonQueryAsync();
                    transaction.Commit();
                    return "sucesso";
                }
                catch (Exception ex)
                {                    
                    await service.Polly.SendLogAsync("erro giftTorderex", ex);

                    logger.Error($"Erro ao inserir os dados giftTorderex: " + JsonConvert.SerializeObject(ex));
                    transaction.Rollback();
                    // Runs after the rollback for the same one-transaction reason as in
                    // ItemsTorderex. It also removes items already written for the order.
                    await removePedido.RemovePedidoTorderex(connection, creatorSystemOrderCode); // Sem o brinde, o pedido não fica gravado pela metade
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }

        /// <summary>
        /// Inserts one order status row for an order and company. data_situacao comes from the
        /// database clock through sysdate. A failure rolls back only this row, and no removal runs.
        /// </summary>
        public static async Task<string> pedidoCanais(OracleConnection connection, string nroPedido, string nroEmpresa, string situacaoPedido)
        {
            using (OracleTransaction transaction = connection.BeginTransaction())
            using (OracleCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                try
                {
                    // Ordens SQL: INSERT
                    string sql = @"
                        INSERT INTO " + ConfigHelper.GetApiPrefix() + @"prct_orders_canais 
                        (nro_pedvenda, nro_empresa, situacao_pedido, data_situacao)
                        VALUES 
                        (:nroPedido, :nroEmpresa, :situacaoPedido, sysdate)";
                    command.CommandText = sql;

                    // Parâmetros para INSERT
                    command.Parameters.Add("nroPedido", OracleDbType.Varchar2).Value = nroPedido;
                    command.Parameters.Add("nroEmpresa", OracleDbType.Varchar2).Value = nroEmpresa;
                    command.Parameters.Add("situacaoPedido", OracleDbType.Varchar2).Value = situacaoPedido;

                    await command.ExecuteNonQueryAsync();
                    transaction.Commit();
                    return "sucesso";
                }
                catch (Exception ex)
                {
                    // Tags the report with the order number, or "0" when nroPedido is null.
                    await service.Polly.SendLogAsync("pedido: " + (nroPedido ?? "0"), ex);
                    logger.Error($"Erro ao inserir os dados pedidoCanais: " + JsonConvert.SerializeObject(ex));
                    transaction.Rollback();
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }  

        /// <summary>
        /// Inserts one row into PRCT_ENVIODEVOLUCAO for the given seq_nota, stamped with the
        /// database sysdate, and returns "sucesso".
        /// </summary>
        public static async Task<string> devolucaoItens(OracleConnection connection, string seq_nota)
        {
            using (OracleTransaction transaction = connection.BeginTransaction())
            using (OracleCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                try
                {
                    // Ordens SQL: INSERT
                    string sql = @"
                        INSERT INTO " + ConfigHelper.GetApiPrefix() + @"PRCT_ENVIODEVOLUCAO 
                        (seq_nota, data_envio)
                        VALUES 
                        (:seq_nota, sysdate)";
                    command.CommandText = sql;

                    // Parâmetros para INSERT
                    command.Parameters.Add("seq_nota", OracleDbType.Varchar2).Value = seq_nota;

                    await command.ExecuteNonQueryAsync();
                    transaction.Commit();
                    return "sucesso";
                }
                catch (Exception ex)
                {
                    // Uses the same "pedido:" tag as the order methods, here carrying seq_nota.
                    await service.Polly.SendLogAsync("pedido: " + (seq_nota ?? "0"), ex);
                    logger.Error($"Erro ao inserir os dados devolucaoItens: " + JsonConvert.SerializeObject(ex));
                    transaction.Rollback();
                    throw; // Propaga a exceção para que o chamador possa lidar com ela
                }
            }
        }           
    }
}
