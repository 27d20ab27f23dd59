/*
 * Fills the API section of the settings screen from the running API server. When a key provider
 * exists, RefreshApiInfo copies the key, builds the LAN URL from the local IP and port, and
 * renders the connection string as a QR bitmap. Otherwise the fields show a "not started" text and
 * the QR image is cleared.
 */
using System.IO;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Avalonia.Media.Imaging;
using QRCoder;
using PelraLio.Api;

namespace PelraLio.ViewModels;

public partial class SettingsViewModel
{
    private void RefreshApiInfo()
    {
        var server = App.ApiServer;
        ApiServerRunning = server?.IsRunning ?? false;
        if (server?.KeyProvider != null)
        {
            ApiKey = server.KeyProvider.ApiKey;
            var ip = LanDiscoveryService.GetLocalIp();
            ApiUrl = $"http://{ip}:{server.Port}";
            ApiConnectionString = LanDiscoveryService.GetConnectionString(server.Port, ApiKey);
            QrCodeImage = GenerateQrCode(ApiConnectionString);
        }
        else
        {
            ApiKey = "(servidor não iniciado)";
            ApiUrl = "(servidor não iniciado)";
            ApiConnectionString = string.Empty;
            QrCodeImage = null;
        }
    }

    private static Bitmap? GenerateQrCode(string content)
    {
        // Empty content or any QR or bitmap failure yields null, so the view shows no image.
        if (string.IsNullOrEmpty(content)) return null;
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            // GetGraphic(8) draws each QR module as an 8×8 pixel block.
            var bytes = png.GetGraphic(8);
            using var ms = new MemoryStream(bytes);
            return new Bitmap(ms);
        }
        catch { return null; }
    }
}
