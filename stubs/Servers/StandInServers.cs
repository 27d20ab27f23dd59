// Starts all the stand-in servers in one web application on a loopback address; Program.cs and
// the tests both use it. Each stand-in lives in its own file and says which server it replaces.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace PelraLio.StandIns;

public static class StandInServers
{
    public const string DefaultUrl = "http://127.0.0.1:5180";
    public const string DefaultTrackingApiKey = "chave-de-teste";

    /// <summary>
    /// Listens on <paramref name="url"/>, which must be a loopback address (port 0 picks a free
    /// port; the returned server's Url has the real one). The tracking stand-in accepts only
    /// <paramref name="trackingApiKey"/>.
    /// </summary>
    public static async Task<StandInServer> StartAsync(string url = DefaultUrl, string trackingApiKey = DefaultTrackingApiKey)
    {
        var uri = new Uri(url);
        if (!uri.IsLoopback || uri.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException($"Os servidores de teste só escutam em http no loopback (ex.: http://127.0.0.1:5180): {url}");
        if (string.IsNullOrWhiteSpace(trackingApiKey))
            throw new ArgumentException("A chave de API do servidor de acompanhamento não pode ficar vazia.");

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // No console signal handling here: Program.cs handles Ctrl+C, and a test process keeps its own.
        builder.Services.AddSingleton<IHostLifetime, PlainLifetime>();
        builder.WebHost.UseUrls(uri.GetLeftPart(UriPartial.Authority));

        var app = builder.Build();
        LicenseStandIn.Map(app);
        new TrackingStandIn(trackingApiKey.Trim()).Map(app);
        DownloadStandIn.Map(app);
        await app.StartAsync();

        var bound = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInServer(app, bound.TrimEnd('/'), trackingApiKey.Trim());
    }

    private sealed class PlainLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>A running set of stand-ins; disposing it stops them.</summary>
public sealed class StandInServer(WebApplication app, string url, string trackingApiKey) : IAsyncDisposable
{
    /// <summary>Base address, e.g. http://127.0.0.1:5180 (no trailing slash).</summary>
    public string Url { get; } = url;
    public string TrackingApiKey { get; } = trackingApiKey;
    /// <summary>The value for PELRALIO_LICENSE_URL.</summary>
    public string LicenseUrl => Url + LicenseStandIn.Path;
    /// <summary>The values for PELRALIO_UPDATE_MANIFEST_URL, PELRALIO_UPDATE_INSTALLER_URL, PELRALIO_DEVICES_URL and PELRALIO_DEVICE_SPECS_URL.</summary>
    public string UpdateManifestUrl => Url + DownloadStandIn.ManifestPath;
    public string UpdateInstallerUrl => Url + DownloadStandIn.InstallerPath;
    public string DevicesUrl => Url + DownloadStandIn.DevicesPath;
    public string DeviceSpecsUrl => Url + DownloadStandIn.SpecsFolder;

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
