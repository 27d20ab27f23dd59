using PelraLio.Models;

namespace PelraLio.Services;

/// <summary>
/// Paper and printer settings (Configurações → Impressão), read by every PDF the program makes.
/// </summary>
public class PrintConfig
{
    public PaperFormat PaperFormat { get; set; } = PaperFormat.A4;
    /// <summary>Width of the thermal roll in millimetres.</summary>
    public double ThermalWidthMm { get; set; } = 80;
    /// <summary>Empty means the system's default printer.</summary>
    public string PrinterName { get; set; } = string.Empty;
    public bool AutoPrint { get; set; }
}

/// <summary>Kept in LocalApplicationData/PelraLio/print.json.</summary>
public static class PrintConfigStore
{
    private const string FileName = "print.json";

    /// <summary>Never null: nothing saved (or an unreadable file) gives the defaults.</summary>
    public static PrintConfig Load()
    {
        var config = SettingsFile.Read<PrintConfig>(FileName) ?? new PrintConfig();
        config.PrinterName ??= string.Empty;
        if (!Enum.IsDefined(config.PaperFormat)) config.PaperFormat = PaperFormat.A4;
        if (!(config.ThermalWidthMm > 0) || double.IsInfinity(config.ThermalWidthMm)) config.ThermalWidthMm = 80;
        return config;
    }

    public static void Save(PrintConfig config) => SettingsFile.Write(FileName, config);
}
