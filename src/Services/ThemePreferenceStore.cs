using PelraLio.Models;

namespace PelraLio.Services;

/// <summary>
/// Theme mode and accent colour, both in LocalApplicationData/PelraLio/theme.json. Saving one keeps
/// the other. Nothing saved means System mode and the default accent.
/// </summary>
public static class ThemePreferenceStore
{
    public const string DefaultAccent = "#0078D4";
    private const string FileName = "theme.json";

    public static AppThemeMode Load() => LoadFull().Mode;

    /// <summary>The accent is null when none is saved or the saved text is not a colour.</summary>
    public static (AppThemeMode Mode, string? Accent) LoadFull()
    {
        var file = SettingsFile.Read<ThemeFile>(FileName);
        var mode = file?.Mode is { } m && Enum.IsDefined(m) ? m : AppThemeMode.System;
        var accent = file?.AccentColor?.Trim();
        return (mode, IsColor(accent) ? accent : null);
    }

    /// <summary>Always a colour Color.Parse accepts: the saved accent or the default.</summary>
    public static string LoadAccentColor() => LoadFull().Accent ?? DefaultAccent;

    public static void Save(AppThemeMode mode)
    {
        var file = SettingsFile.Read<ThemeFile>(FileName) ?? new ThemeFile();
        file.Mode = mode;
        SettingsFile.Write(FileName, file);
    }

    public static void SaveAccentColor(string hex)
    {
        var file = SettingsFile.Read<ThemeFile>(FileName) ?? new ThemeFile();
        file.AccentColor = hex?.Trim();
        SettingsFile.Write(FileName, file);
    }

    private static bool IsColor(string? text) =>
        !string.IsNullOrEmpty(text) && Avalonia.Media.Color.TryParse(text, out _);

    private sealed class ThemeFile
    {
        public AppThemeMode? Mode { get; set; }
        public string? AccentColor { get; set; }
    }
}
