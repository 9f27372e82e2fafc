/*
 * Runs the customer and product-return sends against rows inserted straight into the database,
 * then checks what the HTTP server recorded and the control rows written afterwards.
 */
using selrolin.controllers;

namespace selrolin.Tests;

// Envio de clientes e de devolucoes
public class EnviosTests
{
    [Fact]
    public async Task EnviaClientes_EnviaAlteradoUmaVezEGravaControle()
    {
        Ambiente.Limpa();
        // Values are given by position, for every column of prcv_cliente.
        Ambiente.Sql("INSERT INTO prcv_cliente VALUES (501, 'Mercado', NULL, NULL, 2, '123', NULL, '01001000', 3550308, 'SP', LOCALTIMESTAMP - interval '30 days', LOCALTIMESTAMP - interval '1 hour')");

        await controller.EnviaDadosCliente(null);
        // The second run must send nothing new: Single below fails if the customer was posted
        // twice.
        await controller.EnviaDadosCliente(null);

        var enviado = Ambiente.Gravados("/customer").Single();
        Assert.Equal("Mercado 123 3550308", $"{enviado["name"]} {enviado["document"]!["value"]} {enviado["deliveryAddress"]!["cityCode"]}");
        // The control row holds the internal code of the customer that was sent.
        Assert.Equal("501", Ambiente.Valor("SELECT cod_interno FROM prc_enviocliente"));
    }

    [Fact]
    public async Task EnviaClientes_CadaPostLevaAChaveDaConfiguracao()
    {
        Ambiente.Limpa();
        Ambiente.Sql("INSERT INTO prcv_cliente (cod_interno, name, type, document, citycode, statecode, dta_inclusao) VALUES (502, 'Padaria', 2, '456', 1, 'SP', LOCALTIMESTAMP)");
        Ambiente.Configura("ApiSettings:Key", "chave-clientes");
        try
        {
            await controller.EnviaDadosCliente(null);
        }
        finally
        {
            // Restored in finally so later tests still send the default key even if the send
            // throws.
            Ambiente.Configura("ApiSettings:Key", "chave-gateway");
        }

        // The list of x-functions-key headers must contain only the key set for this test.
        Assert.Equal(new[] { "chave-clientes" }, Ambiente.Chaves("/customer"));
    }

    [Fact]
    public async Task EnviaDevolucao_EnviaItensEGravaEnvio()
    {
        Ambiente.Limpa();
        Ambiente.Sql("INSERT INTO prcv_devolucoes VALUES (55001, 'TDX-1', 880001, 1, '2026-12-10')");
        // The item shares the return's first three values, which ties it to the return row above.
        Ambiente.Sql("INSERT INTO prcv_devolucoesitem VALUES (55001, 'TDX-1', 880001, 990001, 'P2', 1, '7892', 3, 'Avaria', '2026-12-10')");

        await controller.EnviaDevolucao(null);

        var enviado = Ambiente.Gravados("/productReturn").Single();
        // Fields from the order and from the first item are joined with spaces so one comparison
        // checks them all.
        Assert.Equal("TDX-1 880001 990001 3 Avaria", $"{enviado["creatorSystemOrderCode"]} {enviado["erpOrderCode"]} {enviado["returnItems"]![0]!["erpTransationCode"]} {enviado["returnItems"]![0]!["quantity"]} {enviado["returnItems"]![0]!["reason"]}");
        Assert.Equal("55001", Ambiente.Valor("SELECT seq_nota FROM prct_enviodevolucao"));
    }
}
