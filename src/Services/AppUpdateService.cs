/*
 * Checks a remote JSON manifest for a newer desktop version, then downloads and launches the
 * installer. CheckAsync fetches the manifest and pulls desktopVersion out with ReadDesktopVersion.
 * It then compares that value to the running assembly's version through IsNewer.
 * DownloadInstallerAsync saves the installer to a fixed temp path, and callers pass the returned
 * path to StartInstaller. One shared HttpClient serves every request.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace PelraLio.Services;

/// <summary>
/// Result of a desktop update availability check against the published manifest.
/// </summary>
public readonly record struct UpdateCheck(string CurrentVersion, string RemoteVersion, bool UpdateAvailable);

public static class AppUpdateService
{
    // Settings PELRALIO_UPDATE_MANIFEST_URL and PELRALIO_UPDATE_INSTALLER_URL (environment) replace these addresses.
    public static string ManifestUrl => Environment.GetEnvironmentVariable("PELRALIO_UPDATE_MANIFEST_URL") is { Length: > 0 } u ? u : "https://phone-repair-app.example/downloads/latest.json";
    public static string InstallerUrl => Environment.GetEnvironmentVariable("PELRALIO_UPDATE_INSTALLER_URL") is { Length: > 0 } u ? u : "https://phone-repair-app.example/downloads/PelraLio-Setup.exe";

    /// <summary>
    /// The five-minute timeout covers the whole installer download as well as the manifest request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    static AppUpdateService()
    {
        // The static constructor runs before Http is first used, so every request carries this
        // User-Agent.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("PelraLio-Desktop");
    }

    /// <summary>
    /// Used when the assembly carries no version.
    /// </summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 1, 1);

    public static string CurrentVersionText => FormatVersion(CurrentVersion);

    public static string FormatVersion(Version version)
    {
        int build = version.Build < 0 ? 0 : version.Build;
        return version.Revision > 0
            ? $"{version.Major}.{version.Minor}.{build}.{version.Revision}"
            : $"{version.Major}.{version.Minor}.{build}";
    }

    public static bool IsNewer(string currentText, string remoteText)
    {
        if (!Version.TryParse(Normalize(currentText), out Version? current)
            || !Version.TryParse(Normalize(remoteText), out Version? remote))
        {
            return false;
        }

        return remote > current;
    }

    public static string? ReadDesktopVersion(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("desktopVersion", out JsonElement value))
        {
            return null;
        }

        string? text = value.GetString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    public static async Task<UpdateCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await Http.GetAsync(ManifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        string manifestJson = await response.Content.ReadAsStringAsync(cancellationToken);
        string? remote = ReadDesktopVersion(manifestJson);
        string current = CurrentVersionText;
        // If desktopVersion is absent or blank, remote is null. Normalize turns null into ".0",
        // which fails to parse, so UpdateAvailable is false and RemoteVersion is null.
        return new UpdateCheck(current, remote!, IsNewer(current, remote!));
    }

    /// <summary>
    /// Download the installer to the temp folder without starting it.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(CancellationToken cancellationToken = default)
    {
        string dest = Path.Combine(Path.GetTempPath(), "PelraLio-Setup.exe");
        using HttpResponseMessage installerResponse =
            await Http.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        installerResponse.EnsureSuccessStatusCode();
        // Reading only the headers first lets the body stream straight to disk instead of being
        // buffered in memory.
        await using Stream source = await installerResponse.Content.ReadAsStreamAsync(cancellationToken);
        // Overwrites any earlier download at the same path.
        await using FileStream target = File.Create(dest);
        await source.CopyToAsync(target, cancellationToken);
        return dest;
    }

    /// <summary>Launch the Inno Setup installer silently.</summary>
    public static void StartInstaller(string installerPath)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/VERYSILENT /NORESTART /FORCECLOSEAPPLICATIONS",
            UseShellExecute = true,
        });
    }

    private static string Normalize(string text)
    {
        string trimmed = (text ?? string.Empty).Trim();
        // Version.TryParse needs at least two parts, so "3" becomes "3.0".
        return trimmed.Split('.').Length < 2 ? trimmed + ".0" : trimmed;
    }
}
