using System.Runtime.CompilerServices;

namespace PelraLio.Tests;

/// <summary>Points every per-user folder at a temporary one before any test runs.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "pelralio-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "data", "PelraLio"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // Nothing a test runs may reach a real desktop opener, whichever test runs first.
        RuntimeHelpers.RunClassConstructor(typeof(ShellOpener).TypeHandle);
    }

    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLio");
}
