// Stand-in da nuvem Torderex (gateway do distribuidor e monitor), em 127.0.0.1, para o selrolin e o
// instalador rodarem nesta maquina:
//  - GET  /api/distributor/{codigo}/orderAuthorization: os pedidos na fila, cada um uma vez
//    (fila lida de --orders arquivo.json no inicio, ou de POST /queue, no formato {"orders": [...]});
//  - POST/PATCH em qualquer outra rota /api/...: gravado (uma linha impressa com rota e corpo, e lido de
//    volta em GET /recorded; DELETE /recorded limpa) e respondido 204, ou com o codigo de POST /answer/{codigo}
//    e o corpo JSON desse POST, se houver (a rota de log responde sempre 204);
//  - GET /api/monitor/distributor/{chave} e .../configuration: do arquivo --distributors (404 se a chave nao existe).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var pedidos = new ConcurrentQueue<JsonNode>();
var gravados = new ConcurrentQueue<JsonObject>();
var resposta = StatusCodes.Status204NoContent;
var corpoResposta = "";
var distribuidores = app.Configuration["distributors"] is string arquivoDistribuidores
    ? JsonNode.Parse(File.ReadAllText(arquivoDistribuidores))!.AsObject() : new JsonObject();

void Enfileira(string json)
{
    foreach (var pedido in JsonNode.Parse(json)!["orders"]!.AsArray())
        pedidos.Enqueue(pedido!.DeepClone());
}

if (app.Configuration["orders"] is string arquivoPedidos)
    Enfileira(File.ReadAllText(arquivoPedidos));

app.MapGet("/api/distributor/{codigo}/orderAuthorization", (string codigo) =>
{
    var lista = new JsonArray();
    while (pedidos.TryDequeue(out var pedido))
        lista.Add(pedido);
    return Results.Json(new JsonObject { ["orders"] = lista });
});

app.MapGet("/api/monitor/distributor/{chave}", (string chave) =>
    distribuidores[chave] is JsonNode distribuidor ? Results.Json(distribuidor) : Results.NotFound());

app.MapGet("/api/monitor/distributor/{chave}/configuration", (string chave) =>
    distribuidores[chave] is JsonNode distribuidor
        ? Results.Json(new JsonObject { ["PowershellDefault32bits"] = distribuidor["PowershellDefault32bits"]?.GetValue<bool>() ?? false })
        : Results.NotFound());

app.MapMethods("/api/{**rota}", ["POST", "PATCH"], async (HttpRequest request) =>
{
    string corpo = await new StreamReader(request.Body).ReadToEndAsync();
    gravados.Enqueue(new JsonObject
    {
        ["metodo"] = request.Method,
        ["rota"] = request.Path.Value,
        ["chave"] = request.Headers["x-functions-key"].ToString(),
        ["corpo"] = corpo
    });
    Console.WriteLine($"{request.Method} {request.Path} {corpo}");
    if (request.Path.Value!.EndsWith("/log"))
        return Results.NoContent();
    return corpoResposta == "" ? Results.StatusCode(resposta) : Results.Content(corpoResposta, "application/json", null, resposta);
});

app.MapPost("/queue", async (HttpRequest request) =>
{
    Enfileira(await new StreamReader(request.Body).ReadToEndAsync());
    return Results.NoContent();
});

app.MapGet("/recorded", () => new JsonArray(gravados.Select(g => (JsonNode)g.DeepClone()).ToArray()));

app.MapDelete("/recorded", () =>
{
    gravados.Clear();
    return Results.NoContent();
});

app.MapPost("/answer/{codigo:int}", async (int codigo, HttpRequest request) =>
{
    resposta = codigo;
    corpoResposta = await new StreamReader(request.Body).ReadToEndAsync();
    return Results.NoContent();
});

app.Run();
