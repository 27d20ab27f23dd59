using System.Net;
using System.Net.Sockets;
using PelraLio.Services;
using PelraLio.StandIns;

namespace PelraLio.Tests;

[Collection(PerUserFilesCollection.Name)]
public class LicenseServiceTests
{
    private static async Task<T> WithLicenseUrl<T>(string url, Func<Task<T>> run)
    {
        // The earlier value, even null, is kept so the finally block can put it back for the other
        // tests in the collection.
        var previous = Environment.GetEnvironmentVariable(LicenseService.EndpointVariable);
        Environment.SetEnvironmentVariable(LicenseService.EndpointVariable, url);
        try { return await run(); }
        finally { Environment.SetEnvironmentVariable(LicenseService.EndpointVariable, previous); }
    }

    [Fact]
    public async Task TheStandInRefusesEveryKey()
    {
        await using var server = await StandInServers.StartAsync("http://127.0.0.1:0");
        // The keys range from a well-formed one down to one character, and each must be refused
        // with a non-blank reason.
        foreach (var key in new[] { "ABCD-1234-EFGH-5678", "admin", "x" })
        {
            var result = await WithLicenseUrl(server.LicenseUrl, () => new LicenseService().ValidateAsync(key));
            Assert.False(result.Valid);
            Assert.False(string.IsNullOrWhiteSpace(result.Reason));
        }
    }

    [Fact]
    public async Task AServerThatCannotBeReachedThrows()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The OS assigned this port a moment ago. Once the listener stops, nothing listens there,
        // so the request must fail with HttpRequestException.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            WithLicenseUrl($"http://127.0.0.1:{port}/api/license/validate", () => new LicenseService().ValidateAsync("ABCD-1234")));
    }
}
