/*
 * Runs seven independent polling jobs as a hosted background service. At startup it opens and
 * closes one Oracle connection as a reachability check, then starts each job on a one-shot timer
 * that fires at once. Each timer callback hands its job to a controller method on the thread pool.
 * When that method finishes, the callback re-arms its own timer with a delay in seconds from
 * ConfigHelper, so the gap runs from the end of one run to the start of the next. A busy flag for
 * each job makes a callback return without work while that job's previous run is still marked
 * active.
 */
using selrolin.controllers;
using selrolin.service;
using log4net;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Timer = System.Threading.Timer;

namespace zalrodex
{
    public class SelroLinWorker : BackgroundService
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each timer is held in a field so it stays reachable for the life of the worker, can be
        /// re-armed from its own callback and can be disabled in StopAsync.
        /// </summary>
        private Timer? _timerVerificaMonitor;
        private Timer? _timerValidaPedidoTorderex;
        private Timer? _timerEnviaPedidoTorderex;
        private Timer? _timerBuscaPedidoTorderex;
        private Timer? _timerEnviaDadosStatusPedidoTorderex;
        private Timer? _timerEnviaDadosCliente;
        private Timer? _timerEnviaDevolucao;

        /// <summary>
        /// There is one busy flag per job. It is set before the job is queued and cleared in the
        /// job's finally block, whether the job succeeded or threw.
        /// </summary>
        private bool _isProcessingVerificaMonitorCallback = false;
        private bool _isProcessingValidaPedidoTorderexCallback = false;
        private bool _isProcessingEnviaPedidoTorderexCallback = false;
        private bool _isProcessingBuscaPedidoTorderexCallback = false;
        private bool _isProcessingEnviaDadosStatusPedidoTorderexCallback = false;
        private bool _isProcessingEnviaDadosClienteCallback = false;
        private bool _isProcessingEnviaDevolucaoCallback = false;



        /// <summary>
        /// Completes as soon as the timers are created, and the jobs then keep running on timer and
        /// thread-pool threads. stoppingToken is not consulted here.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {

            // The connection only proves the database is reachable before any job starts, and
            // using disposes it when ExecuteAsync returns.
            using var connection = OracleDbConnection.GetConnection();

            try
            {
                connection.Open();

            }
            catch (Exception e)
            {
                // When the open fails, the error is sent through Polly.SendLogAsync and logged as
                // serialized JSON, then rethrown. ExecuteAsync therefore faults and no timer is
                // created.
                await selrolin.service.Polly.SendLogAsync("erro SelroLinWorker", e);
                logger.Error("Erro ao executar SelroLinWorker: " + JsonConvert.SerializeObject(e));
                throw;
            }
            finally
            {

                // Runs on success and on failure, so the check never leaves the connection open.
                connection.Close();
            }

