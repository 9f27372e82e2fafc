/*
 * Covers the order flow: fetching queued orders into the integration tables, marking orders and
 * items through the consistency checks, and posting the authorization, which keeps approved orders
 * and removes the rest. Orders are inserted through Ambiente.Pedido and Validado, and each test
 * starts with Ambiente.Limpa. Autorizacoes indexes the posted authorizations by order code for the
 * asserts.
 */
using selrolin.controllers;

namespace selrolin.Tests;

// Busca, validacao e envio da autorizacao dos pedidos
public class PedidosTests
{
    /// <summary>
    /// ToDictionary throws on a repeated order code, so it also checks that each order is
    /// authorized only once.
    /// </summary>
    private static Dictionary<string, System.Text.Json.Nodes.JsonNode> Autorizacoes() =>
        Ambiente.Gravados("/orderAuthorization").ToDictionary(p => p["creatorSystemOrderCode"]!.ToString());

    [Fact]
    public async Task BuscaPedido_GravaPedidoItensEBrindeDaFila()
    {
        Ambiente.Limpa();
        Ambiente.Enfileira(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pedidos.json")));

        await controller.BuscaPedidoTorderex(null);

        // Checks the order number, a billing branch of 0 and the inclusion time taken from the
        // queued order.
        Assert.Equal("7001|0|2026-12-10 09:30:00", Ambiente.Valor("SELECT numpedrca || '|' || codfilialnf || '|' || to_char(dtinclusao, 'YYYY-MM-DD HH24:MI:SS') FROM prct_orders WHERE idforcavenda = 'TDX-1001'"));
        Assert.Equal("2", Ambiente.Valor("SELECT count(*) FROM prct_ordersitem WHERE idforcavenda = 'TDX-1001' AND numpedrca = '7001'"));
        // The free-gift item from the queue is stored with numitem 2001.
        Assert.Equal("2001", Ambiente.Valor("SELECT numitem FROM prct_orderbrindes WHERE idforcavenda = 'TDX-1001'"));
    }

    // Pedido da Torderex cujo segundo item tem o codigo maior que a coluna numitem: o INSERT desse item falha
    private const string PedidoComItemLongo = """
        {"creatorSystemOrderCode": "TDX-LONGO", "vendorCode": "15", "people": {"document": {"document": "1"}},
         "paymentInformation": {"paymentPlanCode": "30", "paymentMode": "7"},
         "items": [{"distributorItemNumber": "1001"}, {"distributorItemNumber": "CODIGO-COM-MAIS-DE-VINTE"}]}
        """;

    [Fact]
    public async Task BuscaPedido_ItemQueNaoGravaNaoDeixaOPedidoPelaMetade()
    {
        Ambiente.Limpa();
        Ambiente.Enfileira("{\"orders\": [" + PedidoComItemLongo + "]}");

        await controller.BuscaPedidoTorderex(null);

        // Zero orders and zero items means the failed second item also undid the order and its
        // first item.
        Assert.Equal("0 0", Ambiente.Valor("SELECT (SELECT count(*) FROM prct_orders) || ' ' || (SELECT count(*) FROM prct_ordersitem)"));
    }

    [Fact]
    public async Task ValidaPedido_MarcaPedidoEItensPelaConsistencia()
    {
        Ambiente.Limpa();
        // Both products have 10 in stock at price 5.0.
        Ambiente.Sql("INSERT INTO erp_produto VALUES ('1', 10, 5.0), ('2', 10, 5.0)");
        Ambiente.Pedido("P1", "1", ("1", 5, 5, 5.0m), ("2", 20, 20, 5.0m));
        // P2 has no charge code (codcob NULL) and an item priced 4.0 against 5.0, so cobrancaok
        // and precook are expected to be 'N'.
        Ambiente.Pedido("P2", null, ("1", 1, 1, 4.0m));

        await controller.ValidaPedidoTorderex(null);

        Assert.Equal("SSSSS", Ambiente.Valor("SELECT planopagamentook || cobrancaok || rcaok || filialok || status FROM prct_orders WHERE idforcavenda = 'P1'"));
        Assert.Equal("SNSSS", Ambiente.Valor("SELECT planopagamentook || cobrancaok || rcaok || filialok || status FROM prct_orders WHERE idforcavenda = 'P2'"));
        // P1 item 2 asks for 20 against 10 in stock, so estoqueok is N; P2 item 1 is priced 4.0,
        // so precook is N; every item records 10 available.
        Assert.Equal("P1 1 SS 10,P1 2 NS 10,P2 1 SN 10", Ambiente.Valor(
            "SELECT string_agg(idforcavenda || ' ' || numitem || ' ' || estoqueok || precook || ' ' || qtestoquedisp, ',' ORDER BY idforcavenda, numitem) FROM prct_ordersitem WHERE status = 'S'"));
    }

    [Fact]
    public async Task EnviaPedido_AutorizaOkERemoveOsComProblema()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("OK", "1", ("1", 1, 1, 5m));
        Ambiente.Pedido("ITEM", "1", ("2", 1, 1, 5m));
        Ambiente.Pedido("ORDEM", "1", ("3", 1, 1, 5m));
        // ITEM fails on stock in its item '2', ORDEM fails on charge at order level, and OK passes
        // everything.
        Ambiente.Validado("cobrancaok = CASE idforcavenda WHEN 'ORDEM' THEN 'N' ELSE 'S' END", "estoqueok = CASE numitem WHEN '2' THEN 'N' ELSE 'S' END");

        await controller.EnviaPedidoTorderex(null);

        var enviados = Autorizacoes();
        Assert.Equal(1, (int)enviados["OK"]["status"]!);
        Assert.Equal("ERROR_STOCK", enviados["ITEM"]["notAuthorizedItems"]![0]!["notAuthorizedReasons"]![0]!["Code"]!.ToString());
        Assert.Equal("Erro na cobranca", enviados["ORDEM"]["notAuthorizedItems"]![0]!["Description"]!.ToString());
        // Only the approved order is left, marked as authorized.
        Assert.Equal("OK S", Ambiente.Valor("SELECT string_agg(idforcavenda || ' ' || autorizado, ',') FROM prct_orders"));
        // Only item 1, which belongs to OK, is left.
        Assert.Equal("1", Ambiente.Valor("SELECT string_agg(numitem, ',') FROM prct_ordersitem"));
    }

