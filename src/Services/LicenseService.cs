using System.Net.Http.Json;
using System.Text.Json;

namespace PelraLio.Services;

/// <summary>The licence server's answer for one key.</summary>
public sealed class LicenseValidationResult
{
    public bool Valid { get; init; }
    /// <summary>Why the key was refused, in words for the user.</summary>
    public string? Reason { get; init; }
    public string? TenantName { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>
/// Asks the licence server whether a key is valid. Its address is the PELRALIO_LICENSE_URL
/// environment variable, by default <see cref="DefaultEndpoint"/>. The request is
/// POST {"licenseKey": "…"} and the answer {"valid", "reason", "tenantName", "expiresAt"}.
/// Only a server answer of valid (and not yet expired) lets the program start; a server that
/// cannot be reached, answers with an error status or sends something unreadable makes
/// ValidateAsync throw, and the callers show their connection error.
/// </summary>
public sealed class LicenseService
{
    public const string EndpointVariable = "PELRALIO_LICENSE_URL";
    public const string DefaultEndpoint = "https://phone-repair-app.example/api/license/validate";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly string _endpoint;

    public LicenseService()
    {
        var configured = Environment.GetEnvironmentVariable(EndpointVariable);
        _endpoint = string.IsNullOrWhiteSpace(configured) ? DefaultEndpoint : configured.Trim();
    }

    public async Task<LicenseValidationResult> ValidateAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseValidationResult { Valid = false, Reason = "Informe a chave de licença." };

        // A malformed address throws here, inside the callers' error handling, not in the constructor.
        if (!Uri.TryCreate(_endpoint, UriKind.Absolute, out var endpoint))
            throw new InvalidOperationException($"{EndpointVariable} não é um endereço válido: {_endpoint}");

        using var response = await Http.PostAsJsonAsync(endpoint, new { licenseKey = licenseKey.Trim() }, JsonOpts);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<LicenseValidationResult>(JsonOpts)
                     ?? throw new InvalidDataException("Resposta vazia do servidor de licenças.");

        if (result.Valid && result.ExpiresAt is { } expires && expires <= DateTimeOffset.Now)
            return new LicenseValidationResult
            {
                Valid = false,
                Reason = "Licença expirada.",
                TenantName = result.TenantName,
                ExpiresAt = expires
            };
        return result;
    }
}
