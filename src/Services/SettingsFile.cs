using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelraLio.Services;

/// <summary>
/// The small JSON settings files beside the program's other per-user files in
/// LocalApplicationData/PelraLio. The path is worked out on every call, so it follows the
/// current environment. Reading gives null on a missing or unreadable file and writing logs its
/// errors instead of throwing: the stores fall back to their defaults and their callers (commands,
/// the theme switch) never see an exception from disk.
/// </summary>
internal static class SettingsFile
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string GetPath(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelraLio", fileName);

    public static T? Read<T>(string fileName) where T : class
    {
        try
        {
            var path = GetPath(fileName);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao ler {File}; usando valores padrão", fileName);
            return null;
        }
    }

    public static void Write<T>(string fileName, T value)
    {
        try
        {
            var path = GetPath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside the target and moved over it, so a reader never sees half a file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOpts));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Erro ao salvar {File}", fileName);
        }
    }
}