    [Fact]
    public async Task EnviaPedido_ReprocessamentoQueFalhaChegaAoChamadorSemPedidoPelaMetade()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("TDX-LONGO", "1", ("1", 1, 1, 5m));
        Ambiente.Validado(itens: "estoqueok = 'N'");
        // The 200 reply carries the order whose long item cannot be stored, so reprocessing fails
        // partway through.
        Ambiente.Responde(200, PedidoComItemLongo);

        await controller.EnviaPedidoTorderex(null);

        Assert.Contains("erro enviaPedidoTorderexProblem", Ambiente.Logs());
        // The failure is logged and leaves no order behind in the table.
        Assert.Equal("0", Ambiente.Valor("SELECT count(*) FROM prct_orders"));
    }

    [Fact]
    public async Task EnviaPedido_QuantidadeDisponivelPorProblemaDeEstoqueEPreco()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("Q", "1", ("negativo", 5, 5, 5m), ("abaixo", 5, 5, 5m), ("acima", 5, 5, 5m), ("preco", 5, 5, 5m));
        // Three items fail on stock with 3 available, 2 available and 9 available; "preco" has
        // stock but fails on price.
        Ambiente.Validado(itens: "estoqueok = CASE numitem WHEN 'preco' THEN 'S' ELSE 'N' END, precook = CASE numitem WHEN 'preco' THEN 'N' ELSE 'S' END, " +
            "qtestoquedisp = CASE numitem WHEN 'negativo' THEN -3 WHEN 'abaixo' THEN 2 ELSE 9 END");

        await controller.EnviaPedidoTorderex(null);

        var itens = Autorizacoes()["Q"]["notAuthorizedItems"]!.AsArray()
            .ToDictionary(i => i!["externalCode"]!.ToString(), i => (int)i!["quantity"]! + " " + i!["notAuthorizedReasons"]![0]!["Code"]);
        // Traced against 5 requested: -3 available becomes 0, 2 stays 2, 9 is more than requested
        // so the full 5 is reported, and a price error reports 0.
        Assert.Equal(new Dictionary<string, string> { ["negativo"] = "0 ERROR_STOCK", ["abaixo"] = "2 ERROR_STOCK", ["acima"] = "5 ERROR_STOCK", ["preco"] = "0 ERROR_PRICE" }, itens);
    }

    [Fact]
    public async Task EnviaPedido_ProblemaDoPedidoNaOrdemPlanoCobrancaVendedorFilial()
    {
        Ambiente.Limpa();
        foreach (var id in new[] { "PLANO", "COBRANCA", "VENDEDOR", "FILIAL" })
            Ambiente.Pedido(id, "1", ("1", 1, 1, 5m));
        // COBRANCA fails charge and vendor and VENDEDOR fails vendor and branch, so each order
        // reports only the first failure in the order plan, charge, vendor, branch.
        Ambiente.Validado("planopagamentook = CASE idforcavenda WHEN 'PLANO' THEN 'N' ELSE 'S' END" +
                 ", cobrancaok = CASE WHEN idforcavenda IN ('PLANO', 'COBRANCA') THEN 'N' ELSE 'S' END" +
                 ", rcaok = CASE WHEN idforcavenda IN ('COBRANCA', 'VENDEDOR') THEN 'N' ELSE 'S' END" +
                 ", filialok = CASE WHEN idforcavenda IN ('VENDEDOR', 'FILIAL') THEN 'N' ELSE 'S' END");

        await controller.EnviaPedidoTorderex(null);

        var motivos = Autorizacoes().ToDictionary(p => p.Key, p => $"{p.Value["notAuthorizedItems"]![0]!["Code"]}|{p.Value["notAuthorizedItems"]![0]!["Description"]}");
        Assert.Equal(new Dictionary<string, string>
        {
            ["PLANO"] = "ERROR_PAYMENT_INFORMATION|Erro no plano de pagamento", ["COBRANCA"] = "ERROR_PAYMENT_INFORMATION|Erro na cobranca",
            ["VENDEDOR"] = "ERROR_VENDOR_CODE|Erro no codigo do vendedor", ["FILIAL"] = "ERROR_COMPANY_CODE|Erro no codigo de filial"
        }, motivos);
        // Every order had a problem, so all of them are removed.
        Assert.Equal("0", Ambiente.Valor("SELECT count(*) FROM prct_orders"));
    }
}
