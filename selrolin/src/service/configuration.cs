/*
 * Exposes the service's settings as static getters over one configuration root loaded from
 * appsettings.json in the application's base directory. Most getters look up a colon-separated
 * key, which is a nested JSON path, on every call, so with reloadOnChange later calls see edits to
 * the file. The URL builders combine a base address, an endpoint template and the distributor
 * code. Integer settings are parsed strictly and throw when missing or malformed, except the
 * monitor timer, which has a default. List settings fall back to empty lists.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using selrolin.tools;

namespace selrolin.service;

public static class ConfigHelper
{
    /// <summary>
    /// The root is built once during type initialization. Because the file is optional, a missing
    /// appsettings.json gives an empty root whose lookups return null instead of failing here.
    /// </summary>
    private static readonly IConfigurationRoot configuration = GetConfiguration();
    private static IConfigurationRoot GetConfiguration()
    {
        var builder = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
        return builder.Build();
    }

    public static string GetApiBaseUrl()
    {
        return configuration["ApiSettings:BaseUrl"];
    }

    public static string GetApiBaseMonitor()
    {
        return configuration["ApiSettings:BaseUrlMonitor"];
    }

    public static string GetCodigoDistribuidor()
    {
        return configuration["ApiSettings:codigoDistribuidor"];
    }

    public static string GetOrderAuthorizationEndpoint()
    {
        return configuration["ApiSettings:Endpoints:OrderAuthorization"];
    }

    public static string GetClienteEndpoint()
    {
        return configuration["ApiSettings:Endpoints:OrderCliente"];
    }

    public static string GetOrderStatusEndpoint()
    {
        return configuration["ApiSettings:Endpoints:OrderStatus"];
    }

    public static string GetProductReturnEndpoint()
    {
        return configuration["ApiSettings:Endpoints:ProductReturn"];
    }

    public static string GetLogEndpoint()
    {
        return configuration["ApiSettings:Endpoints:logger"];
    }

    public static string GetApiKey()
    {
        // The API keys come from EncryptedSettings, not from the JSON file.
        return EncryptedSettings.FunctionKey();
    }

    public static string GetApiKeyMonitor()
    {
        return EncryptedSettings.FunctionMonitorKey();
    }

    public static string GetApiHeader()
    {
        return configuration["ApiSettings:header"];
    }

    /// <summary>
    /// Each SQL statement in the repository puts this value directly in front of table, view and
    /// procedure names with no separator, so a schema prefix returned here must carry its own
    /// trailing dot.
    /// </summary>
    public static string GetApiPrefix()
    {
        //Producao
        return "";
    }

    public static int GetRetryCount()
    {
        // int.Parse throws ArgumentNullException when the key is absent and FormatException for
        // non-numeric text. Polly reads both retry settings while initializing its static
        // policies, so a failure here shows up there.
        return int.Parse(configuration["PollySettings:RetryCount"]);
    }

    public static int GetRetryDelayInSeconds()
    {
        return int.Parse(configuration["PollySettings:RetryDelayInSeconds"]);
    }

    //timers
    public static int timerValidaPedidoTorderex()
    {
        //passado nas discussoes que o melhor timer é o de validar o pedido primeiro, e depois enviar os que já foram validados.
        return int.Parse(configuration["timerSettings:ValidaPedidoTorderex"]);
    }

    public static int timerEnviaPedidoTorderex()
    {
        //passado nas discussoes que o melhor timer é o de validar o pedido primeiro, e depois enviar os que já foram validados.
        return int.Parse(configuration["timerSettings:EnviaPedidoTorderex"]);
    }

    public static int timerBuscaPedidoTorderex()
    {
        //valida os pedidos que ainda não foram marcados, ou tem precisa estar com status diferente de enviado 
        return int.Parse(configuration["timerSettings:BuscaPedidoTorderex"]);
    }

    public static int timerEnviaDadosStatusPedidoTorderex()
    {
        //envia status dos pedidos para a api de cada distribuidor
        return int.Parse(configuration["timerSettings:EnviaDadosStatusPedidoTorderex"]);
    }

    public static int timerEnviaDadosCliente()
    {
        //Atualiza a tabela de auxilio a validação e envio de cliente
        return int.Parse(configuration["timerSettings:EnviaDadosCliente"]);
    }

    public static int timerEnviaDevolucao()
    {
        //envia as devoluções para api de cada distribuidor
        return int.Parse(configuration["timerSettings:EnviaDevolucao"]);
    }

    /// <summary>
    /// Unlike the other timers, a missing or non-numeric value falls back to 300 instead of
    /// throwing.
    /// </summary>
    public static int timerVerificaMonitor()
    {
        //verifica o monitor
        return int.TryParse(configuration["timerSettings:VerificaMonitor"], out var value) ? value : 300;
    }

    public static List<int> GetSegmentosFV()
    {
        // Get returns null when the section is absent, and the ?? guarantees that callers receive
        // a list.
        var segments = configuration.GetSection("segmentos:1FV").Get<List<int>>();
        return segments ?? new List<int>();
    }

    public static List<int> GetsegmentosECOMMERCE()
    {
        var segments = configuration.GetSection("segmentos:2ECOMMERCE").Get<List<int>>();
        return segments ?? new List<int>();
    }

    public static List<int> GetsegmentosTELEMARKETING()
    {
        var segments = configuration.GetSection("segmentos:3TELEMARKETING").Get<List<int>>();
        return segments ?? new List<int>();
    }

    public static List<int> GetsegmentosPDV()
    {
        var segments = configuration.GetSection("segmentos:4PDV").Get<List<int>>();
        return segments ?? new List<int>();
    }

    //url normal
    public static string GetApiUrlPedido()
    {
        // The base URL and the endpoint are joined first, and the result is used as the format
        // string, so {0} anywhere in either is replaced by the distributor code. Example: base B,
        // endpoint /orders/{0} and code 12 give B/orders/12. Any other brace in the configured
        // values makes string.Format throw FormatException.
        return string.Format(GetApiBaseUrl() + GetOrderAuthorizationEndpoint(), GetCodigoDistribuidor());
    }

    public static string GetApiUrlPedidoAtualizaStatus()
    {
        return string.Format(GetApiBaseUrl() + GetOrderStatusEndpoint(), GetCodigoDistribuidor());
    }

    public static string PostBaixaPedidoComProblema()
    {
        // Builds exactly the same URL as GetApiUrlPedido, from the OrderAuthorization endpoint.
        return string.Format(GetApiBaseUrl() + GetOrderAuthorizationEndpoint(), GetCodigoDistribuidor());
    }

    public static string GetApiUrlCliente()
    {
        return string.Format(GetApiBaseUrl() + GetClienteEndpoint(), GetCodigoDistribuidor());
    }

    public static string GetApiUrlDevolucao()
    {
        return string.Format(GetApiBaseUrl() + GetProductReturnEndpoint(), GetCodigoDistribuidor());
    }

    public static string GetApiUrlLog()
    {
        // Uses the monitor base address instead of the main one and is paired with
        // GetApiKeyMonitor in Polly.SendLogAsync.
        return string.Format(GetApiBaseMonitor() + GetLogEndpoint(), GetCodigoDistribuidor());
    }
    
    //validador de itens
    public static string GetValidaPreco()
    {
        return configuration["validadorPrecoEstoque:preco"];
    }
    public static string GetValidaEstoque()
    {
        return configuration["validadorPrecoEstoque:estoque"];
    }
}
