/*
 * Checks the four per-user JSON stores (theme, print, server and licence) for their defaults, for
 * a file that is not valid JSON, and for a save followed by a load. xUnit builds a new instance
 * for each test. The constructor snapshots the bytes of every file, and Dispose writes them back,
 * or deletes files that were absent, so each test is bracketed by that capture and restore.
 * Sharing the collection keeps these tests from running alongside other classes that rewrite the
 * same files.
 */
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.Tests;

/// <summary>Tests that write the per-user settings files or the environment share this collection.</summary>
[CollectionDefinition(Name)]
public class PerUserFilesCollection { public const string Name = "PerUserFiles"; }

/// <summary>
/// Tests in one xUnit collection run one after another, so no other class can change these files
/// while a test is reading them.
/// </summary>
[Collection(PerUserFilesCollection.Name)]
public class SettingsStoresTests : IDisposable
{
    /// <summary>
    /// These are full paths in the test app-data directory. The defaults below hold only while a
    /// file is absent, so the list must name every store these tests depend on.
    /// </summary>
    private static readonly string[] Files = [.. new[] { "theme.json", "print.json", "server.json", "license.json" }.Select(n => Path.Combine(TestEnvironment.AppDataDir, n))];

    // Each test leaves the per-user files as it found them, so the tests after it see the same.
    private readonly Dictionary<string, byte[]?> _found = Files.ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllBytes(f) : null);

    /// <summary>
    /// This runs after each test, including one whose assertion failed, because xUnit disposes
    /// every test instance.
    /// </summary>
    public void Dispose()
    {
        // A null snapshot means the file did not exist before the test, so it is removed rather
        // than written.
        foreach (var (file, bytes) in _found)
            if (bytes is null) File.Delete(file); else File.WriteAllBytes(file, bytes);
    }

    private static void DeleteSettings()
    {
        foreach (var file in Files)
            File.Delete(file);
    }

    [Fact]
    public void NothingSavedGivesTheDefaults()
    {
        // With every file gone, each load has to fall back to its built-in value.
        DeleteSettings();
        Assert.Equal((AppThemeMode.System, (string?)null), ThemePreferenceStore.LoadFull());
        Assert.Equal("#0078D4", ThemePreferenceStore.LoadAccentColor());
        var print = PrintConfigStore.Load();
        Assert.Equal((PaperFormat.A4, 80.0, "", false), (print.PaperFormat, print.ThermalWidthMm, print.PrinterName, print.AutoPrint));
        var server = ServerConfigStore.Load();
        Assert.Equal(("", "", false), (server.ServerUrl, server.ApiKey, server.Enabled));
        Assert.Equal("", LicenseConfigStore.Load().LicenseKey);
        // Without a saved server file, the tracking address used by the PDFs is null, not an empty
        // string.
        Assert.Null(CompanyInfo.TrackingServerUrl);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        Directory.CreateDirectory(TestEnvironment.AppDataDir);
        // The content is not valid JSON. The load is expected to return the default 80 mm width
        // instead of throwing.
        File.WriteAllText(Path.Combine(TestEnvironment.AppDataDir, "print.json"), "{ não é json");
        Assert.Equal(80.0, PrintConfigStore.Load().ThermalWidthMm);
    }

    [Fact]
    public void EachStoreReturnsWhatItSaved()
    {
        DeleteSettings();
        // Each value differs from its default (Thermal rather than A4, 58.5 rather than 80), so a
        // load that ignored the file would fail.
        PrintConfigStore.Save(new PrintConfig { PaperFormat = PaperFormat.Thermal, ThermalWidthMm = 58.5, PrinterName = "Bobina", AutoPrint = true });
        ServerConfigStore.Save(new ServerConfig { ServerUrl = "https://rastreio.exemplo/", ApiKey = "k", Enabled = true });
        LicenseConfigStore.Save(new LicenseConfig { LicenseKey = "ABCD-1234" });

        var print = PrintConfigStore.Load();
        Assert.Equal((PaperFormat.Thermal, 58.5, "Bobina", true), (print.PaperFormat, print.ThermalWidthMm, print.PrinterName, print.AutoPrint));
        var server = ServerConfigStore.Load();
        Assert.Equal(("https://rastreio.exemplo/", "k", true), (server.ServerUrl, server.ApiKey, server.Enabled));
        Assert.Equal("ABCD-1234", LicenseConfigStore.Load().LicenseKey);
        // The PDFs print the address saved in Settings.
        Assert.Equal("https://rastreio.exemplo", CompanyInfo.TrackingServerUrl);
    }

    [Fact]
    public void ThemeModeAndAccentAreSavedWithoutLosingEachOther()
    {
        DeleteSettings();
        // The accent is saved first, so saving the mode afterwards must keep the accent already in
        // the file.
        ThemePreferenceStore.SaveAccentColor("#107C10");
        ThemePreferenceStore.Save(AppThemeMode.Dark);
        Assert.Equal((AppThemeMode.Dark, "#107C10"), ThemePreferenceStore.LoadFull());
        // After an invalid colour, the mode still reads Dark and the accent reads back as the
        // default rather than the bad text.
        ThemePreferenceStore.SaveAccentColor("não é cor");
        Assert.Equal(AppThemeMode.Dark, ThemePreferenceStore.Load());
        Assert.Equal("#0078D4", ThemePreferenceStore.LoadAccentColor());
    }
}
