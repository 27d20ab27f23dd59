/*
 * Gates each API request, returning false for callers to stop on: paths under /api/health pass
 * without a key, a blank Authorization header sets 401, and a key the provider rejects sets 403.
 */
namespace PelraLio.Api;

public static class ApiAuthMiddleware
{
    public static bool Authorize(Microsoft.AspNetCore.Http.HttpContext ctx, ApiKeyProvider keyProvider)
    {
        // Health check não requer auth (útil para o app verificar se API está online)
        if (ctx.Request.Path.StartsWithSegments("/api/health"))
            return true;

        var authHeader = ctx.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authHeader))
        {
            ctx.Response.StatusCode = 401;
            return false;
        }

        // Both "Bearer <key>" and a bare key are accepted; the prefix check is case-sensitive.
        var key = authHeader.StartsWith("Bearer ") ? authHeader[7..].Trim() : authHeader.Trim();
        if (!keyProvider.Validate(key))
        {
            ctx.Response.StatusCode = 403;
            return false;
        }

        return true;
    }
}
