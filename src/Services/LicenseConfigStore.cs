namespace PelraLio.Services;

public class LicenseConfig
{
    /// <summary>Empty until a key has been accepted by the licence server.</summary>
    public string LicenseKey { get; set; } = string.Empty;
}

/// <summary>
/// Kept in LocalApplicationData/PelraLio/license.json. The saved key is only a convenience: the
/// program checks it with the licence server on every start.
/// </summary>
public static class LicenseConfigStore
{
    private const string FileName = "license.json";

    /// <summary>Never null: nothing saved gives an empty key.</summary>
    public static LicenseConfig Load()
    {
        var config = SettingsFile.Read<LicenseConfig>(FileName) ?? new LicenseConfig();
        config.LicenseKey ??= string.Empty;
        return config;
    }

    public static void Save(LicenseConfig config) => SettingsFile.Write(FileName, config);
}
