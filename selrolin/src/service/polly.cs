/*
 * Provides the HTTP retry and fallback layer and the remote error logger used across the service.
 * SendLogAsync posts a JSON envelope to the monitor API, and the repository calls it from its
 * catch blocks. combinedPolicy nests three Polly policies: the innermost retries timeouts and
 * server errors, the middle one logs what still fails after the last attempt and passes it on, and
 * the outer one logs client errors and replaces them with a fixed 400 response. The retry count
 * and delay are read only once, when the static fields initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using selrolin.model;
using log4net;
using Newtonsoft.Json;
using Polly;
using Polly.Fallback;
using Polly.Retry;

namespace selrolin.service;

public static class Polly
{
    private static readonly HttpClient httpClient = new HttpClient();
    private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public static async Task SendLogAsync(string message, Exception ex = null)
    {
        var mensagem = "";
        // The message is embedded as a quoted, escaped JSON string, while the exception is
        // serialized and then quoted again, so stackTrace holds JSON text as a string. Example:
        // message "x" with no exception gives {\r\n  "message": "x"\r\n  }, which is escaped once
        // more inside _jsonIntegracao.
        mensagem += message == null ? "{ " : "{\r\n  \"message\": " + JsonConvert.ToString(message) + "\r\n ";
        mensagem += ex == null ? " }" : ", \"stackTrace\": " + JsonConvert.ToString(JsonConvert.SerializeObject(ex)) + "}";

        var content = new StringContent(JsonConvert.SerializeObject(new
        {
            _statusCode = 2,
            _lstItnesIntegracao = new[]
            {
                new
                {
                    _chaveIntegracao = "UNEXPECTED_ERROR",
                    _jsonIntegracao = mensagem
                }
            }
        }), System.Text.Encoding.UTF8, "application/json");

        // O header da chave vai na própria requisição: o httpClient é compartilhado pelos timers
        var request = new HttpRequestMessage(HttpMethod.Post, ConfigHelper.GetApiUrlLog()) { Content = content };
        request.Headers.Add(ConfigHelper.GetApiHeader(), ConfigHelper.GetApiKeyMonitor());
        var response = await httpClient.SendAsync(request);

        // A rejected send is only logged locally and does not throw, but exceptions raised by
        // SendAsync itself still reach the caller.
        if (!response.IsSuccessStatusCode)
        {
            var responseContent = await response.Content.ReadAsStringAsync(); // Captura o conteúdo da resposta
            logger.Error($"Erro ao enviar o log: StatusCode={(int)response.StatusCode}, Content={responseContent}");
        }
    }

    // logs
    private static async Task Log(DelegateResult<HttpResponseMessage> outcome, Context context)
    {
        // Callers must put OrderCode and FunctionName in the Polly context, because the context
        // indexer throws for a missing key before any of the guarded steps below run.
        string logMessage = $"Erro HTTP {outcome.Result.StatusCode}, pedido: {context["OrderCode"]}, funcao: {context["FunctionName"]}.";
        logger.Error(logMessage);

        try
        {
            var responseContent = await outcome.Result.Content.ReadAsStringAsync();
            logMessage = "Content: " + responseContent;
            logger.Error(logMessage);
        }
        catch (System.Exception e)
        {
            logger.Error("Erro Content:", e);
        }

        try
        {
            Dictionary<string, dynamic> dict = context?.Keys.ToDictionary(k => k, k => context[k]);
            logMessage = "Context: " + JsonConvert.SerializeObject(dict);
            logger.Error(logMessage);
        }
        catch (System.Exception e)
        {
            logger.Error("Erro Context:", e);
        }

        try
        {
            logMessage = "Context SerializeObject: " + JsonConvert.SerializeObject(context);
            logger.Error(logMessage);
        }
        catch (System.Exception e)
        {
            logger.Error("Erro Context SerializeObject:", e);
        }

        // Only the last message assigned reaches the monitor: the serialized context if that step
        // succeeded, otherwise an earlier message.
        await SendLogAsync(logMessage);
    }

    // 408 e 5xx: repetidos pelo retry e, se restarem depois da última tentativa, logados
    private static readonly Func<HttpResponseMessage, bool> timeoutOuErroServidor = r =>
        r.StatusCode == HttpStatusCode.RequestTimeout || (int)r.StatusCode >= 500;

    // 408
    private static readonly AsyncRetryPolicy<HttpResponseMessage> retry408Policy = Policy
        .HandleResult(timeoutOuErroServidor)
        .WaitAndRetryAsync(
            ConfigHelper.GetRetryCount(),
            retryAttempt => TimeSpan.FromSeconds(ConfigHelper.GetRetryDelayInSeconds())
        );

    // 408 e 5xx que restam depois da última tentativa: loga e devolve a mesma resposta
    private static readonly AsyncFallbackPolicy<HttpResponseMessage> logAfterRetryPolicy = Policy
        .HandleResult(timeoutOuErroServidor)
        .FallbackAsync(
            (outcome, context, cancellationToken) => Task.FromResult(outcome.Result),
            async (outcome, context) =>
            {
                // Runs only after the retry layer has given up on a 408 or 5xx. The fallback
                // action returns that same response, so the caller still sees the real status.
                await Log(outcome, context);
            }
        );

    // 400 - 499
    private static readonly AsyncFallbackPolicy<HttpResponseMessage> fallbackFor400Policy = Policy
        .HandleResult<HttpResponseMessage>(r =>
            (int)r.StatusCode >= 400 && r.StatusCode != HttpStatusCode.RequestTimeout && (int)r.StatusCode < 500)
        .FallbackAsync(
            new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.BadRequest,
                Content = new StringContent("Erro de envio para API Torderex")
            },
            async (outcome, context) =>
            {
                // Client errors other than 408 are never retried. After logging, the caller gets a
                // new 400 response with fixed text, so a 404 or a 422 arrives as 400.
                await Log(outcome, context);
            }
        );

    /// <summary>
    /// WrapAsync lists policies from outermost to innermost, so the retry policy is applied first.
    /// Example with RetryCount 3: a 503 is tried four times, then logged by the middle policy and
    /// returned as 503, which the outer policy ignores. A 404 passes through untouched until the
    /// outer policy logs it and replaces it.
    /// </summary>
    public static readonly IAsyncPolicy<HttpResponseMessage> combinedPolicy = Policy.WrapAsync(fallbackFor400Policy, logAfterRetryPolicy, retry408Policy);
}