            // A dueTime of zero starts the job immediately, and an infinite period makes each
            // timer fire once until its callback calls Change again.
            _timerVerificaMonitor = new Timer(VerificaMonitorCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _timerValidaPedidoTorderex = new Timer(ValidaPedidoTorderexCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _timerEnviaPedidoTorderex = new Timer(EnviaPedidoTorderexCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _timerBuscaPedidoTorderex = new Timer(BuscaPedidoTorderexCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _timerEnviaDadosStatusPedidoTorderex = new Timer(EnviaDadosStatusPedidoTorderexCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _timerEnviaDadosCliente = new Timer(EnviaDadosClienteCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            _timerEnviaDevolucao = new Timer(EnviaDevolucaoCallback, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Every callback follows the same pattern: check the flag, set it, queue the controller
        /// call on the thread pool and return at once, which frees the timer thread.
        /// </summary>
        private void VerificaMonitorCallback(object state)
        {
            if (_isProcessingVerificaMonitorCallback)
            {
                return;
            }

            _isProcessingVerificaMonitorCallback = true;

            // The returned task is discarded, so an exception from the controller is not observed
            // here. The finally block still clears the flag and reschedules the timer.
            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.VerificaMonitor(state);
                }
                finally
                {
                    _isProcessingVerificaMonitorCallback = false;
                    // For example, if the configured value is 30 and the run takes 5 seconds, the
                    // next run starts about 35 seconds after this one started.
                    // Timeout.InfiniteTimeSpan keeps the timer one-shot.
                    _ = _timerVerificaMonitor?.Change(TimeSpan.FromSeconds(ConfigHelper.timerVerificaMonitor()), Timeout.InfiniteTimeSpan);
                }
            });
        }

        private void ValidaPedidoTorderexCallback(object state)
        {

            if (_isProcessingValidaPedidoTorderexCallback)
            {
                return;
            }

            _isProcessingValidaPedidoTorderexCallback = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.ValidaPedidoTorderex(state);
                }
                finally
                {
                    _isProcessingValidaPedidoTorderexCallback = false;
                    _ = _timerValidaPedidoTorderex?.Change(TimeSpan.FromSeconds(ConfigHelper.timerValidaPedidoTorderex()), Timeout.InfiniteTimeSpan);
                }
            });
        }

        private void EnviaPedidoTorderexCallback(object state)
        {
            if (_isProcessingEnviaPedidoTorderexCallback)
            {
                return;
            }

            _isProcessingEnviaPedidoTorderexCallback = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.EnviaPedidoTorderex(state);
                }
                finally
                {
                    _isProcessingEnviaPedidoTorderexCallback = false;
                    _ = _timerEnviaPedidoTorderex?.Change(TimeSpan.FromSeconds(ConfigHelper.timerEnviaPedidoTorderex()), Timeout.InfiniteTimeSpan);
                }
            });
        }

        private void BuscaPedidoTorderexCallback(object state)
        {
            if (_isProcessingBuscaPedidoTorderexCallback)
            {
                return;
            }

            _isProcessingBuscaPedidoTorderexCallback = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.BuscaPedidoTorderex(state);
                }
                finally
                {
                    _isProcessingBuscaPedidoTorderexCallback = false;
                    _ = _timerBuscaPedidoTorderex?.Change(TimeSpan.FromSeconds(ConfigHelper.timerBuscaPedidoTorderex()), Timeout.InfiniteTimeSpan);
                    // Forces a full garbage collection and waits for pending finalizers after
                    // every run of this job, before the thread-pool task ends.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            });
        }

        private void EnviaDadosStatusPedidoTorderexCallback(object state)
        {
            if (_isProcessingEnviaDadosStatusPedidoTorderexCallback)
            {
                return;
            }

            _isProcessingEnviaDadosStatusPedidoTorderexCallback = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.EnviaDadosStatusPedidoTorderex(state);
                }
                finally
                {
                    _isProcessingEnviaDadosStatusPedidoTorderexCallback = false;
                    _ = _timerEnviaDadosStatusPedidoTorderex?.Change(TimeSpan.FromSeconds(ConfigHelper.timerEnviaDadosStatusPedidoTorderex()), Timeout.InfiniteTimeSpan);
                    // Runs the same forced collection as BuscaPedidoTorderexCallback, after every
                    // run of this job.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            });
        }

        private void EnviaDadosClienteCallback(object state)
        {
            if (_isProcessingEnviaDadosClienteCallback)
            {
                return;
            }

            _isProcessingEnviaDadosClienteCallback = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.EnviaDadosCliente(state);
                }
                finally
                {
                    _isProcessingEnviaDadosClienteCallback = false;
                    _ = _timerEnviaDadosCliente?.Change(TimeSpan.FromSeconds(ConfigHelper.timerEnviaDadosCliente()), Timeout.InfiniteTimeSpan);
                }
            });
        }

        private void EnviaDevolucaoCallback(object state)
        {
            if (_isProcessingEnviaDevolucaoCallback)
            {
                return;
            }

            _isProcessingEnviaDevolucaoCallback = true;

            _ = Task.Run(async () =>
            {
                try
                {
                    await controller.EnviaDevolucao(state);
                }
                finally
                {
                    _isProcessingEnviaDevolucaoCallback = false;
                    _ = _timerEnviaDevolucao?.Change(TimeSpan.FromSeconds(ConfigHelper.timerEnviaDevolucao()), Timeout.InfiniteTimeSpan);
                }
            });
        }


        /// <summary>
        /// Setting dueTime to Timeout.Infinite stops further firings of each timer. Runs already
        /// queued are not awaited, and the timers are not disposed.
        /// </summary>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _ = _timerVerificaMonitor?.Change(Timeout.Infinite, 0);
            _ = _timerValidaPedidoTorderex?.Change(Timeout.Infinite, 0);
            _ = _timerEnviaPedidoTorderex?.Change(Timeout.Infinite, 0);
            _ = _timerBuscaPedidoTorderex?.Change(Timeout.Infinite, 0);
            _ = _timerEnviaDadosStatusPedidoTorderex?.Change(Timeout.Infinite, 0);
            _ = _timerEnviaDadosCliente?.Change(Timeout.Infinite, 0);
            _ = _timerEnviaDevolucao?.Change(Timeout.Infinite, 0);

            // The base call cancels stoppingToken and waits for ExecuteAsync, which normally
            // returned right after it created the timers.
            await base.StopAsync(stoppingToken);
        }


    }
}
