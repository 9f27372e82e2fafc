/*
 * Entry points for scheduled jobs. Each public method takes a state argument it does not use. All
 * of them except VerificaMonitor run their work through Executa, which opens a new connection,
 * hands it to the work and disposes it afterwards. An exception inside Executa is logged with the
 * job name and not rethrown, so the caller never sees it.
 */
using log4net;
using Oracle.ManagedDataAccess.Client;
using selrolin.repository;
using selrolin.service;
using System.Reflection;

namespace selrolin.controllers
{
    // Chamado pelos timers do SelroLinWorker: um job por metodo, cada um com a sua conexao
    public static class controller
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        public static async Task VerificaMonitor(object state)
        {
            // Runs outside Executa, so it opens no connection and any exception it throws is not
            // caught here.
            await service.Monitor.StartServiceIfStopped();
        }

        public static async Task ValidaPedidoTorderex(object state)
        {
            await Executa(nameof(ValidaPedidoTorderex), ValidaPedidosTorderex.ValidaPedido);
        }

        public static async Task EnviaPedidoTorderex(object state)
        {
            // The three sends share one connection and run in order; if one throws, the ones after
            // it are skipped for this run.
            await Executa(nameof(EnviaPedidoTorderex), async connection =>
            {
                await enviaPedido.enviaPedidoTorderexProblem(connection);
                await enviaPedido.enviaPedidoTorderexProblemOrder(connection);
                await enviaPedido.enviaPedidoTorderexOk(connection);
            });
        }

        public static async Task BuscaPedidoTorderex(object state)
        {
            await Executa(nameof(BuscaPedidoTorderex), async connection =>
            {
                // A null result from the API skips the insert without logging anything.
                var pedidos = await ApiClient.GetApiDataAsync(ConfigHelper.GetApiUrlPedido());
                if (pedidos != null)
                    await InserePedido.ExecuteInsertPedidoTorderex(connection, pedidos);
            });
        }

        public static async Task EnviaDadosStatusPedidoTorderex(object state)
        {
            await Executa(nameof(EnviaDadosStatusPedidoTorderex), enviaPedido.EnviaPedidoTorderexStatusPedido);
        }

        public static async Task EnviaDadosCliente(object state)
        {
            await Executa(nameof(EnviaDadosCliente), enviaPedido.enviaDadosClientes);
        }

        public static async Task EnviaDevolucao(object state)
        {
            await Executa(nameof(EnviaDevolucao), enviaPedido.enviaDevolucao);
        }

        private static async Task Executa(string job, Func<OracleConnection, Task> acao)
        {
            try
            {
                // The using declaration disposes the connection when the try block ends, whether
                // acao completes or throws.
                using var connection = OracleDbConnection.GetConnection();
                // Open runs before acao, so every job receives an open connection; a failure to
                // open is caught and logged like any job error.
                connection.Open();
                await acao(connection);
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, not the stack trace or any inner exception.
                logger.Error("Erro ao executar " + job + ": " + ex.Message);
            }
        }
    }
}
