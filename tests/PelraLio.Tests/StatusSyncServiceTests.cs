using Microsoft.Extensions.Logging.Abstractions;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.StandIns;

namespace PelraLio.Tests;

[Collection(PerUserFilesCollection.Name)]
public class StatusSyncServiceTests
{
    private const string Key = "chave-do-teste";

    /// <summary>
    /// The config is saved before the service is constructed, so the new service sees it. This URL
    /// carries a trailing slash, unlike the one saved in the disabled-server test.
    /// </summary>
    private static StatusSyncService ConfiguredFor(StandInServer server, bool enabled = true)
    {
        ServerConfigStore.Save(new ServerConfig { ServerUrl = server.Url + "/", ApiKey = Key, Enabled = enabled });
        return new StatusSyncService(NullLogger<StatusSyncService>.Instance);
    }

    [Fact]
    public async Task SyncReturnsATokenKeptForTheOrderWhosePageShowsItsStatus()
    {
        await using var server = await StandInServers.StartAsync("http://127.0.0.1:0", Key);
        var sync = ConfiguredFor(server);
        var order = new ServiceOrder { OrderNumber = 42, Status = OrderStatus.EmAndamento };

        // The first sync yields a token. Syncing again after a status change must return the same
        // token, so the order's tracking link stays stable.
        var token = await sync.SyncOrderAsync(order);
        Assert.False(string.IsNullOrEmpty(token));
        order.Status = OrderStatus.Finalizado;
        Assert.Equal(token, await sync.SyncOrderAsync(order));

        using var http = new HttpClient();
        var page = await http.GetStringAsync($"{CompanyInfo.TrackingServerUrl}/os/{token}", TestContext.Current.CancellationToken);
        Assert.Contains("nº 42", page);
        Assert.Contains("Finalizado", page);
    }

    [Fact]
    public async Task ConnectionTestPassesWithTheKeyAndFailsWithAWrongOne()
    {
        await using var server = await StandInServers.StartAsync("http://127.0.0.1:0", Key);
        var sync = ConfiguredFor(server);
        Assert.True((await sync.TestConnectionAsync(server.Url, Key)).Ok);
        var (ok, message) = await sync.TestConnectionAsync(server.Url, "chave-errada");
        Assert.False(ok);
        Assert.Contains("recusou", message);
    }

    [Fact]
    public async Task ADisabledServerIsNotSynced()
    {
        await using var server = await StandInServers.StartAsync("http://127.0.0.1:0", Key);
        var sync = ConfiguredFor(server, enabled: false);
        Assert.False(sync.IsConfigured);
        // With Enabled false, SyncOrderAsync returns null. After the config is saved again as
        // enabled, LoadFromStore rereads the store and IsConfigured becomes true.
        Assert.Null(await sync.SyncOrderAsync(new ServiceOrder { OrderNumber = 1 }));
        ServerConfigStore.Save(new ServerConfig { ServerUrl = server.Url, ApiKey = Key, Enabled = true });
        sync.LoadFromStore();
        Assert.True(sync.IsConfigured);
    }
}
