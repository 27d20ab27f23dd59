// Replaces the licence server (PelraLio's LicenseService, by default
// https://phone-repair-app.example/api/license/validate; PELRALIO_LICENSE_URL points it here).
// The real server cannot be had, so this one refuses every key: the program's licence check
// stays in force and nothing started from here gets past it.
namespace PelraLio.StandIns;

public static class LicenseStandIn
{
    public const string Path = "/api/license/validate";

    public static void Map(WebApplication app) =>
        // The request body is not even read: whatever the key, the answer is the same refusal.
        app.MapPost(Path, () => Results.Json(new
        {
            valid = false,
            reason = "Chave recusada: este é o servidor de licenças de teste, que não aceita nenhuma chave.",
            tenantName = (string?)null,
            expiresAt = (DateTimeOffset?)null
        }));
}
