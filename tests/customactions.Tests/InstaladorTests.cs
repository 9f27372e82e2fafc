/*
 * Exercises the installer end to end and the static BusinessCustomActions checks it relies on,
 * using folders and parameters from Instalacao. Each test resets the state it reads, either by
 * clearing recorded requests and the service-state file or by building a new folder, and then
 * checks the files written into that folder, the recorded HTTP calls or the exception messages.
 * Values the installer encrypts are read back with the same CryptographyBusiness instance
 * BusinessCustomActions uses.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using tortador.distributor.installer.consinco.customactions;

namespace customactions.Tests;

// Instalacao, desinstalacao, logs e as validacoes de chave e de banco em que a instalacao se apoia
public class InstaladorTests
{
    /// <summary>
    /// The same instance the installer uses for encryption, so Decrypt can reverse what was written
    /// to .config.
    /// </summary>
    private static readonly tortador.distributor.monitor.business.CryptographyBusiness cripto = BusinessCustomActions.cryptographyBusiness;

    /// <summary>
    /// Reads the ConectionString key (spelled exactly as the installer writes it) from the
    /// monitor's JSON config and decrypts it.
    /// </summary>
    private static string ConexaoGravada(string pasta) =>
        cripto.Decrypt((string)JObject.Parse(File.ReadAllText(pasta + "MonitorService/.config"))["ConectionString"]);

    /// <summary>
    /// Expects DataBaseValidation to throw any exception type and returns only its message; the
    /// host and schema are fixed, so each case varies only mode, port, database and credentials.
    /// </summary>
    private static string ErroDoBanco(bool sid, string porta, string banco, string usuario, string senha) =>
        Assert.ThrowsAny<Exception>(() => BusinessCustomActions.DataBaseValidation(sid, "127.0.0.1", porta, banco, usuario, senha, "CONSINCO")).Message;

    [Fact]
    public void Install_ConfiguraMonitorEServicoCriaServicosERegistraVersao()
    {
        // Both resets are needed because the asserts count recorded requests and lines in the
        // state file, which earlier tests may have filled.
        Instalacao.Limpa();
        File.Delete(Instalacao.EstadoSc);
        string pasta = Instalacao.Nova();

        Instalacao.Instala(pasta, "DIST001");

        var config = JObject.Parse(File.ReadAllText(pasta + "MonitorService/.config"));
        // Joining the four values with "|" turns the code, service name and both decrypted keys
        // into a single comparison.
        Assert.Equal("DIST001|Norvia - Integradora Consinco|chave-monitor|chave-gateway", string.Join("|", config["DistributorCode"], config["ServiceName"],
            cripto.Decrypt((string)config["FunctionKeyMonitor"]), cripto.Decrypt((string)config["FunctionKeyGateway"])));
        Assert.Contains("(SID = consinco_instalacao)", ConexaoGravada(pasta));
        // The installed appsettings.json must have no "{{" left over, meaning all template markers
        // were filled in.
        Assert.DoesNotContain("{{", File.ReadAllText(pasta + "IntegradoraConsinco/appsettings.json"));
        // The installation is expected to register exactly two services in the state file.
        Assert.Equal(2, Instalacao.Servicos().Count);
        // Single also checks that the version status was posted exactly once.
        Assert.Equal("{\"Version\":3}", (string)Instalacao.Gravados("/DIST001/installationStatus").Single()["corpo"]);
        Assert.NotEmpty(Instalacao.Gravados("/DIST001/log"));
    }

    [Fact]
    public void DistributorValidation_GravaAPastaDeTrabalhoComoFoiDada()
    {
        // uma pasta com as \ do Windows (o MONO_IOMAP=all as traduz nos acessos a arquivo)
        BusinessCustomActions.directory = Instalacao.Nova().Replace('/', '\\');
        BusinessCustomActions.keyDistributor = "DIST001";

        BusinessCustomActions.DistributorValidation();

        // The WorkFolder value must match the directory string character for character,
        // backslashes included.
        Assert.Equal(BusinessCustomActions.directory, (string)JObject.Parse(File.ReadAllText(BusinessCustomActions.directory + "MonitorService/.config"))["WorkFolder"]);
    }

    [Fact]
    public void CreateWindowsServices_ServicoQueNaoPodeSerCriadoParaAInstalacao()
    {
        // With this name already listed in the state file, creating the service is expected to
        // fail.
        File.WriteAllLines(Instalacao.EstadoSc, new[] { "Norvia - Integradora Consinco" });
        BusinessCustomActions.directory = Instalacao.Nova();

        // Assert.Throws only passes for the exact type Exception, not for a subclass.
        var erro = Assert.Throws<Exception>(() => BusinessCustomActions.CreateWindowsServices());

        Assert.Equal("Não foi possível criar o serviço Norvia - Integradora Consinco.", erro.Message);
    }

    [Fact]
    public void Uninstall_RemoveOsDoisServicos()
    {
        File.WriteAllLines(Instalacao.EstadoSc, new[] { "Norvia - Monitor Consinco", "Norvia - Integradora Consinco" });

        Instalacao.Installer(Instalacao.Nova()).Uninstall(null);

        // Polled rather than checked once, so the service entries may disappear some time after
        // Uninstall returns.
        Instalacao.Espera(() => Instalacao.Servicos().Count == 0);
    }

    [Fact]
    public void Log_PostaNoMonitorEGravaNoArquivoLocal()
    {
        Instalacao.Limpa();
        string pasta = Instalacao.Validada();

        BusinessCustomActions.Log("INFO_TESTE", "mensagem do teste");
        BusinessCustomActions.LogFile("ERRO_LOCAL", "so no arquivo");

        // Single confirms that only Log posted to the monitor, while LogFile wrote to
        // installer.log alone.
        var log = Instalacao.Gravados("/DIST001/log").Single();
        Assert.Equal("chave-monitor", (string)log["chave"]);
        var corpo = JObject.Parse((string)log["corpo"]);
        // The monitor body carries status 1, the first argument as integration key and the second
        // as its JSON text.
        Assert.Equal("1|INFO_TESTE|mensagem do teste", string.Join("|", corpo["_statusCode"], corpo["_lstItnesIntegracao"][0]["_chaveIntegracao"], corpo["_lstItnesIntegracao"][0]["_jsonIntegracao"]));
        Assert.Contains("ERRO_LOCAL  -  so no arquivo", File.ReadAllText(pasta + "installer.log"));
    }

    [Fact]
    public void Install_ChaveVaziaOuDesconhecidaParaAInstalacao()
    {
        // Each call gets a new folder; an empty key and a key the gateway does not know fail with
        // different messages.
        Assert.Equal("A chave do distribuidor não foi informada.", Assert.Throws<InstallException>(() => Instalacao.Instala(Instalacao.Nova(), "")).Message);
        Assert.Equal("A chave do distribuidor NAOEXISTE é inválida.", Assert.Throws<InstallException>(() => Instalacao.Instala(Instalacao.Nova(), "NAOEXISTE")).Message);
    }

    [Fact]
    public void DataBaseValidation_TraduzOsErrosOra()
    {
        // Sets the folder and distributor key that DataBaseValidation relies on.
        Instalacao.Validada();

        // Wrong password, unknown database by SID, unknown database by service name, and port 1
        // with no listener each map to their own message.
        Assert.Equal("Usuário ou senha inválidos para o usuário postgres do banco de dados.", ErroDoBanco(true, "5433", "consinco_instalacao", "postgres", "errada"));
        Assert.Equal("A instância nada do banco de dados não foi encontrada.", ErroDoBanco(true, "5433", "nada", "postgres", "consinco"));
        Assert.Equal("A instância nada do banco de dados não foi encontrada.", ErroDoBanco(false, "5433", "nada", "postgres", "consinco"));
        Assert.Equal("Não foi possível conectar ao banco de dados. Erro: ORA-12541", ErroDoBanco(true, "1", "consinco_instalacao", "postgres", "consinco"));
    }

    [Fact]
    public void DataBaseValidation_GravaAConexaoPorSidEPorServiceName()
    {
        // Covers both connection modes, using a fresh validated folder each time so the second run
        // does not read the first one's config.
        foreach (var (sid, dados) in new[] { (true, "SID"), (false, "SERVICE_NAME") })
        {
            string pasta = Instalacao.Validada();

            // The host padded with spaces must come out trimmed in the stored Data Source.
            Assert.True(BusinessCustomActions.DataBaseValidation(sid, " 127.0.0.1 ", "5433", "consinco_instalacao", "postgres", "consinco", "CONSINCO"));

            Assert.Equal("Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = 127.0.0.1)(PORT = 5433)))" +
                $"(CONNECT_DATA = ({dados} = consinco_instalacao))); User ID=postgres; Password=consinco", ConexaoGravada(pasta));
        }
    }

    [Fact]
    public void DataBasePrivilegesValidation_ListaAsPermissoesQueFaltam()
    {
        Instalacao.Validada();
        // Connects as the "consulta" user so the privilege check below has grants that are
        // missing; the return value is not checked here.
        BusinessCustomActions.DataBaseValidation(true, "127.0.0.1", "5433", "consinco", "consulta", "consulta", "CONSINCO");

        Assert.False(BusinessCustomActions.DataBasePrivilegesValidation(out string mensagem));

        Assert.StartsWith("O usuário do banco de dados não tem as permissões necessárias:", mensagem);
        Assert.Contains("• Criação de tabelas, Criação de Views, Criação de Procedures", mensagem);
        // Each missing grant should appear on its own bullet line, which the [^\n]* part of the
        // pattern enforces.
        foreach (string linha in new[] { "SYNONYMS PARA: .*PRCV_ORDERS", "INSERT PARA: .*PRCT_ORDERS", "UPDATE PARA: .*PRCT_ORDERS", "DELETE PARA: .*PRCT_ORDERS", "EXECUTE PARA: .*PRCP_CONSISTENCIA" })
            Assert.Matches("• [^\n]*" + linha, mensagem);
    }
}
