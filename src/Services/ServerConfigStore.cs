namespace PelraLio.Services;

/// <summary>
/// The order-tracking server the user sets in Configurações. ServerUrl is also the address the
/// order PDFs print as a QR code (see <see cref="CompanyInfo.TrackingServerUrl"/>).
/// </summary>
public class ServerConfig
{
    public string ServerUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public bool Enabled { get; set; }
}

/// <summary>Kept in LocalApplicationData/PelraLio/server.json.</summary>
public static class ServerConfigStore
{
    private const string FileName = "server.json";

    /// <summary>Never null: nothing saved gives an empty, disabled configuration.</summary>
    public static ServerConfig Load()
    {
        var config = SettingsFile.Read<ServerConfig>(FileName) ?? new ServerConfig();
        config.ServerUrl ??= string.Empty;
        config.ApiKey ??= string.Empty;
        return config;
    }

    public static void Save(ServerConfig config) => SettingsFile.Write(FileName, config);
}
