/*
 * Holds the one shared API key: the constructor loads it from disk or creates one, Validate checks
 * requests against the in-memory copy, and Regenerate replaces and persists it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelraLio.Api;

/// <summary>
/// The key is kept as JSON in LocalApplicationData/PelraLio/apikey.json. A missing, unreadable or
/// blank file leads to a new key being created and saved.
/// </summary>
public sealed class ApiKeyProvider
{
    private string _apiKey = string.Empty;

    public ApiKeyProvider() => _apiKey = LoadOrGenerate();

    public string ApiKey => _apiKey;

    /// <summary>
    /// The new key takes effect for Validate at once, even if Save fails, so clients still sending
    /// the old key are refused from then on.
    /// </summary>
    public string Regenerate()
    {
        _apiKey = GenerateKey();
        Save(_apiKey);
        return _apiKey;
    }

    /// <summary>
    /// Ordinal comparison is exact and case-sensitive; blank input is refused before any
    /// comparison.
    /// </summary>
    public bool Validate(string key) =>
        !string.IsNullOrWhiteSpace(key) &&
        string.Equals(key, _apiKey, StringComparison.Ordinal);

    private static string GetFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelraLio");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "apikey.json");
    }

    private static string LoadOrGenerate()
    {
        try
        {
            var path = GetFilePath();
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var dto = JsonSerializer.Deserialize<ApiKeyDto>(json, JsonOpts);
                if (!string.IsNullOrWhiteSpace(dto?.Key))
                    return dto.Key;
            }
        }
        catch { }

        var key = GenerateKey();
        Save(key);
        return key;
    }

    /// <summary>
    /// 32 random bytes encode to 44 Base64 characters; dropping '+', '/' and '=' leaves only
    /// letters and digits, and the first 32 are kept.
    /// </summary>
    private static string GenerateKey() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
               .Replace("+", "").Replace("/", "").Replace("=", "")[..32];

    private static void Save(string key)
    {
        // Write errors are swallowed, so the key then lives only in memory and a different one is
        // generated at the next start.
        try
        {
            var dto = new ApiKeyDto { Key = key };
            File.WriteAllText(GetFilePath(), JsonSerializer.Serialize(dto, JsonOpts));
        }
        catch { }
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private sealed class ApiKeyDto { public string Key { get; set; } = string.Empty; }
}
