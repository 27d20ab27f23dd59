/*
 * Answers GET /api/health with a status object carrying the app name, the assembly version, the
 * current UTC time and the LAN IP reported by LanDiscoveryService.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PelraLio.Api;

public static class HealthEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/health", () =>
        {
            var version = Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString(3) ?? "0.1.1";

            // The ip field comes from the shared lookup, so PELRALIO_LAN_ADDRESS affects it too.
            return Results.Ok(new
            {
                status = "ok",
                app = "PelraLio",
                version,
                timestamp = DateTime.UtcNow,
                ip = LanDiscoveryService.GetLocalIp()
            });
        });
    }

    private static string GetLocalIp()
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            s.Connect("8.8.8.8", 65530);
            return (s.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }
}
