/*
 * Tests the settings reader and writer and the encryption class against real files. The
 * constructor rebuilds the MonitorService, IntegradoraConsinco and IntegradoraWinthor folders
 * beside the test base folder. It then writes a monitor .config whose connection string and keys
 * are encrypted. Helpers add a Consinco appsettings.json or a Winthor exe.config only where a test
 * needs one, and read values back as JSON or XML. Because every test instance deletes and rewrites
 * the same folders, tests using that layout cannot run at the same time.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using Newtonsoft.Json.Linq;
using tortador.distributor.monitor.business;

namespace customactions.Tests;

// Leitura e atualizacao das configuracoes (pastas da instalacao ao lado da pasta dos testes) e criptografia
public class ConfiguracoesTests
{
    /// <summary>
    /// Raiz is built by plain string concatenation, so Instalacao.Base must end with a path
    /// separator for "../" to reach its parent.
    /// </summary>
    private static readonly string Raiz = Instalacao.Base + "../";
    private readonly CryptographyBusiness cripto = new CryptographyBusiness();

    public ConfiguracoesTests()
    {
        // Deleting and recreating each folder gives every test an empty layout, so a file such as
        // appsettings.json left by an earlier test cannot affect the next one.
        foreach (string pasta in new[] { "MonitorService", "IntegradoraConsinco", "IntegradoraWinthor" })
        {
            if (Directory.Exists(Raiz + pasta))
                Directory.Delete(Raiz + pasta, true);
            Directory.CreateDirectory(Raiz + pasta);
        }
        // The secrets are encrypted with the same CryptographyBusiness instance the tests later
        // use to decrypt, while the code and the URLs stay plain text.
        File.WriteAllText(Raiz + "MonitorService/.config", new JObject
        {
            ["DistributorCode"] = "DIST001", ["ConectionString"] = cripto.Encrypt("conexao"), ["FunctionKeyGateway"] = cripto.Encrypt("gw"),
            ["ApiGateway"] = "https://gw/", ["FunctionKeyMonitor"] = cripto.Encrypt("mon"), ["ApiMonitor"] = "https://mon/"
        }.ToString());
    }

    /// <summary>
    /// The Consinco file starts with empty values and the schema prefix CONSINCO, which the read
    /// test and the partial-update test expect back.
    /// </summary>
    private static void Consinco() => File.WriteAllText(Raiz + "IntegradoraConsinco/appsettings.json",
        "{ \"ConnectionStrings\": { \"DefaultConnection\": \"\", \"prefixConnection\": \"CONSINCO\" }, \"ApiSettings\": { \"Key\": \"\", \"keyMonitor\": \"\", \"BaseUrl\": \"\", \"BaseUrlMonitor\": \"\" } }");

    private static void Winthor() => File.WriteAllText(Raiz + "IntegradoraWinthor/IntegradoraTorderexWinthor.Service.exe.config",
        "<configuration><appSettings><add key=\"Winthor_Conexao\" value=\"\" /><add key=\"TorderexTortador_Token\" value=\"\" />" +
        "<add key=\"Winthor_Schema\" value=\"WINTHOR\" /><add key=\"TorderexTortador_URL\" value=\"\" /></appSettings></configuration>");

    private static JObject Json(string arquivo) => JObject.Parse(File.ReadAllText(Raiz + arquivo));

    /// <summary>
    /// Single throws unless exactly one add element has the key, so a missing or duplicated key
    /// fails the test.
    /// </summary>
    private static string Winthor(string chave) =>
        XDocument.Load(Raiz + "IntegradoraWinthor/IntegradoraTorderexWinthor.Service.exe.config").Descendants("add").Single(e => (string)e.Attribute("key") == chave).Attribute("value").Value;

    [Fact]
    public void FileSettings_LeOMonitorDecifradoEOSchemaDoConsinco()
    {
        Consinco();

        var settings = new FileSettingsBusiness();

        // Joining with | checks all seven values in one assertion: the three secrets must come
        // back decrypted, and the schema must come from the Consinco prefix.
        Assert.Equal("DIST001|conexao|gw|https://gw/|mon|https://mon/|CONSINCO", string.Join("|", settings.DistributorCode, settings.ConnectionString,
            settings.FunctionKeyGateway, settings.ApiGateway, settings.FunctionKeyMonitor, settings.ApiMonitor, settings.Schema));
    }

    [Fact]
    public void FileSettings_SchemaDoWinthorESemMonitorArquivoNaoEncontrado()
    {
        Winthor();
        // The constructor left only the Winthor file present, so the schema here can only come
        // from Winthor_Schema.
        Assert.Equal("WINTHOR", new FileSettingsBusiness().Schema);

        File.Delete(Raiz + "MonitorService/.config");
        // Without the monitor file the constructor itself throws FileNotFoundException instead of
        // returning empty settings.
        Assert.Throws<FileNotFoundException>(() => new FileSettingsBusiness());
    }

    [Fact]
    public void UpdateSettings_GravaMonitorWinthorEConsinco()
    {
        Consinco();
        Winthor();

        // The arguments in order are connection, gateway key, monitor key, schema, gateway URL and
        // monitor URL.
        new FileSettingsBusiness().UpdateSettings("nova", "gw2", "mon2", "SCH", "https://gw2", "https://mon2/");

        var monitor = Json("MonitorService/.config");
        Assert.Equal("nova|gw2|mon2|https://gw2|https://mon2/", string.Join("|", cripto.Decrypt((string)monitor["ConectionString"]),
            cripto.Decrypt((string)monitor["FunctionKeyGateway"]), cripto.Decrypt((string)monitor["FunctionKeyMonitor"]), monitor["ApiGateway"], monitor["ApiMonitor"]));
        Assert.Equal("nova|gw2|SCH|https://gw2", string.Join("|", cripto.Decrypt(Winthor("Winthor_Conexao")), cripto.Decrypt(Winthor("TorderexTortador_Token")), Winthor("Winthor_Schema"), Winthor("TorderexTortador_URL")));
        var consinco = Json("IntegradoraConsinco/appsettings.json");
        Assert.Equal("nova|SCH|gw2|mon2|https://gw2/distributor/{0}|https://mon2/monitor/distributor/{0}", string.Join("|",
            cripto.Decrypt((string)consinco["ConnectionStrings"]["DefaultConnection"]), consinco["ConnectionStrings"]["prefixConnection"],
            cripto.Decrypt((string)consinco["ApiSettings"]["Key"]), cripto.Decrypt((string)consinco["ApiSettings"]["keyMonitor"]),
            consinco["ApiSettings"]["BaseUrl"], consinco["ApiSettings"]["BaseUrlMonitor"]));
    }

    [Fact]
    public void UpdateSettings_SoChavesEConexaoMantemEnderecosESchema()
    {
        Consinco();

        // The three-argument form replaces only the connection and the keys; the Consinco schema,
        // the empty URLs and the monitor's ApiGateway stay as written.
        new FileSettingsBusiness().UpdateSettings("nova", "gw2", "mon2");

        var consinco = Json("IntegradoraConsinco/appsettings.json");
        // The expected text ends in "||" because BaseUrl and BaseUrlMonitor are still empty
        // strings.
        Assert.Equal("nova|CONSINCO||", string.Join("|", cripto.Decrypt((string)consinco["ConnectionStrings"]["DefaultConnection"]),
            consinco["ConnectionStrings"]["prefixConnection"], consinco["ApiSettings"]["BaseUrl"], consinco["ApiSettings"]["BaseUrlMonitor"]));
        Assert.Equal("https://gw/", (string)Json("MonitorService/.config")["ApiGateway"]);
    }

    [Fact]
    public void Cryptography_CifraComAChaveProtegidaEDevolveTextoPuro()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "cripto-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);

        // This constructor takes a folder, and the test expects a cripto.key file in it
        // afterwards.
        string cifrado = new CryptographyBusiness(pasta).Encrypt("segredo");

        Assert.NotEqual("segredo", cifrado);
        Assert.Equal("segredo", new CryptographyBusiness(pasta).Decrypt(cifrado));
        // The key file must not be exactly 32 bytes, so a bare 32-byte key written to disk as is
        // fails this assertion.
        Assert.NotEqual(32, File.ReadAllBytes(Path.Combine(pasta, "cripto.key")).Length);
        // Text that is not ciphertext comes back unchanged instead of raising an error.
        Assert.Equal("texto puro!", new CryptographyBusiness(pasta).Decrypt("texto puro!"));
        // cifrado com outra chave (arquivo de chave gerado de novo): o valor gravado volta, e nao null
        string outraPasta = pasta + "-outra";
        Directory.CreateDirectory(outraPasta);
        // Only a non-null result is asserted here; the exact text returned for a value encrypted
        // with another key is not checked.
        Assert.NotNull(new CryptographyBusiness(pasta).Decrypt(new CryptographyBusiness(outraPasta).Encrypt("segredo")));
    }
}
