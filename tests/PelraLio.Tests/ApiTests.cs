using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using PelraLio.Api;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;

namespace PelraLio.Tests;

/// <summary>The LAN API as App starts it (port 5123, discovery on the loopback LAN address).</summary>
[Collection(PerUserFilesCollection.Name)]
public class ApiTests
{
    private static async Task<(RunningApp App, HttpClient Http)> ConnectAsync()
    {
        var app = await RunningApp.GetAsync();
        var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5123") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.ApiServer!.KeyProvider.ApiKey);
        return (app, http);
    }

    [Fact]
    public async Task HealthIsOpenAndEverythingElseNeedsTheKey()
    {
        var (_, http) = await ConnectAsync();
        var anonymous = new HttpClient { BaseAddress = http.BaseAddress };

        var health = await anonymous.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("127.0.0.1", health.GetProperty("ip").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/orders")).StatusCode);
        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "chave-errada");
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("/api/customers")).StatusCode);
    }

    [Fact]
    public async Task OrdersCreatedAndUpdatedOverHttpReachTheOrdersScreen()
    {
        var (app, http) = await ConnectAsync();
        var orders = app.Get<IServiceOrderService>();
        var next = await orders.GetNextOrderNumberAsync();

        var created = await http.PostAsJsonAsync("/api/orders", new { customerName = "Cliente API", deviceModel = "Moto E13", customerPhone = "(11) 91234-5678" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var order = (await created.Content.ReadFromJsonAsync<ServiceOrder>())!;
        Assert.Equal(next, order.OrderNumber);

        order.Status = OrderStatus.EmAndamento;
        order.ProblemFound = "Conector de carga";
        Assert.Equal(HttpStatusCode.OK, (await http.PutAsJsonAsync($"/api/orders/{order.Id}", order)).StatusCode);
        var found = await http.GetFromJsonAsync<List<ServiceOrder>>("/api/orders?q=cliente api");
        Assert.Equal(("Conector de carga", OrderStatus.EmAndamento), (found!.Single().ProblemFound, found.Single().Status));

        var screen = await app.ShowPageAsync<OrdersViewModel>("Ordens");
        await app.OnUi(() => { screen.SearchTerm = ""; return screen.RefreshCommand.Execute().ToTask(); });
        await app.UntilAsync(() => screen.Orders.Any(o => o.Id == order.Id), "OS criada pela API na lista");
    }

    [Fact]
    public async Task CustomersAreListedFoundAndFetched()
    {
        var (app, http) = await ConnectAsync();
        var id = await app.Get<ICustomerService>().AddCustomerAsync(new Customer { Name = "Quitéria API", City = "Recife" });

        var found = await http.GetFromJsonAsync<List<Customer>>("/api/customers/search?q=quitéria");
        Assert.Equal(id, found!.Single().Id);
        Assert.Equal("Recife", (await http.GetFromJsonAsync<Customer>($"/api/customers/{id}"))!.City);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/api/customers/999999")).StatusCode);
        Assert.Contains((await http.GetFromJsonAsync<List<Customer>>("/api/customers"))!, c => c.Id == id);
    }

    [Fact]
    public async Task PhotosAreUploadedListedDownloadedShownAndDeleted()
    {
        var (app, http) = await ConnectAsync();
        var orders = app.Get<IServiceOrderService>();
        var order = new ServiceOrder { OrderNumber = await orders.GetNextOrderNumberAsync(), CustomerName = "Foto API" };
        await orders.AddAsync(order);
        var bytes = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "icon-main.png"));

        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "tela.png" }, { new StringContent("Tela trincada"), "description" } };
        var upload = await http.PostAsync($"/api/orders/{order.Id}/photos", form);
        Assert.Equal(HttpStatusCode.Created, upload.StatusCode);
        var photoId = (await upload.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();

        var list = await http.GetFromJsonAsync<List<JsonElement>>($"/api/orders/{order.Id}/photos");
        Assert.Equal("Tela trincada", list!.Single().GetProperty("description").GetString());
        var file = await http.GetAsync($"/api/orders/{order.Id}/photos/{photoId}/file");
        Assert.Equal("image/png", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await file.Content.ReadAsByteArrayAsync());

        var screen = await app.ShowPageAsync<OrdersViewModel>("Ordens");
        await app.OnUi(() => screen.EditOrderCommand.Execute(order).ToTask());
        Assert.True(await app.OnUi(() => screen.Editor.Photos.Single().Exists));
        await app.OnUi(() => screen.ResetToList());

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/api/orders/{order.Id}/photos/{photoId}")).StatusCode);
        Assert.Empty((await http.GetFromJsonAsync<List<JsonElement>>($"/api/orders/{order.Id}/photos"))!);
        Assert.Null(PhotoStorageService.GetPhotoPath(order.Id, list.Single().GetProperty("fileName").GetString()!));
    }

    [Fact]
    public async Task DiscoveryBroadcastCarriesThePortAndNotTheKey()
    {
        await ConnectAsync();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, LanDiscoveryService.DiscoveryPort));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var datagram = JsonDocument.Parse((await udp.ReceiveAsync(timeout.Token)).Buffer).RootElement;

        Assert.Equal(5123, datagram.GetProperty("apiPort").GetInt32());
        Assert.False(datagram.TryGetProperty("key", out _));
    }

    [Fact]
    public async Task AServerThatCouldNotStartIsShownStopped()
    {
        var (app, _) = await ConnectAsync();
        var running = App.ApiServer;
        var field = typeof(App).GetField("_apiServer", BindingFlags.Static | BindingFlags.NonPublic)!;
        try
        {
            // Port 5123 is already taken by the server App started.
            await app.OnUi(() => typeof(App).GetMethod("StartApiServer", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null));
            Assert.Null(App.ApiServer);
            var settings = await app.OnUi(() => app.Get<SettingsViewModel>());
            Assert.Equal((false, "(servidor não iniciado)"), (settings.ApiServerRunning, settings.ApiUrl));
        }
        finally
        {
            field.SetValue(null, running);
        }
    }
}
