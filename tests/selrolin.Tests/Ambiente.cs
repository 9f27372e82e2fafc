/*
 * Helpers that connect the selrolin tests to a local PostgreSQL database and to an HTTP server on
 * port 5080, which records every request, replies with a chosen status and body, and serves queued
 * JSON. Limpa truncates the integration tables and resets the server before each test, Sql and
 * Linhas run statements on a new connection, and the Torderex helpers read recorded requests back
 * by route. Configura and Configuracao edit the appsettings.json in the output folder, which the
 * static constructor first overwrites with appsettings.testes.json.
 */
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace selrolin.Tests;

// Liga os testes aos stand-ins que scripts/test.sh sobe: PostgreSQL com stubs/oracle/schema.sql e a Torderex.
public static class Ambiente
{
    /// <summary>
    /// Tests also use this string to put back a connection string they have broken on purpose.
    /// </summary>
    public const string Banco = "Host=127.0.0.1;Port=5433;Database=consinco;Username=postgres;Password=consinco";
    private static readonly HttpClient torderex = new() { BaseAddress = new Uri("http://127.0.0.1:5080/") };

    static Ambiente()
    {
        // Runs once per test run and overwrites any appsettings.json left over by earlier runs.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.testes.json"), Path.Combine(AppContext.BaseDirectory, "appsettings.json"), true);
        // On Windows this names the parent of the output folder; elsewhere the backslash is part
        // of the name, so a folder literally called "..\" is created inside it.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, @"..\"));
    }

    public static void Limpa()
    {
        // A single TRUNCATE empties every listed table, so no test sees rows from another.
        Sql("TRUNCATE prct_orders, prct_ordersitem, prct_orderbrindes, prct_orders_canais, prct_enviodevolucao, prc_enviocliente, " +
            "prcv_orders, prcv_ordersitem, prcv_ordersitembrinde, prcv_cliente, prcv_devolucoes, prcv_devolucoesitem, view_mad_pedvenda, erp_produto");
        torderex.DeleteAsync("recorded").Result.EnsureSuccessStatusCode();
        // Resets the server's reply to 204 with no body, undoing any Responde from a previous
        // test.
        Responde(204);
    }

    public static void Sql(string sql)
    {
        // Each call opens and disposes its own connection, so statements never share a
        // transaction.
        using var conexao = new NpgsqlConnection(Banco);
        conexao.Open();
        new NpgsqlCommand(sql, conexao).ExecuteNonQuery();
    }

    public static List<object[]> Linhas(string sql)
    {
        using var conexao = new NpgsqlConnection(Banco);
        conexao.Open();
        // GetValues copies one row into an array sized by FieldCount, so every column comes back
        // in order.
        using var reader = new NpgsqlCommand(sql, conexao).ExecuteReader();
        var linhas = new List<object[]>();
        while (reader.Read())
        {
            var linha = new object[reader.FieldCount];
            reader.GetValues(linha);
            linhas.Add(linha);
        }
        return linhas;
    }

    /// <summary>
    /// Returns the first column of the only row, or null when there is no row; SingleOrDefault
    /// throws if there is more than one row.
    /// </summary>
    public static string Valor(string sql) => Linhas(sql).Select(l => Convert.ToString(l[0])).SingleOrDefault();

    // Codigo (e corpo JSON, se dado) com que a Torderex responde os POST
    public static void Responde(int codigo, string corpo = null) =>
        torderex.PostAsync("answer/" + codigo, corpo == null ? null : new StringContent(corpo)).Result.EnsureSuccessStatusCode();

    /// <summary>
    /// Posts JSON to the server's queue, where BuscaPedidoTorderex picks it up in the tests.
    /// </summary>
    public static void Enfileira(string json) => torderex.PostAsync("queue", new StringContent(json)).Result.EnsureSuccessStatusCode();

    // POST/PATCH que chegaram a Torderex numa rota que termina com a dada
    private static IEnumerable<JsonNode> Registros(string rota) =>
        JsonNode.Parse(torderex.GetStringAsync("recorded").Result)!.AsArray().Where(g => g!["rota"]!.GetValue<string>().EndsWith(rota));

