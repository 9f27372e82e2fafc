/*
 * Tests the selrolin worker and service pieces: starting SelroLinWorker and waiting for its timers
 * to write rows, stopping on a broken connection string, the monitor check, encryption of plain
 * keys in appsettings.json, and how 4xx and 5xx replies to an authorization post are logged and
 * retried. Each test changes configuration or reflected static state through Ambiente and puts it
 * back in finally blocks, because every test shares one appsettings.json and one database.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using selrolin.controllers;
using selrolin.tools;
using zalrodex;

namespace selrolin.Tests;

// Inicio do worker, monitor, configuracao criptografada, erros e novas tentativas
public class ServicoTests
{
    [Fact]
    public async Task Worker_AbreOBancoEDisparaTodosOsTimers()
    {
        Ambiente.Limpa();
        Ambiente.Enfileira(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pedidos.json")));
        Ambiente.Sql("INSERT INTO prcv_cliente (cod_interno, name, type, document, citycode, statecode, dta_inclusao) VALUES (501, 'Mercado', 2, '123', 1, 'SP', LOCALTIMESTAMP)");
        // as chaves ja criptografadas: os timers nao regravam o appsettings.json enquanto outros o leem
        EncryptedSettings.FunctionKey();
        EncryptedSettings.FunctionMonitorKey();
        var worker = new SelroLinWorker();

        // The test passes once the timers have stored the queued order and the customer's control
        // row.
        await worker.StartAsync(CancellationToken.None);
        try
        {
            await Ambiente.Espera(() => Ambiente.Valor("SELECT count(*) FROM prct_orders") == "1" && Ambiente.Valor("SELECT count(*) FROM prc_enviocliente") == "1");
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            // Gives work started by the timers time to end before the next test truncates the
            // tables.
            await Task.Delay(2000);
        }
    }

    [Fact]
    public async Task Worker_SemBancoPostaOErroNoLogEPara()
    {
        Ambiente.Limpa();
        // A wrong password makes opening the database fail; finally puts back the working string.
        Ambiente.Configura("ConnectionStrings:DefaultConnection", Ambiente.Banco.Replace("Password=consinco", "Password=errada"));
        try
        {
            var worker = new SelroLinWorker();
            var erro = await Record.ExceptionAsync(async () =>
            {
                await worker.StartAsync(CancellationToken.None);
                // ExecuteTask is the background task started by StartAsync, so awaiting it brings
                // out the exception raised in the worker.
                await worker.ExecuteTask!;
            });
            Assert.NotNull(erro);
            Assert.Contains("erro SelroLinWorker", Ambiente.Logs());
        }
        finally
        {
            Ambiente.Configura("ConnectionStrings:DefaultConnection", Ambiente.Banco);
        }
    }

    [Fact]
    public async Task VerificaMonitor_SoProcuraOPowershellQuandoOMonitorExiste()
    {
        Ambiente.Limpa();
        // The private static dateControl is cleared by reflection before each call so the check
        // runs again.
        var controle = typeof(selrolin.service.Monitor).GetProperty("dateControl", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Two GetParent calls go from "/x/bin/" to "/x/bin" and then to "/x", so the executable
        // sits in "/x/MonitorService".
        string monitor = Path.Combine(Directory.GetParent(Directory.GetParent(AppContext.BaseDirectory)!.FullName)!.FullName, "MonitorService", "tortador.distributor.monitor.service.exe");

        controle.SetValue(null, null);
        await controller.VerificaMonitor(null);
        // With no executable present, no log is posted at all.
        Assert.Empty(Ambiente.Gravados("/log"));

        Directory.CreateDirectory(Path.GetDirectoryName(monitor)!);
        // An empty file is enough to count as an existing monitor.
        File.WriteAllText(monitor, "");
        controle.SetValue(null, null);
        try
        {
            await controller.VerificaMonitor(null);
        }
        finally
        {
            File.Delete(monitor);
        }
        Assert.Contains("Powershell não encontrado", Ambiente.Logs());
    }

    [Fact]
    public void EncryptedSettings_CriptografaOValorPuroNaPrimeiraLeitura()
    {
        Ambiente.Limpa();
        Ambiente.Configura("ApiSettings:Key", "chave-gateway");

        Assert.Equal("chave-gateway", EncryptedSettings.FunctionKey());
        // After the first read the stored value is no longer the plain key, yet the next read
        // still returns it decrypted.
        Assert.NotEqual("chave-gateway", Ambiente.Configuracao("ApiSettings:Key"));
        Assert.Equal("chave-gateway", EncryptedSettings.FunctionKey());

        // chave pura que tambem e base64 valido: nao decifra e e criptografada como as outras
        Ambiente.Configura("ApiSettings:Key", "AbCdEfGh12345678");
        // Both reads must return the same value although the string is valid base64.
        Assert.Equal("AbCdEfGh12345678", EncryptedSettings.FunctionKey());
        Assert.Equal("AbCdEfGh12345678", EncryptedSettings.FunctionKey());
        Ambiente.Configura("ApiSettings:Key", "chave-gateway");
    }

    [Fact]
    public async Task Resposta4xx_LogaNoMonitorERemoveOPedido()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("R4", "1", ("1", 1, 1, 5m));
        Ambiente.Validado();
        Ambiente.Responde(400);

        await controller.EnviaPedidoTorderex(null);

        // A 400 reply is not retried: exactly one post.
        Assert.Single(Ambiente.Gravados("/orderAuthorization"));
        Assert.Matches("R4.*enviaPedidoTorderexOk", Ambiente.Logs());
        // a mensagem com o contexto serializado (com aspas) chega ao monitor como JSON valido
        Assert.Matches("R4.*enviaPedidoTorderexOk", JsonNode.Parse(Ambiente.Gravados("/log").Single()["_lstItnesIntegracao"]![0]!["_jsonIntegracao"]!.ToString())!["message"]!.ToString());
        Assert.Equal("0", Ambiente.Valor("SELECT count(*) FROM prct_orders"));
    }

    [Fact]
    public async Task Resposta5xx_RepeteRetryCountVezesEDepoisLoga()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("R5", "1", ("1", 1, 1, 5m));
        Ambiente.Validado();
        Ambiente.Responde(503);

        await controller.EnviaPedidoTorderex(null);

        // A 503 gives one first attempt plus two repeats, three posts in all.
        Assert.Equal(1 + 2, Ambiente.Gravados("/orderAuthorization").Count);
        Assert.Matches("R5.*enviaPedidoTorderexOk", Ambiente.Logs());
        // o log vem depois da ultima tentativa
        Assert.EndsWith("/log", Ambiente.Rotas().Last());
    }
}
