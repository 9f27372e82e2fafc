/*
 * Reports order validation results and ERP order status, customer data and returns to an external
 * HTTP API. Each public method reads pending rows through ValidaPedidosTorderex, builds one
 * anonymous JSON payload per order, customer or return, and posts it through the shared
 * Polly.combinedPolicy. The method then updates the local Oracle control tables through
 * removePedido, InserePedido or atualizaPedido. All methods use the same OracleConnection from the
 * caller. Responses are collected and disposed in a finally block, and any exception is logged
 * twice and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using log4net;
using System.Reflection;
using selrolin.repository;
using Oracle.ManagedDataAccess.Client;
using Polly.Wrap;
using Polly;
using Polly.Registry;
using selrolin.model;

namespace selrolin.service
{
    /// <summary>
    /// Holds stateless static senders that share only the logger and one HttpClient.
    /// </summary>
    class enviaPedido
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One static client for every call in the class, so per-call settings such as the API key
        /// go on each request rather than on the client.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        // POST com o header da chave na própria requisição: o httpClient é compartilhado pelos timers
        private static Task<HttpResponseMessage> PostAsync(string url, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            // Both the header name and its value come from ConfigHelper, so a change to either
            // needs only configuration.
            request.Headers.Add(ConfigHelper.GetApiHeader(), ConfigHelper.GetApiKey());
            return httpClient.SendAsync(request);
        }

        /// <summary>
        /// Reports item-level price and stock rejections, one POST per order, then clears or
        /// reprocesses that order locally according to the response.
        /// </summary>
        public static async Task enviaPedidoTorderexProblem(OracleConnection connection)
        {
            // Each row is one item of an order, so several rows can share an IdForcavenda.
            List<PedidoItem> pedidos = await ValidaPedidosTorderex.BuscaDadoC5Torderex(connection);
            // Groups the items by order so that every rejected item of an order goes in a single
            // request, keyed by grupo.Key.
            var groupedPedidos = pedidos.GroupBy(p => p.IdForcavenda);

            // Responses are kept until the finally block so they are disposed even when a later
            // order throws.
            List<HttpResponseMessage> responses = new();

            try
            {
                foreach (var grupo in groupedPedidos)
                {
                    // A new list for each order, so rejected items never leak from one order's
                    // payload into the next.
                    var notAuthorizedItemList = new List<Object>();
                    foreach (var pedido in grupo)
                    {

                        // Reports as available the smaller of free stock and promoted quantity,
                        // and never less than zero. For example, stock 7 and promoted 10 gives 7,
                        // stock 15 and promoted 10 gives 10, and stock -3 gives 0.
                        int qtdDispo = 0;
                        if (pedido.QtestoqueDisp < 0)
                        {
                            qtdDispo = 0;
                        }
                        else if (pedido.QtestoqueDisp <= pedido.QtPromocionada)
                        {
                            qtdDispo = (int)pedido.QtestoqueDisp;
                        }
                        else
                        {
                            qtdDispo = (int)pedido.QtPromocionada;
                        }

                        // The price and stock checks are independent, so an item failing both adds
                        // two entries with the same externalCode, one with quantity 0 and one with
                        // the available quantity.
                        if (pedido.PrecoOk == "N")
                        {
                            notAuthorizedItemList.Add(new
                            {
                                externalCode = pedido.NumItem,
                                quantity = 0,
                                notAuthorizedReasons = new[]
                                    {
                                    new { Code = "ERROR_PRICE", Description = "erro com o preco, validar novamente" }
                                }
                            });
                        }

                        if (pedido.EstoqueOk == "N")
                        {
                            notAuthorizedItemList.Add(new
                            {
                                externalCode = pedido.NumItem,
                                quantity = qtdDispo,
                                notAuthorizedReasons = new[]
                                    {
                                    new { Code = "ERROR_STOCK", Description = "item sem estoque no erp" }
                                }
                            });
                        }
                    }


                    // Status 2 marks the order as not authorized. If no item in the group was
                    // flagged, notAuthorizedItems is sent as an empty array.
                    var payload = new
                    {
                        creatorSystemOrderCode = grupo.Key,
                        status = 2,
                        notAuthorizedItems = notAuthorizedItemList.ToArray()
                    };



                    string json = JsonConvert.SerializeObject(payload);
                    HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");


                    // The global:: prefix selects the Polly library's Context, because inside this
                    // namespace the name Polly also refers to a type with combinedPolicy and
                    // SendLogAsync. The keys are made available to the policy's handlers for this
                    // call.
                    var context = new global::Polly.Context();
                    context["OrderCode"] = grupo.Key;
                    context["FunctionName"] = "enviaPedidoTorderexProblem";
                    context["objectType"] = "PEDIDO";

                    // The same content object is passed on every attempt the policy makes, because
                    // it is created outside the lambda.
                    HttpResponseMessage response = await Polly.combinedPolicy.ExecuteAsync(async ctx =>
                    {
                        return await PostAsync(ConfigHelper.GetApiUrlPedido(), content);
                    }, context);



                    // The local order row is removed on every outcome. Only a success with a body
                    // also reinserts the order for reprocessing.
                    if (response.IsSuccessStatusCode)
                    {
                        // Trate a resposta da solicitação
                        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                        {
                            await removePedido.RemovePedidoTorderex(connection, grupo.Key);
                        }
                        else
                        {
                            // A non-empty success body is read as an OrderResponse before the row
                            // is removed, so a parse failure throws and leaves the row in place.
                            OrderResponse orderResponse = await response.Content.ReadAsAsync<OrderResponse>();

                            // Removal comes before the reprocessing insert, so the reinserted data
                            // replaces the old row instead of sitting beside it.
                            await removePedido.RemovePedidoTorderex(connection, grupo.Key);

                            await InserePedido.ExecuteReprocessaPedidoTorderex(connection, orderResponse);

                        }

                    }
                    else
                    {
                        // Lida com erros na solicitação
                        await removePedido.RemovePedidoTorderex(connection, grupo.Key);
                    }

                    // Adicione a resposta à lista para descarte posterior
                    responses.Add(response);

                    // Limpa a lista após adicionar os itens de um grupo
                    notAuthorizedItemList.Clear();
                }
            }
            catch (Exception ex)
            {
                // Logs the error to the remote log and then to log4net, then rethrows so the
                // caller sees the failure. Orders already handled in this run stay handled.
                await Polly.SendLogAsync("erro enviaPedidoTorderexProblem", ex);
                logger.Error("Erro ao executar a consulta enviaPedidoTorderexProblem: " + JsonConvert.SerializeObject(ex));
                throw;
            }
            finally
            {
                // Descarta as respostas manualmente
                foreach (var response in responses)
                {
                    response?.Dispose();
                }
            }
        }




        /// <summary>
        /// Reports order-level rejections for payment plan, billing, vendor code or company, one
        /// POST per order, then clears or reprocesses the order like the item-level sender.
        /// </summary>
        public static async Task enviaPedidoTorderexProblemOrder(OracleConnection connection)
        {
            var pedidos = await ValidaPedidosTorderex.BuscaDadoC5TorderexOrder(connection);

            List<HttpResponseMessage> responses = new();

            try

            {
                // Unlike the item sender, each row here is a whole order, so no grouping is
                // needed.
                foreach (var pedido in pedidos)
                {

                    Object? itensPedido = null;
                    // The checks are tried in a fixed order and only the first failing one is
                    // reported. An order with both a bad payment plan and a bad vendor code sends
                    // only ERROR_PAYMENT_INFORMATION.
                    if (pedido.planopagamentook == "N")
                    {
                        // Here notAuthorizedItems holds the reason objects directly, with Code and
                        // Description, and no item externalCode or quantity.
                        itensPedido = new
                        {
                            creatorSystemOrderCode = pedido.IdForcavenda,
                            status = 2,
                            notAuthorizedItems = new[]
                                {
                                new { Code = "ERROR_PAYMENT_INFORMATION", Description = "Erro no plano de pagamento" }
                                }
                        };

                    }
                    else if (pedido.cobrancaok == "N")
                    {
                        itensPedido = new
                        {
                            creatorSystemOrderCode = pedido.IdForcavenda,
                            status = 2,
                            notAuthorizedItems = new[]
                                {
                                new { Code = "ERROR_PAYMENT_INFORMATION", Description = "Erro na cobranca" }
                                }
                        };
                    }
                    else if (pedido.rcaok == "N")
                    {
                        itensPedido = new
                        {
                            creatorSystemOrderCode = pedido.IdForcavenda,
                            status = 2,
                            notAuthorizedItems = new[]
                                {
                                new { Code = "ERROR_VENDOR_CODE", Description = "Erro no codigo do vendedor" }
                                }
                        };
                    }
                    else if (pedido.filialok == "N")
                    {
                        itensPedido = new
                        {
                            creatorSystemOrderCode = pedido.IdForcavenda,
                            status = 2,
                            notAuthorizedItems = new[]
                                {
                                new { Code = "ERROR_COMPANY_CODE", Description = "Erro no codigo de filial" }
                                }
                        };
                    }
                    else
                    {
                        // When every check passes, no reason object is built and itensPedido stays
                        // null before serialization.
                        itensPedido = null;
                    }

                    string json = JsonConvert.SerializeObject(itensPedido);

                    HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var context = new global::Polly.Context();
                    context["OrderCode"] = pedido.IdForcavenda;
                    context["FunctionName"] = "enviaPedidoTorderexProblemOrder";
                    context["objectType"] = "PEDIDO";

                    // This uses the same order endpoint and policy as the item-level sender, so
                    // both kinds of rejection arrive at one URL.
                    HttpResponseMessage response = await Polly.combinedPolicy.ExecuteAsync(async ctx =>
                    {
                        return await PostAsync(ConfigHelper.GetApiUrlPedido(), content);
                    }, context);

                    if (response.IsSuccessStatusCode)
                    {
                        // Trate a resposta da solicitação
                        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                        {
                            await removePedido.RemovePedidoTorderex(connection, pedido.IdForcavenda);
                        }
                        else
                        {
                            OrderResponse orderResponse = await response.Content.ReadAsAsync<OrderResponse>();

                            await removePedido.RemovePedidoTorderex(connection, pedido.IdForcavenda);

                            await InserePedido.ExecuteReprocessaPedidoTorderex(connection, orderResponse);

                        }
                    }
                    else
                    {
                        // Lida com erros na solicitação
                        await removePedido.RemovePedidoTorderex(connection, pedido.IdForcavenda);
                    }

                    // Adicione a resposta à lista para descarte posterior
                    responses.Add(response);
                }

            }
            catch (Exception ex)
            {
                await Polly.SendLogAsync("erro enviaPedidoTorderexProblemOrder", ex);
                logger.Error("Erro ao executar a consulta enviaPedidoTorderexProblemOrder: " + JsonConvert.SerializeObject(ex));
                throw;
            }
            finally
            {
                // Descarta as respostas manualmente
                foreach (var response in responses)
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Reports approval, status 1, for each validated order, then marks all of them locally in
        /// one final step.
        /// </summary>
        public static async Task enviaPedidoTorderexOk(OracleConnection connection)
        {
            var pedidos = await ValidaPedidosTorderex.BuscaDadoC5TorderexOk(connection);

            List<HttpResponseMessage> responses = new();

            try
            {
                foreach (var pedido in pedidos)
                {

                    // The approval payload carries only the order code and status, with no items.
                    var itensPedido = new
                    {
                        creatorSystemOrderCode = pedido.IdForcavenda,
                        status = 1
                    };

                    string json = JsonConvert.SerializeObject(itensPedido);
                    HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var context = new global::Polly.Context();
                    context["OrderCode"] = pedido.IdForcavenda;
                    context["FunctionName"] = "enviaPedidoTorderexOk";
                    context["objectType"] = "PEDIDO";

                    HttpResponseMessage response = await Polly.combinedPolicy.ExecuteAsync(async ctx =>
                    {
                        return await PostAsync(ConfigHelper.GetApiUrlPedido(), content);
                    }, context);

                    // Only failed posts remove the local row. Successful ones are left for the
                    // batch update after the loop.
                    if (!response.IsSuccessStatusCode)
                    {
                        await removePedido.RemovePedidoTorderex(connection, pedido.IdForcavenda);
                    }

                    // Adicione a resposta à lista para descarte posterior
                    responses.Add(response);
                }

                // Runs once after the loop and only when no order threw, because an exception
                // jumps straight to the catch block.
                await atualizaPedido.MarcaStatusPedidoTorderexOk(connection);
            }
            catch (Exception ex)
            {
                await Polly.SendLogAsync("erro enviaPedidoTorderexOk", ex);
                logger.Error("Erro ao executar a consulta enviaPedidoTorderexOk: " + JsonConvert.SerializeObject(ex));
                throw;
            }
            finally
            {
                // Descarta as respostas manualmente
                foreach (var response in responses)
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends the full current status of each order, with customer, items, gifts, payment and
        /// segment, and then records locally that the status was sent.
        /// </summary>
        public static async Task EnviaPedidoTorderexStatusPedido(OracleConnection connection)
        {

            // Awaited before the status query, so whatever it changes is already in place when the
            // pending orders are read.
            await atualizaPedido.torderexGift(connection);

            var pedidos = await ValidaPedidosTorderex.BuscaPedidoTorderexStatus(connection);


            List<HttpResponseMessage> responses = new();

            // The four segment lists are read once per run and used for every order below.
            var segmentoFV = ConfigHelper.GetSegmentosFV();
            var segmentoECOMMERCE = ConfigHelper.GetsegmentosECOMMERCE();
            var segmentoTELEMARKETING = ConfigHelper.GetsegmentosTELEMARKETING();
            var segmentoPDV = ConfigHelper.GetsegmentosPDV();

            try
            {

                foreach (var pedido in pedidos)
                {

                    // A null business group becomes an empty string and a null business line
                    // becomes 0, so the payload never sends null for either.
                    string businessGroupCode = pedido.businessGroupExternalCode ?? "";
                    int? businessLine = pedido.businessLine ?? 0;
                    // Items and gifts are fetched per order with one query each, so a run costs
                    // two extra queries for each order.
                    var itensPedidoC = await ValidaPedidosTorderex.BuscaItemPedidoTorderexStatus(connection, pedido.creatorSystemOrderCode);

                    List<Object> itensPedidoStatus = new List<object>();


                    foreach (var item in itensPedidoC)
                    {
                        itensPedidoStatus.Add(new
                        {
                            externalCode = item.number,
                            erpNumber = item.erpNumber,
                            ean = item.ean,
                            originalQuantity = item.originalQuantity,
                            finalQuantity = item.finalQuantity,
                            unitPriceListValue = item.unitPriceListValue,
                            unitPriceValue = item.unitPriceValue,
                            billingDate = item.billingDate
                        });
                    }

                    List<Object> giftPedidoStatus = new List<object>();

                    var giftPedidoC = await ValidaPedidosTorderex.BuscaGiftFaturamento(connection, pedido.creatorSystemOrderCode);

                    foreach (var gift in giftPedidoC)
                    {
                        giftPedidoStatus.Add(new
                        {
                            externalCode = gift.number,
                            ean = gift.ean,
                            originalQuantity = gift.originalQuantity,
                            finalQuantity = gift.finalQuantity,
                            erpNumber = gift.erpNumber,
                            billingDate = gift.billingDate
                        });
                    }

                    // Maps the ERP status letter to the API status code, for example "F" to 50,
                    // "C" to 10, "P" or "W" to 40, and "L" or "R" to 30. "A", "D", any other
                    // letter and null all fall to 20.
                    int p_status = 20;
                    switch (pedido.status)
                    {
                        case "F":
                            p_status = 50;
                            break;
                        case "C":
                            p_status = 10;
                            break;
                        case "A":
                            p_status = 20;
                            break;
                        case "P":
                            p_status = 40;
                            break;
                        case "D":
                            p_status = 20;
                            break;
                        case "L":
                        case "R":
                            p_status = 30;
                            break;
                        case "W":
                            p_status = 40;
                            break;
                        default:
                            p_status = 20;
                            break;
                    }

                    int segmento = pedido.nrosegmento;
                    int businessType = 0;
                    int accountType = 0;

                    // The segment lists are checked in order FV, ECOMMERCE, TELEMARKETING, PDV,
                    // and the first list containing the segment wins. A segment in no list gets
                    // the same pair as FV, business type 1 and account type 101.
                    if (segmentoFV.Contains(segmento))
                    {
                        businessType = 1;
                        accountType = 101;
                    }
                    else if (segmentoECOMMERCE.Contains(segmento))
                    {
                        businessType = 2;
                        accountType = 2;
                    }
                    else if (segmentoTELEMARKETING.Contains(segmento))
                    {
                        businessType = 3;
                        accountType = 2;
                    }
                    else if (segmentoPDV.Contains(segmento))
                    {
                        businessType = 4;
                        accountType = 2;
                    }
                    else
                    {
                        accountType = 101;
                        businessType = 1;
                    }



                    // businessType is sent as accountSegment. The items and gift arrays may be
                    // empty when the queries return nothing.
                    var itensPedido = new
                    {
                        customerInformation = new
                        {
                            name = pedido.name,
                            businessGroupCode = businessGroupCode,
                            businessLine = businessLine,
                            document = new
                            {
                                type = pedido.type,
                                value = pedido.document
                            },
                            deliveryAddress = new
                            {
                                code = pedido.zipcode,
                                stateCode = pedido.stateCode
                            }
                        },
                        creatorSystemOrderCode = pedido.creatorSystemOrderCode,
                        erpOrderCode = pedido.erpOrderCode,
                        accountType = accountType,
                        accountSegment = businessType,
                        businessStartDate = pedido.captureDate,
                        status = p_status,
                        statusDate = pedido.statusDate,
                        reasonStatus = pedido.reasonStatus,
                        billingDate = pedido.billingDate,
                        paymentInformation = new
                        {
                            paymentCode = pedido.PaymentPlanCode,
                            paymentMode = pedido.paymentMode
                        },
                        vendorCode = pedido.vendorCode,
                        items = itensPedidoStatus.ToArray(),
                        gift = giftPedidoStatus.ToArray()


                    };

                    string json = JsonConvert.SerializeObject(itensPedido);

                    HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var context = new global::Polly.Context();
                    context["OrderCode"] = pedido.creatorSystemOrderCode;
                    context["FunctionName"] = "EnviaPedidoTorderexStatusPedido";
                    context["objectType"] = "PEDIDO";

                    // response stays null for orders that are not posted, and statusCode records
                    // the outcome as 200 or 400 for the branching below.
                    HttpResponseMessage response = null;
                    int statusCode;

                    // Because && binds tighter than ||, VENDA and CANAIS orders are always posted,
                    // while BRINDE orders are posted only when the mapped status is 50. Any other
                    // origin is never posted.
                    if (pedido.origem == "VENDA" || pedido.origem == "CANAIS" || pedido.origem == "BRINDE" && p_status == 50)
                    {

                        response = await Polly.combinedPolicy.ExecuteAsync(async ctx =>
                           {
                               return await PostAsync(ConfigHelper.GetApiUrlPedidoAtualizaStatus(), content);
                           }, context);

                        // Any 2xx becomes 200 and anything else becomes 400. The real status code
                        // is not kept.
                        statusCode = response.IsSuccessStatusCode ? 200 : 400;

                        responses.Add(response);
                    }
                    else
                    {
                        statusCode = 400;
                    }

                    // For CANAIS the channel table is updated when rows for the ERP order already
                    // exist and inserted otherwise. Every other origin updates the order row with
                    // its ERP status and origin.
                    if (statusCode == 200)
                    {
                        if (pedido.origem == "CANAIS")
                        {
                            var pedCanais = await ValidaPedidosTorderex.BuscaCanaisFaturamento(connection, pedido.erpOrderCode);

                            if (pedCanais != null && pedCanais.Count > 0)
                            {
                                await atualizaPedido.MarcaStatusPedidoCanais(connection, pedido.status, pedido.erpOrderCode);
                            }
                            else
                            {
                                await InserePedido.pedidoCanais(connection, pedido.erpOrderCode, pedido.nroempresa, pedido.status);
                            }
                        }
                        else
                        {
                            await atualizaPedido.AtualizaPedidoTorderex(connection, pedido.creatorSystemOrderCode, pedido.status, pedido.origem);
                        }

                    }
                    else if (pedido.origem == "BRINDE")
                    {
                        await atualizaPedido.AtualizaPedidoTorderex(connection, pedido.creatorSystemOrderCode, pedido.status, pedido.origem);
                    }
                    else if (pedido.origem == "CANAIS")
                    {
                        var pedCanais = await ValidaPedidosTorderex.BuscaCanaisFaturamento(connection, pedido.erpOrderCode);

                        if (pedCanais != null && pedCanais.Count > 0)
                        {
                            await atualizaPedido.MarcaStatusPedidoCanais(connection, pedido.status, pedido.erpOrderCode);
                        }
                        else
                        {
                            await InserePedido.pedidoCanais(connection, pedido.erpOrderCode, pedido.nroempresa, pedido.status);
                        }

                    }
                    else
                    {
                        // Remaining cases are failed VENDA posts and origins that are never
                        // posted. They are updated locally like a success, and an error is logged
                        // with the order code.
                        await atualizaPedido.AtualizaPedidoTorderex(connection, pedido.creatorSystemOrderCode, pedido.status, pedido.origem);
                        logger.Error("Erro ao Atualizar o Pedido " + pedido.creatorSystemOrderCode);
                    }

                    // Limpa a lista após adicionar os itens de um grupo
                    itensPedidoStatus.Clear();
                    giftPedidoStatus.Clear();
                }
            }
            catch (Exception ex)
            {
                await Polly.SendLogAsync("erro EnviaPedidoTorderexStatusPedido", ex);

                logger.Error("Erro ao executar a consulta EnviaPedidoTorderexStatusPedido: " + JsonConvert.SerializeObject(ex));
                throw;
            }
            finally
            {
                // Descarta as respostas manualmente
                foreach (var response in responses)
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends customer registration data, one POST per customer, and then updates the customer
        /// control list.
        /// </summary>
        public static async Task enviaDadosClientes(OracleConnection connection)
        {
            var clientes = await ValidaPedidosTorderex.BuscaDadosCliente(connection);

            List<HttpResponseMessage> responses = new();

            try
            {
                foreach (var cliente in clientes)
                {
                    // businessGroupCode and businessLine are sent as read, without the defaults
                    // the order status payload applies.
                    var itensCliente = new
                    {
                        name = cliente.name,
                        businessGroupCode = cliente.businessGroupExternalCode,
                        businessLine = cliente.businessLine,
                        document = new
                        {
                            type = cliente.type,
                            value = cliente.document
                        },
                        deliveryAddress = new
                        {
                            code = cliente.zipCode,
                            cityCode = cliente.cityCode,
                            stateCode = cliente.stateCode
                        }
                    };

                    string json = JsonConvert.SerializeObject(itensCliente);

                    HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var context = new global::Polly.Context();
                    // The customer's internal code goes under the OrderCode key, and objectType
                    // CLIENTE tells it apart from order calls.
                    context["OrderCode"] = cliente.codInterno;
                    context["FunctionName"] = "enviaDadosClientes";
                    context["objectType"] = "CLIENTE";

                    HttpResponseMessage response = await Polly.combinedPolicy.ExecuteAsync(async ctx =>
                    {
                        return await PostAsync(ConfigHelper.GetApiUrlCliente(), content);
                    }, context);

                    // Both branches make the same call, so a customer is marked in the control
                    // list whether or not the post succeeded.
                    if (response.IsSuccessStatusCode)
                    {
                        await atualizaPedido.AtualizaListaControleCliente(connection, cliente.codInterno);
                    }
                    else
                    {
                        await atualizaPedido.AtualizaListaControleCliente(connection, cliente.codInterno);
                    }

                    responses.Add(response);

                }
            }
            catch (Exception ex)
            {
                await Polly.SendLogAsync("erro enviaDadosClientes", ex);
                logger.Error("Erro ao executar a consulta enviaDadosClientes: " + JsonConvert.SerializeObject(ex));
                throw;
            }
            finally
            {
                // Descarta as respostas manualmente
                foreach (var response in responses)
                {
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends returned goods, one POST per return note identified by seqNota, with its items,
        /// and then records the note locally.
        /// </summary>
        public static async Task enviaDevolucao(OracleConnection connection)
        {
            var returns = await ValidaPedidosTorderex.BuscaDevolucao(connection);
            List<HttpResponseMessage> responses = new();

            try
            {
                foreach (var devolucao in returns)
                {
                    var itensDevolucao = new List<Object>();

                    // Each return's items come from a separate query keyed by the note sequence.
                    var itensDev = await ValidaPedidosTorderex.BuscaDevolucaoItens(connection, devolucao.seqNota);

                    foreach (var item in itensDev)
                    {
                        itensDevolucao.Add(new
                        {
                            erpTransationCode = item.erpTransationCode,
                            erpNumber = item.erpNumber,
                            type = item.type,
                            ean = item.ean,
                            quantity = item.quantidade,
                            reason = item.reason,
                            date = item.date
                        });
                    }

                    // The payload links the return to both the API order code and the ERP order
                    // code, and its returnItems may be empty.
                    var itensPedido = new
                    {
                        creatorSystemOrderCode = devolucao.creatorSystemOrderCode,
                        erpOrderCode = devolucao.erpOrderCode,
                        returnItems = itensDevolucao.ToArray()

                    };

                    string json = JsonConvert.SerializeObject(itensPedido);

                    HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var context = new global::Polly.Context();
                    context["OrderCode"] = devolucao.creatorSystemOrderCode;
                    context["FunctionName"] = "enviaDevolucao";
                    context["objectType"] = "PEDIDO";

                    HttpResponseMessage response = await Polly.combinedPolicy.ExecuteAsync(async ctx =>
                    {
                        return await PostAsync(ConfigHelper.GetApiUrlDevolucao(), content);
                    }, context);

                    // The note is recorded through devolucaoItens after any response, success or
                    // failure.
                    if (response.IsSuccessStatusCode)
                    {
                        await InserePedido.devolucaoItens(connection, devolucao.seqNota);

                    }
                    else
                    {
                        await InserePedido.devolucaoItens(connection, devolucao.seqNota);
                    }

                    // Adicione a resposta à lista para descarte posterior
                    responses.Add(response);

                    // Limpa a lista após adicionar os itens de um grupo
                    itensDevolucao.Clear();
                }
            }
            catch (Exception ex)
            {
                // Like the other senders, it logs the error remotely and locally and then
                // rethrows, after earlier returns have already been recorded.
                await Polly.SendLogAsync("erro enviaDevolucao", ex);
                logger.Error("Erro ao executar a consulta enviaDevolucao " + JsonConvert.SerializeObject(ex));
                throw;
            }
            finally
            {
                // Descarta as respostas manualmente
                foreach (var response in responses)
                {
                    response?.Dispose();
                }
            }
        }
    }
}
