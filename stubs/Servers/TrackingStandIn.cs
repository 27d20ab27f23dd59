// Replaces the order-tracking server set in PelraLio's Configurações (URL, chave de API) and used
// by StatusSyncService: it keeps each order's status under a token and shows it at /os/{token},
// the page the order PDF prints as a QR code. Data lives in memory until the server stops.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace PelraLio.StandIns;

public sealed class TrackingStandIn(string apiKey)
{
    private sealed record Entry(int OrderNumber, string Token, string StatusLabel, DateTime UpdatedAt);
    public sealed record SyncRequest(int OrderNumber, string? Status, string? StatusLabel, string? TrackingToken);

    private readonly Dictionary<int, Entry> _byNumber = new();
    private readonly Dictionary<string, Entry> _byToken = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();
    // Leaves accented letters and "º" readable; only markup characters are escaped.
    private static readonly HtmlEncoder Html = HtmlEncoder.Create(UnicodeRanges.All);

    public void Map(WebApplication app)
    {
        app.MapGet("/api/ping", (HttpRequest req) =>
            Authorized(req) ? Results.Ok(new { ok = true }) : Results.Unauthorized());
        app.MapPost("/api/orders/status", (HttpRequest req, SyncRequest body) =>
        {
            if (!Authorized(req)) return Results.Unauthorized();
            if (body.OrderNumber <= 0) return Results.BadRequest(new { error = "orderNumber inválido" });
            return Results.Ok(new { token = Sync(body) });
        });
        app.MapGet("/os/{token}", (string token) =>
        {
            Entry? entry;
            lock (_lock) _byToken.TryGetValue(token, out entry);
            return entry is null
                ? Results.Content(Page("Ordem de serviço não encontrada", "<p>Confira o código do QR e tente de novo.</p>"), "text/html; charset=utf-8", statusCode: 404)
                : Results.Content(Page($"Ordem de serviço nº {entry.OrderNumber}",
                    $"<p>Status: <strong>{Html.Encode(entry.StatusLabel)}</strong></p>" +
                    $"<p>Atualizado em {entry.UpdatedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}</p>"),
                    "text/html; charset=utf-8");
        });
    }

    /// <summary>
    /// One token per order number, kept across syncs. An unknown order that brings a token (one
    /// printed before this server restarted) keeps it when no other order holds it.
    /// </summary>
    private string Sync(SyncRequest body)
    {
        var label = string.IsNullOrWhiteSpace(body.StatusLabel) ? body.Status ?? "" : body.StatusLabel;
        lock (_lock)
        {
            string token;
            if (_byNumber.TryGetValue(body.OrderNumber, out var known)) token = known.Token;
            else if (IsWellFormed(body.TrackingToken) && !_byToken.ContainsKey(body.TrackingToken!)) token = body.TrackingToken!;
            else token = RandomNumberGenerator.GetHexString(24, lowercase: true);

            var entry = new Entry(body.OrderNumber, token, label, DateTime.Now);
            _byNumber[body.OrderNumber] = entry;
            _byToken[token] = entry;
            return token;
        }
    }

    private static bool IsWellFormed(string? token) =>
        token is { Length: >= 8 and <= 64 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private bool Authorized(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(header["Bearer ".Length..]), Encoding.UTF8.GetBytes(apiKey));
    }

    private static string Page(string title, string body) =>
        "<!DOCTYPE html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        $"<title>{Html.Encode(title)}</title></head>" +
        "<body style=\"font-family:sans-serif;max-width:32rem;margin:2rem auto;padding:0 1rem\">" +
        $"<h1>{Html.Encode(title)}</h1>{body}" +
        "<p><small>Servidor de acompanhamento de teste (PelraLio).</small></p></body></html>";
}
