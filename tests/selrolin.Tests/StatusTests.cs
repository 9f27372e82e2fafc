/*
 * Tests for sending order status from the ERP. Each test clears the environment, seeds prcv_orders
 * rows through raw SQL and runs EnviaDadosStatusPedidoTorderex with a null argument. It then
 * checks the payloads recorded under /orderStatus and the rows left in prct_orders or
 * prct_orders_canais. Because the tests share database state, every test calls Ambiente.Limpa
 * first.
 */
using selrolin.controllers;

namespace selrolin.Tests;

// Envio do status dos pedidos faturados no ERP
public class StatusTests
{
    /// <summary>
    /// Inserts one prcv_orders row whose creatorsystemordercode is the given id, with origin VENDA,
    /// segment 1 and ERP code 1 by default. The values are interpolated straight into the SQL, so
    /// ids and statuses must not contain quotes.
    /// </summary>
    private static void StatusNoErp(string id, string status, string origem = "VENDA", int segmento = 1, int erp = 1) =>
        Ambiente.Sql("INSERT INTO prcv_orders (name, type, document, creatorsystemordercode, erpordercode, status, origem, nro_empresa, nro_segmento) " +
            $"VALUES ('Cliente', 2, '123', '{id}', {erp}, '{status}', '{origem}', 1, {segmento})");

    /// <summary>
    /// Keys each recorded payload by creatorSystemOrderCode. ToDictionary throws on a duplicate
    /// key, so an order sent twice also fails the test.
    /// </summary>
    private static Dictionary<string, string> Enviados() => Ambiente.Gravados("/orderStatus").ToDictionary(
        p => p["creatorSystemOrderCode"]!.ToString(), p => $"{p["status"]} {p["accountType"]} {p["accountSegment"]}");

    [Fact]
    public async Task EnviaStatus_EnviaPedidoFaturadoComItensEBrinde()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("V1", "1", ("1", 1, 1, 5m));
        Ambiente.Sql("INSERT INTO prct_orderbrindes (idforcavenda, numitem) VALUES ('V1', '9')");
        Ambiente.Sql("INSERT INTO view_mad_pedvenda VALUES (880001, 'V1', LOCALTIMESTAMP)");
        // The ERP code 880001 matches the view row above. The expected output "880001 50 2 2"
        // shows status F becoming 50 and segment 2 giving account type 2.
        StatusNoErp("V1", "F", segmento: 2, erp: 880001);
        Ambiente.Sql("INSERT INTO prcv_ordersitem VALUES ('V1', 880001, '1', '7891', 10, 8, 2, 5.5, 5.0, 40, '2026-12-10', 'P1')");
        Ambiente.Sql("INSERT INTO prcv_ordersitembrinde VALUES ('V1', 880001, '9', '7899', 1, 1, 'P9', '2026-12-10')");

        await controller.EnviaDadosStatusPedidoTorderex(null);

        var enviado = Ambiente.Gravados("/orderStatus").Single();
        Assert.Equal("880001 50 2 2", $"{enviado["erpOrderCode"]} {enviado["status"]} {enviado["accountType"]} {enviado["accountSegment"]}");
        // The item row's values 8 and 5.5 must come through as finalQuantity and
        // unitPriceListValue.
        Assert.Equal("8 5.5", $"{enviado["items"]![0]!["finalQuantity"]} {enviado["items"]![0]!["unitPriceListValue"]}");
        Assert.Equal("P9", enviado["gift"]![0]!["erpNumber"]!.ToString());
        Assert.Equal("F", Ambiente.Valor("SELECT situacao_pedido FROM prct_orders WHERE idforcavenda = 'V1'"));
        Assert.NotNull(Ambiente.Valor("SELECT nro_pedvendabrinde FROM prct_orders WHERE idforcavenda = 'V1'"));
    }

    [Fact]
    public async Task EnviaStatus_MapeiaStatusESegmento()
    {
        Ambiente.Limpa();
        // In these rows, statuses map as F to 50, C to 10, A, D and X to 20, L and R to 30, and P
        // and W to 40. Segment 1 and segment 9 both give "101 1", while segments 2 to 4 give
        // account type 2 with their own segment.
        var pedidos = new (string status, int segmento, string esperado)[]
        {
            ("F", 1, "50 101 1"), ("C", 2, "10 2 2"), ("A", 3, "20 2 3"), ("P", 4, "40 2 4"), ("D", 9, "20 101 1"),
            ("L", 1, "30 101 1"), ("R", 1, "30 101 1"), ("W", 1, "40 101 1"), ("X", 1, "20 101 1")
        };
        foreach (var (status, segmento, _) in pedidos)
            StatusNoErp(status, status, segmento: segmento);

        await controller.EnviaDadosStatusPedidoTorderex(null);

        Assert.Equal(pedidos.ToDictionary(p => p.status, p => p.esperado), Enviados());
    }

    [Fact]
    public async Task EnviaStatus_BrindeSoFaturadoEAtualizaSituacaoBrinde()
    {
        Ambiente.Limpa();
        Ambiente.Pedido("B1");
        Ambiente.Pedido("B2");
        StatusNoErp("B1", "F", "BRINDE");
        StatusNoErp("B2", "A", "BRINDE");

        await controller.EnviaDadosStatusPedidoTorderex(null);

        // Only the invoiced gift order is sent, but both gift rows have situacao_pedidobr updated.
        Assert.Equal(["B1"], Enviados().Keys);
        Assert.Equal("B1 F,B2 A", Ambiente.Valor("SELECT string_agg(idforcavenda || ' ' || situacao_pedidobr, ',' ORDER BY idforcavenda) FROM prct_orders"));
    }

    [Fact]
    public async Task EnviaStatus_CanaisInsereNaPrimeiraVezEAtualizaDepois()
    {
        Ambiente.Limpa();
        StatusNoErp("C1", "A", "CANAIS", erp: 770001);

        await controller.EnviaDadosStatusPedidoTorderex(null);
        Assert.Equal("770001 1 A", Ambiente.Valor("SELECT string_agg(nro_pedvenda || ' ' || nro_empresa || ' ' || situacao_pedido, ',') FROM prct_orders_canais"));

        Ambiente.Sql("UPDATE prcv_orders SET status = 'F'");
        await controller.EnviaDadosStatusPedidoTorderex(null);
        // A single aggregated row shows that the second run updated the channel row instead of
        // inserting another one.
        Assert.Equal("770001 1 F", Ambiente.Valor("SELECT string_agg(nro_pedvenda || ' ' || nro_empresa || ' ' || situacao_pedido, ',') FROM prct_orders_canais"));
    }
}