    /// <summary>
    /// The recorded body is a string, so callers parse it themselves when they need JSON.
    /// </summary>
    private static IEnumerable<string> Corpos(string rota) => Registros(rota).Select(g => g!["corpo"]!.GetValue<string>());

    // Valores do header x-functions-key desses POST
    public static List<string> Chaves(string rota) => Registros(rota).Select(g => g!["chave"]!.GetValue<string>()).ToList();

    /// <summary>
    /// Parses each recorded body, so a body that is not JSON throws here.
    /// </summary>
    public static List<JsonNode> Gravados(string rota) => Corpos(rota).Select(c => JsonNode.Parse(c)!).ToList();

    // Rotas de todos os POST/PATCH, na ordem em que chegaram
    public static List<string> Rotas() => Registros("").Select(g => g!["rota"]!.GetValue<string>()).ToList();

    /// <summary>
    /// Joins all log bodies with newlines so a single Contains or Matches can search them.
    /// </summary>
    public static string Logs() => string.Join("\n", Corpos("/log"));

    private static string ArquivoConfiguracao => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    /// <summary>
    /// "ApiSettings:Key" becomes the JSON path "ApiSettings.Key"; the token is cast to string.
    /// </summary>
    public static string Configuracao(string chave) => (string)JObject.Parse(File.ReadAllText(ArquivoConfiguracao)).SelectToken(chave.Replace(':', '.'))!;

    public static void Configura(string chave, string valor)
    {
        var json = JObject.Parse(File.ReadAllText(ArquivoConfiguracao));
        // Replaces the value in place and rewrites the whole file, so other keys and the structure
        // are kept.
        json.SelectToken(chave.Replace(':', '.'))!.Replace(valor);
        File.WriteAllText(ArquivoConfiguracao, json.ToString());
    }

    public static async Task Espera(Func<bool> condicao)
    {
        // Up to 100 polls at 200 ms, about 20 seconds, with a final assert that fails the test if
        // the condition is still false.
        for (int i = 0; i < 100 && !condicao(); i++)
            await Task.Delay(200);
        Assert.True(condicao());
    }

    // Marca os pedidos e itens gravados como validados, e depois aplica as excecoes dadas ("coluna = ...")
    public static void Validado(string pedidos = null, string itens = null)
    {
        // These updates hit every row, so the exceptions passed in must pick rows themselves, for
        // example with CASE on idforcavenda.
        Sql("UPDATE prct_orders SET planopagamentook = 'S', cobrancaok = 'S', rcaok = 'S', filialok = 'S', status = 'S'");
        Sql("UPDATE prct_ordersitem SET estoqueok = 'S', precook = 'S', status = 'S', qtestoquedisp = 100");
        if (pedidos != null)
            Sql("UPDATE prct_orders SET " + pedidos);
        if (itens != null)
            Sql("UPDATE prct_ordersitem SET " + itens);
    }

    // Um pedido ja gravado na integracao, com os itens (numitem, qtvendida, qtpromocionada, pvenda)
    public static void Pedido(string id, string codcob = "1", params (string numitem, int qt, int promo, decimal preco)[] itens)
    {
        // A null codcob is written as SQL NULL rather than a quoted string; numpedrca '1', plan
        // '30', vendor '15' and branch '1' are the same for every order.
        Sql($"INSERT INTO prct_orders (idforcavenda, numpedrca, codplpag, codcob, codusur, codfilial) VALUES ('{id}', '1', '30', {(codcob == null ? "NULL" : $"'{codcob}'")}, '15', '1')");
        foreach (var item in itens)
            Sql($"INSERT INTO prct_ordersitem (idforcavenda, numpedrca, numitem, codauxiliar, qtvendida, qtpromocionada, pvenda) " +
                $"VALUES ('{id}', '1', '{item.numitem}', '789{item.numitem}', {item.qt}, {item.promo}, {item.preco.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
    }
}
