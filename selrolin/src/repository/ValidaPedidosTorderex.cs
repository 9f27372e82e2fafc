/*
 * Reads order, order-item, gift, channel, client and return data from Oracle tables and views
 * whose names start with ConfigHelper.GetApiPrefix(), and maps the rows into model objects. Every
 * method receives an OracleConnection from the caller, creates its own command and reader, and
 * walks the rows forward one at a time. ValidaPedido is the one method that writes: it calls a
 * stored procedure for each order with a pending flag and rethrows on failure. The Busca methods
 * return a list, which is empty when no row matches, or null when any exception occurs, after
 * reporting it through service.Polly.SendLogAsync and log4net. Lookups that take a key bind it as
 * a Varchar2 parameter rather than concatenating it into the SQL.
 */
using selrolin.service;
using log4net;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace selrolin.repository
{
    /// <summary>
    /// Stateless holder of the query methods; the only shared member is the logger, so calls share
    /// nothing but the connection the caller passes in.
    /// </summary>
    public static class ValidaPedidosTorderex
    {
        /// <summary>
        /// One logger for the whole class, named after the declaring type, so every error line from
        /// these methods appears under the same logger name.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Selects every order whose payment plan, billing, RCA, branch or status flag differs from
        /// 'S', and calls PRCP_CONSISTENCIA for each non-null IDFORCAVENDA. Under SQL comparison
        /// rules a NULL flag does not satisfy != 'S', so a row is picked only when at least one
        /// flag holds a non-null value other than 'S'.
        /// </summary>
        public static async Task ValidaPedido(OracleConnection connection)
        {
            using (OracleCommand command = connection.CreateCommand())
            {


                // Declared outside the try so the catch knows which order was being processed; it
                // stays null if the query fails before the first row, which gives the log label
                // "pedido: 0" and skips the removal step.
                string idFor = null;

                try
                {
                    command.CommandText = "select IDFORCAVENDA,CODFILIAL from " + ConfigHelper.GetApiPrefix() + "prct_orders " +
                        "where planopagamentook != 'S' or " +
                        " cobrancaok != 'S' or " +
                        "   rcaok != 'S' or " +
                        "   filialok != 'S' or " +
                        "   status != 'S' ";

                    // The reader stays open while the procedure below runs on the same connection,
                    // so each order is checked as soon as its row is read rather than after the
                    // whole list is collected.
                    using (OracleDataReader r = command.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Only column 0 is used; CODFILIAL is selected but never read. A NULL
                            // id is skipped instead of being passed to the procedure.
                            idFor = r.IsDBNull(0) ? null : r.GetString(0);
                            if (idFor != null)
                            {
                                using (OracleCommand consistenciaCommand = connection.CreateCommand())
                                {
                                    // Anonymous PL/SQL block around the procedure call. The three
                                    // parameters are added below in the same order as the
                                    // placeholders, which matters because OracleCommand binds by
                                    // position unless BindByName is set.
                                    consistenciaCommand.CommandText = "BEGIN " +
                                        ConfigHelper.GetApiPrefix() + "PRCP_CONSISTENCIA(" +
                                        ":idForcaVenda, :estoque, :preco); END;";

                                    consistenciaCommand.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idFor;
                                    // The stock and price arguments come from configuration, not
                                    // from the order row, so every order in one run is checked
                                    // with the same settings.
                                    consistenciaCommand.Parameters.Add("estoque", OracleDbType.Varchar2).Value = ConfigHelper.GetValidaEstoque();
                                    consistenciaCommand.Parameters.Add("preco", OracleDbType.Varchar2).Value = ConfigHelper.GetValidaPreco();

                                    // An exception here leaves the loop at once, so orders after
                                    // the failing one are not checked in this call.
                                    consistenciaCommand.ExecuteNonQuery();
                                }
                            }
                        
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Builds the label sent with the error report, using the last id read or "0"
                    // when none was read.
                    string data = $"pedido: {(idFor ?? "0")}";

                    // Only an order whose id was actually read is handed to
                    // removePedido.RemovePedidoTorderex, before the error is reported.
                    if (!string.IsNullOrEmpty(idFor))
                    {
                        await removePedido.RemovePedidoTorderex(connection, idFor);
                    }

                    await service.Polly.SendLogAsync(data, ex);

                    logger.Error("Erro ao executar a consulta ValidaPedido: " + JsonConvert.SerializeObject(ex));

                    // Unlike the Busca methods, this one rethrows with the original stack trace
                    // after removal and logging, so the caller must handle the exception.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the items whose status is 'S' and whose stock or price flag is 'N'.
        /// data_processamento is selected but not mapped. The other text columns are read with
        /// GetString and no null check, so a NULL in any of them sends the call to the catch, and
        /// the rows already read are discarded in favour of null.
        /// </summary>
        public static async Task<List<model.PedidoItem>> BuscaDadoC5Torderex(OracleConnection connection)
        {

            var retorno = new List<model.PedidoItem>();
            string idFor = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "select x.numpedrca," +
                                                     "x.numitem," +
                                                     "x.codauxiliar," +
                                                     "x.idforcavenda," +
                                                     "x.estoqueok," +
                                                     "x.precook," +
                                                     "x.status," +
                                                     "x.data_processamento," +
                                                     "x.qtestoquedisp," +
                                                     "x.qtpromocionada " +
                                       "from " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERSITEM x " +
                                       "where x.status = 'S' and " +
                                      "(x.estoqueok = 'N' or x.precook = 'N') ";
                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {

                          // Captured before the item is built so that, if a later column read
                          // fails, the error report names the order of the row being read.
                          idFor = dr.GetString(3);
                            model.PedidoItem dados = new model.PedidoItem()
                            {
                                NumPedrca = dr.GetString(0),
                                NumItem = dr.GetString(1),
                                CodAuxiliar = dr.GetString(2),
                                IdForcavenda = dr.GetString(3),
                                EstoqueOk = dr.GetString(4),
                                PrecoOk = dr.GetString(5),
                                Status = dr.GetString(6),
                                QtestoqueDisp = dr.GetDecimal(8),
                                QtPromocionada = dr.GetDecimal(9)

                            };

                            retorno.Add(dados);

                        }


                    }
                }
                // An empty list means no pending items; null from the catch means the query or the
                // mapping failed, and callers can tell the two apart.
                return retorno;
            }

            catch (Exception ex)
            {
                await service.Polly.SendLogAsync($"pedido: {idFor ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaDadoC5Torderex: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

        /// <summary>
        /// Returns the orders with status 'S' and at least one of the four header flags equal to
        /// 'N'. It reuses PedidoItem but fills only the id and the four flags, so the item fields
        /// of the returned objects keep their defaults.
        /// </summary>
        public static async Task<List<model.PedidoItem>> BuscaDadoC5TorderexOrder(OracleConnection connection)
        {

            var retorno = new List<model.PedidoItem>();
            string idFor = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "select x.idforcavenda, " +
                                                "x.planopagamentook, " +
                                                "x.cobrancaok, " +
                                                "x.rcaok ," +
                                               "x.filialok " +
                                       "from " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERS x " +
                                       "where x.status = 'S' and " +
                                           "(x.planopagamentook = 'N' or " +
                                            "x.cobrancaok = 'N' or " +
                                             "x.rcaok = 'N' or " +
                                             "x.filialok = 'N')";
                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Kept for the error label; a NULL in any selected column makes
                            // GetString throw and the whole call returns null.
                            idFor = dr.GetString(0);
                            model.PedidoItem dados = new model.PedidoItem()
                            {
                                IdForcavenda = dr.GetString(0),
                                planopagamentook = dr.GetString(1),
                                cobrancaok = dr.GetString(2),
                                rcaok = dr.GetString(3),
                                filialok = dr.GetString(4)


                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                await service.Polly.SendLogAsync($"pedido: {idFor ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaDadoC5TorderexOrder: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

        /// <summary>
        /// Returns the distinct ids of orders ready to move on: at least one item with status 'S'
        /// and both flags 'S', no item of the same order (of any status) with either flag 'N', and
        /// a header row with autorizado = 'N'. For example, an order with items (S,S) and (S,N) is
        /// excluded by NOT EXISTS, while an order with three (S,S) items appears once because of
        /// DISTINCT.
        /// </summary>
        public static async Task<List<model.PedidoItem>> BuscaDadoC5TorderexOk(OracleConnection connection)
        {

            var retorno = new List<model.PedidoItem>();
            string idFor = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "select DISTINCT(X.IDFORCAVENDA) " +
                       "from " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERSITEM x " +
                       "where x.status = 'S' and x.estoqueok = 'S' And x.precook = 'S' " +
                        "AND NOT EXISTS (SELECT 1 FROM " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERSITEM Z " +
                        "                WHERE Z.IDFORCAVENDA = X.IDFORCAVENDA " +
                        "                AND (Z.ESTOQUEOK = 'N' OR Z.PRECOOK = 'N')) " +
                        "and EXISTS (select 1 from " + ConfigHelper.GetApiPrefix() + "PRCT_ORDERS y " +
                        "            where y.IDFORCAVENDA = x.IDFORCAVENDA " +
                        "and y.autorizado = 'N')";
                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            idFor = dr.GetString(0);
                            // Only IdForcavenda is set; the other PedidoItem fields stay at their
                            // defaults.
                            model.PedidoItem dados = new model.PedidoItem()
                            {
                                IdForcavenda = dr.GetString(0)

                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                await service.Polly.SendLogAsync($"pedido: {idFor ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaDadoC5TorderexOk: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

        /// <summary>
        /// Reads every row of the prcv_orders view, with no filter, and maps the 24 columns by
        /// position into PedidoMadVenda. On failure it can call
        /// atualizaPedido.AtualizaPedidoTorderex before returning null.
        /// </summary>
        public static async Task<List<model.PedidoMadVenda>> BuscaPedidoTorderexStatus(OracleConnection connection)
        {

            var retorno = new List<model.PedidoMadVenda>();

            // These three locals live outside the try so the catch can pass the values of the row
            // being read to the update call.
            string erpOrderCode = null;
            string status = null;
            string origem = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "" +
                        $"SELECT ax.NAME," +
                        $"ax.businessGroupExternalCode," +
                        $"ax.businessLine," +
                        $"ax.type," +
                        $"ax.document," +
                        $"ax.address," +
                        $"ax.zipCode," +
                        $"ax.cityCode," +
                        $" ax.stateCode," +
                        $"ax.creatorSystemOrderCode," +
                        $"ax.ERPOrderCode," +
                        $"ax.system," +
                        $"ax.wayOfOrdering," +
                        $"ax.captureDate," +
                        $"ax.status," +
                        $"ax.statusDate," +
                        $"ax.reasonStatus," +
                        $"ax.billingDate," +
                        $"ax.paymentPlanCode," +
                        $"ax.paymentMode," +
                        $"ax.vendorCode," +
                        $"ax.ORIGEM," +
                        $"ax.NRO_EMPRESA," +
                        $"ax.NRO_SEGMENTO " +
                        $"FROM {ConfigHelper.GetApiPrefix()}prcv_orders ax";
                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {

                            // The local named erpOrderCode holds column 9, creatorSystemOrderCode,
                            // not column 10. These three reads have no null check, so a NULL
                            // status at index 14 throws here even though the mapping below guards
                            // that column.
                            erpOrderCode = dr.GetString(9);
                            status = dr.GetString(14);
                            origem = dr.GetString(21);

                            // Numeric columns such as type, erpOrderCode, system and the payment
                            // codes are read as Int64 and turned into strings, with null kept for
                            // NULL. businessLine stays a nullable int.
                            model.PedidoMadVenda dados = new model.PedidoMadVenda()
                            {

                                name = !dr.IsDBNull(0) ? dr.GetString(0) : null,
                                businessGroupExternalCode = !dr.IsDBNull(1) ? dr.GetString(1) : null,
                                businessLine = dr.IsDBNull(2) ? null : dr.GetInt32(2),
                                type = !dr.IsDBNull(3) ? dr.GetInt64(3).ToString() : null,
                                document = !dr.IsDBNull(4) ? dr.GetString(4) : null,
                                adress = !dr.IsDBNull(5) ? dr.GetString(5) : null,
                               zipcode = !dr.IsDBNull(6) ? dr.GetString(6) : null,
                                cityCode = !dr.IsDBNull(7) ? dr.GetString(7) : null,
                                stateCode = !dr.IsDBNull(8) ? dr.GetString(8) : null,
                                creatorSystemOrderCode = dr.GetString(9),
                                erpOrderCode = !dr.IsDBNull(10) ? dr.GetInt64(10).ToString() : null,
                                system = !dr.IsDBNull(11) ? dr.GetInt64(11).ToString() : null,
                                wayOfOrdering = !dr.IsDBNull(12) ? dr.GetInt64(12).ToString() : null,
                                captureDate = !dr.IsDBNull(13) ? dr.GetString(13) : null,
                                status = !dr.IsDBNull(14) ? dr.GetString(14) : null,
                                statusDate = !dr.IsDBNull(15) ? dr.GetString(15) : null,
                                reasonStatus = !dr.IsDBNull(16) ? dr.GetString(16) : null,
                                billingDate = !dr.IsDBNull(17) ? dr.GetString(17) : null,
                                PaymentPlanCode = !dr.IsDBNull(18) ? dr.GetInt64(18).ToString() : null,
                                paymentMode = !dr.IsDBNull(19) ? dr.GetInt64(19).ToString() : null,
                                vendorCode = !dr.IsDBNull(20) ? dr.GetInt64(20).ToString() : null,
                                origem = !dr.IsDBNull(21) ? dr.GetString(21) : null,
                                nroempresa = dr.GetInt64(22).ToString(),
                                nrosegmento = dr.GetInt32(23),

                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                // Labels the report with creatorSystemOrderCode, the value held in the local
                // erpOrderCode.
                string data = $"pedido: {(erpOrderCode ?? "0")}";

                if (!string.IsNullOrEmpty(erpOrderCode) && !string.IsNullOrEmpty(status) && !string.IsNullOrEmpty(origem))
                {
                    await atualizaPedido.AtualizaPedidoTorderex(connection, erpOrderCode, status, origem);
                }

                await service.Polly.SendLogAsync(data, ex);

                logger.Error("Erro ao executar a consulta BuscaPedidoTorderexStatus: " + JsonConvert.SerializeObject(ex));

                // Failures are swallowed after reporting; the caller receives null, not an
                // exception.
                return null;
            }

        }

        /// <summary>
        /// Loads the billing items of one order from prcv_ordersitem. Because of select t.*, the
        /// indexes below depend on the column order of the view; columns 0, 1, 6 and 9 are not
        /// mapped.
        /// </summary>
        public static async Task<List<model.PedidoItemFaturamento>> BuscaItemPedidoTorderexStatus(OracleConnection connection, string idForcaVenda)
        {

            var retorno = new List<model.PedidoItemFaturamento>();

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "select t.* from " + ConfigHelper.GetApiPrefix() + "prcv_ordersitem t " +
                           "where t.idforcavenda = :idForcaVenda";
                    // Bound parameter, so the id is passed as data. A null idForcaVenda matches no
                    // row and yields an empty list.
                    command.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idForcaVenda;

                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Quantities come from GetInt64 and prices from GetDecimal, with no
                            // null checks, so only billingDate may be NULL; any other NULL makes
                            // the call return null.
                            model.PedidoItemFaturamento dados = new model.PedidoItemFaturamento()
                            {
                                number = dr.GetString(2),
                                ean = dr.GetString(3),
                                originalQuantity = dr.GetInt64(4),
                                finalQuantity = dr.GetInt64(5),
                                unitPriceListValue = dr.GetDecimal(7),
                                unitPriceValue = dr.GetDecimal(8),
                                billingDate = !dr.IsDBNull(10) ? dr.GetString(10) : null,
                                erpNumber = dr.GetString(11),

                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                // The label uses the id passed in, since rows do not change which order is being
                // read.
                await service.Polly.SendLogAsync($"pedido: {idForcaVenda ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaItemPedidoTorderexStatus: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }
        /// <summary>
        /// Loads the gift items of one order from prcv_ordersitembrinde, mapped by position from
        /// SELECT *. Unlike the regular items, no price columns are read and erpNumber comes before
        /// billingDate.
        /// </summary>
        public static async Task<List<model.PedidoGiftFaturamento>> BuscaGiftFaturamento(OracleConnection connection, string idForcaVenda)
        {

            var retorno = new List<model.PedidoGiftFaturamento>();

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + ConfigHelper.GetApiPrefix() + "prcv_ordersitembrinde Z WHERE Z.idforcavenda = :idForcaVenda";
                    command.Parameters.Add("idForcaVenda", OracleDbType.Varchar2).Value = idForcaVenda;

                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Only billingDate is guarded for NULL; a NULL in any other mapped
                            // column makes the whole call return null.
                            model.PedidoGiftFaturamento dados = new model.PedidoGiftFaturamento()
                            {
                                number = dr.GetString(2),
                                ean = dr.GetString(3),
                                originalQuantity = dr.GetInt64(4),
                                finalQuantity = dr.GetInt64(5),
                                erpNumber = dr.GetString(6),
                                billingDate = !dr.IsDBNull(7) ? dr.GetString(7) : null,
                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                await service.Polly.SendLogAsync($"pedido: {idForcaVenda ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaGiftFaturamento: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

        //Faz consulta para buscar canais do pedido para verificar status
        public static async Task<List<model.PedidoCanaisFaturamento>> BuscaCanaisFaturamento(OracleConnection connection, string nroPedvenda)
        {

            var retorno = new List<model.PedidoCanaisFaturamento>();

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    // Only column 2 of each row is read, as situacaoPedido, so the result is one
                    // situation string per channel row for the given nro_pedvenda, in the order
                    // the database returns them.
                    command.CommandText = "SELECT * FROM " + ConfigHelper.GetApiPrefix() + "prct_orders_canais j where j.nro_pedvenda = :nroPedvenda";
                    command.Parameters.Add("nroPedvenda", OracleDbType.Varchar2).Value = nroPedvenda;

                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            model.PedidoCanaisFaturamento dados = new model.PedidoCanaisFaturamento()
                            {
                                situacaoPedido = dr.GetString(2)
                            };

                            retorno.Add(dados);

                        }



                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                await service.Polly.SendLogAsync($"pedido: {nroPedvenda ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaCanaisFaturamento: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }


        /// <summary>
        /// Returns the clients created or changed on or after midnight five days ago
        /// (trunc(sysdate)-5), using dta_alteracao when present and dta_inclusao otherwise, and
        /// skips any client with a PRC_ENVIOCLIENTE row dated on or after that date. For example, a
        /// client changed three days ago and sent yesterday is left out, while one sent before its
        /// last change is returned again.
        /// </summary>
        public static async Task<List<model.DadosCliente>> BuscaDadosCliente(OracleConnection connection)
        {

            var retorno = new List<model.DadosCliente>();
            string idFor = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "select T.COD_INTERNO," +

                                      "t.name," +

                                      "t.businessGroupExternalCode," +

                                      "t.businessLine," +

                                      "t.type," +

                                      "t.document," +

                                      "t.address," +

                                      "t.zipCode," +

                                      "t.cityCode," +

                                      "t.stateCode," +

                                      "t.dta_inclusao," +

                                      "t.dta_alteracao " +

                              "from " + ConfigHelper.GetApiPrefix() + "PRCV_CLIENTE t " +


                              "where " +

                              "nvl(t.dta_alteracao, t.dta_inclusao) >= trunc(sysdate)-5 and " +

                              "not  exists ( select 1 " +

                                      "from " + ConfigHelper.GetApiPrefix() + "PRC_ENVIOCLIENTE z " +

                                     "where z.cod_interno = t.cod_interno " +

                                     "and z.data_envio >= nvl(t.dta_alteracao, t.dta_inclusao) )";



                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Column 0 is read twice: as a string for the error label and as Int64
                            // for codInterno. dta_inclusao and dta_alteracao are selected but not
                            // mapped.
                            idFor = dr.GetString(0);
                            model.DadosCliente dados = new model.DadosCliente()
                            {

                                codInterno = dr.GetInt64(0).ToString(),
                                name = dr.GetString(1),
                                businessGroupExternalCode = !dr.IsDBNull(2) ? dr.GetString(2) : null,
                                businessLine = dr.IsDBNull(3) ? null : dr.GetInt32(3),
                                type = dr.GetInt32(4),
                                document = dr.GetString(5),
                                address = !dr.IsDBNull(6) ? dr.GetString(6) : null,
                                zipCode = !dr.IsDBNull(7) ? dr.GetString(7) : null,
                                cityCode = dr.GetInt32(8),
                                stateCode = dr.GetString(9),
                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                await service.Polly.SendLogAsync($"pedido: {idFor ?? "0"}", ex);
                logger.Error("Erro ao executar a consulta BuscaDadosCliente: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

        /// <summary>
        /// Reads every row of PRCV_DEVOLUCOES, mapped by position from SELECT *. seqNota from this
        /// list is the key that BuscaDevolucaoItens uses to fetch the items of each return.
        /// </summary>
        public static async Task<List<model.DadosDevolucao>> BuscaDevolucao(OracleConnection connection)
        {

            var retorno = new List<model.DadosDevolucao>();
            string idFor = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + ConfigHelper.GetApiPrefix() + "PRCV_DEVOLUCOES";



                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // The label value is column 1, creatorSystemOrderCode, which is also
                            // mapped below.
                            idFor = dr.GetString(1);
                            model.DadosDevolucao dados = new model.DadosDevolucao()
                            {

                                seqNota = dr.GetInt64(0).ToString(),
                                creatorSystemOrderCode = dr.GetString(1),
                                erpOrderCode = dr.GetInt32(2).ToString(),
                                type = dr.GetInt32(3),
                                date = dr.GetString(4),
                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                string data = $"pedido: {(idFor ?? "0")}";

                // For OracleException number 1858, the label also receives the text between the
                // first and second colon of the message, trimmed, and the exception's DataValue
                // entry. For example, a message "A: b: c" adds "b" as the column.
                if (ex is OracleException oraEx && oraEx.Number == 1858)
                {
                    data += $", coluna com erro: {oraEx.Message.Split(':')[1].Trim()}";
                    data += $", valor com erro: {oraEx.Data["DataValue"].ToString()}";
                }

                // Reported before logging; the method then returns null instead of rethrowing.
                await service.Polly.SendLogAsync(data, ex);

                


                logger.Error("Erro ao executar a consulta BuscaDevolucao: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

        /// <summary>
        /// Loads the items of one return by SEQ_NOTA, mapped by position from SELECT *, with the
        /// same extra details for error 1858 as BuscaDevolucao.
        /// </summary>
        public static async Task<List<model.DadosDevolucaoItens>> BuscaDevolucaoItens(OracleConnection connection, string seqNota)
        {

            var retorno = new List<model.DadosDevolucaoItens>();
            string idFor = null;

            try
            {

                using (OracleCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM " + ConfigHelper.GetApiPrefix() + "PRCV_DEVOLUCOESITEM x where x.SEQ_NOTA = :seqNota ";
                    // seqNota is bound as Varchar2 even though column 0 is read back as Int64, so
                    // the database compares the text value with the stored column.
                    command.Parameters.Add("seqNota", OracleDbType.Varchar2).Value = seqNota;


                    using (OracleDataReader dr = command.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            idFor = dr.GetString(1);
                            model.DadosDevolucaoItens dados = new model.DadosDevolucaoItens()
                            {

                                seqNota = dr.GetInt64(0).ToString(),
                                creatorSystemOrderCode = dr.GetString(1),
                                erpOrderCode = dr.GetInt32(2).ToString(),
                                erpTransationCode = dr.GetInt64(3).ToString(),
                                erpNumber = dr.GetString(4),
                                type = dr.GetInt32(5),
                                ean = dr.GetString(6),
                                quantidade = dr.GetInt64(7),
                                reason = dr.GetString(8),
                                date = dr.GetString(9),
                            };

                            retorno.Add(dados);

                        }


                    }
                }
                return retorno;
            }

            catch (Exception ex)
            {
                string data = $"pedido: {(idFor ?? "0")}";

                // Same enrichment as in BuscaDevolucao: the column name from the message text and
                // the value from the DataValue entry are added to the label.
                if (ex is OracleException oraEx && oraEx.Number == 1858)
                {
                    data += $", coluna com erro: {oraEx.Message.Split(':')[1].Trim()}";
                    data += $", valor com erro: {oraEx.Data["DataValue"].ToString()}";
                }

                await service.Polly.SendLogAsync(data, ex);

                logger.Error("Erro ao executar a consulta BuscaDevolucaoItens: " + JsonConvert.SerializeObject(ex));
                return null;
            }

        }

    }
}
