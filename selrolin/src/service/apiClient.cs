using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using selrolin.model;

namespace selrolin.service;

public static class ApiClient
{
    private static readonly HttpClient httpClient = new HttpClient();

    /// <summary>
    /// Returns null on any failure, including network errors, a non-2xx status and unreadable JSON;
    /// callers must check for null.
    /// </summary>
    public static async Task<RootResponse> GetApiDataAsync(string url)
    {
        try
        {
            // Adicionar o header de autorização na própria requisição (o httpClient é compartilhado)
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The key is read through EncryptedSettings on every request.
            request.Headers.Add(ConfigHelper.GetApiHeader(), ConfigHelper.GetApiKey());

            // Fazer a requisição GET
            using (HttpResponseMessage response = await httpClient.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();

                // Ler a resposta JSON e mapear para a classe RootResponse
                RootResponse data = await response.Content.ReadAsAsync<RootResponse>();

                return data;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Erro ao chamar API: " + ex.Message);
            return null;
        }
    }
}
