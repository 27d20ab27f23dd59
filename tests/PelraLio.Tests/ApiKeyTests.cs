using Microsoft.AspNetCore.Http;
using PelraLio.Api;

namespace PelraLio.Tests;

[Collection(PerUserFilesCollection.Name)]
public class ApiKeyTests
{
    private static (bool Allowed, int Status) Call(ApiKeyProvider keys, string path, string? authorization)
    {
        var ctx = new DefaultHttpContext();
        ctx.Request.Path = path;
        if (authorization != null) ctx.Request.Headers.Authorization = authorization;
        return (ApiAuthMiddleware.Authorize(ctx, keys), ctx.Response.StatusCode);
    }

    [Fact]
    public void KeyRulesGuardEveryPathButHealth()
    {
        var keys = new ApiKeyProvider();
        Assert.Equal((false, 401), Call(keys, "/api/orders", null));
        Assert.Equal((false, 403), Call(keys, "/api/orders", "Bearer errada"));
        Assert.Equal((false, 403), Call(keys, "/api/orders", "bearer " + keys.ApiKey));
        Assert.True(Call(keys, "/api/orders", "Bearer " + keys.ApiKey).Allowed);
        Assert.True(Call(keys, "/api/orders", keys.ApiKey).Allowed);
        Assert.True(Call(keys, "/api/health", null).Allowed);
    }

    [Fact]
    public void KeyIsKeptOnDiskAndRegenerateRetiresTheOldOne()
    {
        var first = new ApiKeyProvider();
        Assert.Equal(first.ApiKey, new ApiKeyProvider().ApiKey);
        var old = first.ApiKey;
        var fresh = first.Regenerate();
        Assert.False(first.Validate(old));
        Assert.True(first.Validate(fresh));
        Assert.Equal(fresh, new ApiKeyProvider().ApiKey);
    }
}
