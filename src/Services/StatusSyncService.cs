using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelraLio.Models;

namespace PelraLio.Services;

/// <summary>
/// Client of the order-tracking server set in Configurações (ServerConfigStore). For each saved
/// order it sends the order number and status; the server answers with the order's tracking token,
/// and {url}/os/{token} becomes the public page the order PDF prints as a QR code.
/// Protocol, relative to the configured URL, with "Authorization: Bearer {api key}":
///   GET  api/ping           → 2xx when the key is accepted, 401/403 when not
///   POST api/orders/status  {orderNumber, status, statusLabel, trackingToken} → {token}
/// </summary>
public sealed class StatusSyncService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly ILogger<StatusSyncService> _logger;
    // Replaced whole by LoadFromStore, so a sync in flight keeps one consistent configuration.
    private volatile ServerConfig _config = new();

    public StatusSyncService(ILogger<StatusSyncService> logger)
    {
        _logger = logger;
        LoadFromStore();
    }

    /// <summary>Enabled, with a URL and an API key.</summary>
    public bool IsConfigured
    {
        get
        {
            var c = _config;
            return c.Enabled && !string.IsNullOrWhiteSpace(c.ServerUrl) && !string.IsNullOrWhiteSpace(c.ApiKey);
        }
    }

    /// <summary>Rereads the saved settings, so a change in Configurações applies at once.</summary>
    public void LoadFromStore() => _config = ServerConfigStore.Load();

    /// <summary>
    /// Sends the order's number and status and returns the token the server keeps for that order
    /// (null when not configured or the server sent none). Network and server errors throw; the
    /// caller only logs them.
    /// </summary>
    public async Task<string?> SyncOrderAsync(ServiceOrder order)
    {
        var c = _config;
        if (!IsConfigured) return null;

        using var request = NewRequest(HttpMethod.Post, c.ServerUrl, "api/orders/status", c.ApiKey);
        request.Content = JsonContent.Create(new
        {
            orderNumber = order.OrderNumber,
            status = order.Status.ToString(),
            statusLabel = WhatsAppService.StatusLabel(order.Status),
            trackingToken = order.TrackingToken
        }, options: JsonOpts);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<SyncReply>(JsonOpts);
        _logger.LogInformation("OS {N} sincronizada com o servidor de acompanhamento", order.OrderNumber);
        return string.IsNullOrWhiteSpace(reply?.Token) ? null : reply.Token.Trim();
    }

    /// <summary>Tries the values typed in the form (saved or not); never throws.</summary>
    public async Task<(bool Ok, string Message)> TestConnectionAsync(string url, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(url)) return (false, "Informe a URL do servidor.");
        if (string.IsNullOrWhiteSpace(apiKey)) return (false, "Informe a chave de API.");
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
            return (false, "URL inválida. Use o endereço completo, ex.: https://servidor.exemplo");

        try
        {
            using var request = NewRequest(HttpMethod.Get, url, "api/ping", apiKey);
            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode) return (true, "Conexão bem-sucedida.");
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return (false, "O servidor recusou a chave de API.");
            return (false, $"O servidor respondeu com erro {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "Teste de conexão com {Url} falhou", url);
            return (false, "Não foi possível conectar ao servidor: " + ex.Message);
        }
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, string baseUrl, string path, string apiKey)
    {
        var request = new HttpRequestMessage(method, baseUrl.Trim().TrimEnd('/') + "/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        return request;
    }

    private sealed class SyncReply
    {
        public string? Token { get; set; }
    }
}
