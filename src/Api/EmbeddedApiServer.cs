/*
 * Hosts a Kestrel HTTP API inside the desktop process and advertises it on the LAN. StartAsync
 * registers service instances taken from the desktop container in the web host, installs an
 * authorization gate ahead of the order, customer, photo and health routes, and starts listening.
 * It then starts the UDP discovery broadcaster. StopAsync undoes this in reverse order, and
 * Dispose blocks on it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using PelraLio.Data;
using PelraLio.Services;

namespace PelraLio.Api;

public sealed class EmbeddedApiServer : IDisposable
{
    private WebApplication? _app;
    private LanDiscoveryService? _discovery;
    public int Port { get; private set; }
    /// <summary>
    /// True from the moment StartAsync builds the host until the finally block in StopAsync clears
    /// it.
    /// </summary>
    public bool IsRunning => _app is not null;
    public ApiKeyProvider KeyProvider { get; private set; } = null!;
    public async Task StartAsync(IServiceProvider avaloniaServices, int port = 5123)
    {
        Port = port;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        builder.WebHost.ConfigureKestrel(k =>
        {
            // 50 * 1024 * 1024 = 52,428,800 bytes per request body.
            k.Limits.MaxRequestBodySize = 50 * 1024 * 1024;
        });
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(Log.Logger);
        // Registering the resolved instances lets the API and the desktop UI share the same
        // service objects.
        builder.Services.AddSingleton(avaloniaServices.GetRequiredService<ICustomerService>());
        builder.Services.AddSingleton(avaloniaServices.GetRequiredService<IServiceOrderService>());
        builder.Services.AddSingleton(avaloniaServices.GetRequiredService<PhotoStorageService>());
        var dbFactory = avaloniaServices.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
        builder.Services.AddSingleton(dbFactory);
        builder.Services.AddSingleton<ApiKeyProvider>();
        _app = builder.Build();
        KeyProvider = _app.Services.GetRequiredService<ApiKeyProvider>();
        // Runs before every endpoint; when Authorize returns false the pipeline ends here and next
        // is never called.
        _app.Use(async (context, next) =>
        {
            var keyProvider = context.RequestServices.GetRequiredService<ApiKeyProvider>();
            if (!ApiAuthMiddleware.Authorize(context, keyProvider))
                return;
            await next();
        });
        OrderEndpoints.Map(_app);
        CustomerEndpoints.Map(_app);
        PhotoEndpoints.Map(_app);
        HealthEndpoints.Map(_app);
        await _app.StartAsync();
        // Start LAN discovery
        _discovery = new LanDiscoveryService();
        _discovery.Start(port);
        Log.Information("[API] Servidor HTTP iniciado em http://0.0.0.0:{Port}", port);
    }
    public async Task StopAsync()
    {
        // Repeat or premature calls return here.
        if (_app is null) return;
        try
        {
            if (_discovery is not null)
            {
                await _discovery.StopAsync();
                _discovery.Dispose();
                _discovery = null;
            }
            await _app.StopAsync();
        }
        catch (OperationCanceledException) { }
        finally
        {
            await _app.DisposeAsync();
            _app = null;
            Log.Information("[API] Servidor HTTP parado");
        }
    }
    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
    }
}
