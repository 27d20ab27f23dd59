using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace PelraLio.Api;

public sealed class LanDiscoveryService : IDisposable
{
    public const int DiscoveryPort = 5124;
    private const int BroadcastIntervalMs = 3000;

    private CancellationTokenSource? _cts;
    private Task? _broadcastTask;
    private readonly ILogger<LanDiscoveryService>? _logger;

    public LanDiscoveryService(ILogger<LanDiscoveryService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>The broadcast carries no API key: clients get it from the connection string.</summary>
    public void Start(int apiPort)
    {
        _cts = new CancellationTokenSource();
        // The task is kept without being awaited, so StopAsync can later wait for the loop to
        // finish.
        _broadcastTask = BroadcastLoopAsync(apiPort, _cts.Token);
    }

    public async Task StopAsync()
    {
        // Does nothing if Start was never called or the loop was already stopped.
        if (_cts is null) return;
        await _cts.CancelAsync();
        try
        {
            if (_broadcastTask is not null)
                await _broadcastTask;
        }
        catch (OperationCanceledException) { }
        finally
        {
            _cts.Dispose();
            _cts = null;
        }
    }

    private async Task BroadcastLoopAsync(int apiPort, CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient();
            udp.EnableBroadcast = true;
            // Resolved once per loop, so the destination stays fixed for the whole run; when the
            // setting is unset, the limited broadcast address is used.
            var endpoint = new IPEndPoint(LanAddress is { } lan ? IPAddress.Parse(lan) : IPAddress.Broadcast, DiscoveryPort);
            _logger?.LogInformation("Discovery UDP broadcast iniciado na porta {Port}", DiscoveryPort);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Rebuilt each cycle, so a changed local IP shows up in the next datagram.
                    var payload = JsonSerializer.Serialize(new
                    {
                        app = "PelraLio",
                        version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.1",
                        apiPort,
                        ip = GetLocalIp()
                    });
                    var bytes = Encoding.UTF8.GetBytes(payload);
                    await udp.SendAsync(bytes, bytes.Length, endpoint);
                }
                catch (SocketException ex)
                {
                    // A failed send is logged and the loop keeps going.
                    _logger?.LogWarning(ex, "Falha ao enviar broadcast UDP");
                }
                // Cancellation during the wait throws OperationCanceledException, which the outer
                // catch swallows so the loop ends quietly.
                await Task.Delay(BroadcastIntervalMs, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Erro no loop de discovery");
        }
    }

    /// <summary>
    /// LAN address setting (environment variable PELRALIO_LAN_ADDRESS): when set, it replaces both
    /// the address probed to find this machine's IP (8.8.8.8) and the discovery broadcast address
    /// (255.255.255.255), e.g. 127.0.0.1 to keep a run on loopback.
    /// </summary>
    public static string? LanAddress => Environment.GetEnvironmentVariable("PELRALIO_LAN_ADDRESS") is { Length: > 0 } a ? a : null;

    public static string GetLocalIp()
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            // Connecting a UDP socket sends nothing; it only picks a route, so LocalEndPoint
            // reveals the interface that would be used. Any failure falls back to loopback.
            s.Connect(LanAddress ?? "8.8.8.8", 65530);
            return (s.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    public static string GetConnectionString(int apiPort, string apiKey)
    {
        var ip = GetLocalIp();
        return $"pelralio://{ip}:{apiPort}?key={apiKey}";
    }

    public void Dispose()
    {
        StopAsync().GetAwaiter().GetResult();
    }
}
