namespace PelraLio.Tests;

/// <summary>
/// A fake <c>xdg-open</c> first on PATH: what the program opens through the shell
/// (UseShellExecute) is written to a log instead of reaching a desktop.
/// </summary>
internal static class ShellOpener
{
    private static readonly string Dir = Path.Combine(TestEnvironment.Root, "bin");
    private static readonly string Log = Path.Combine(TestEnvironment.Root, "opened.log");
    private static readonly object Gate = new();

    static ShellOpener()
    {
        Directory.CreateDirectory(Dir);
        var script = Path.Combine(Dir, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{Log}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Dir + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Runs <paramref name="act"/> and returns what it opened.</summary>
    public static async Task<List<string>> CaptureAsync(Func<Task> act)
    {
        int before;
        lock (Gate) before = File.Exists(Log) ? File.ReadAllLines(Log).Length : 0;
        await act();
        // The opener runs as its own process; give it a moment to write.
        for (var i = 0; i < 50; i++)
        {
            var lines = File.Exists(Log) ? File.ReadAllLines(Log) : [];
            if (lines.Length > before) { await Task.Delay(100); return File.ReadAllLines(Log).Skip(before).ToList(); }
            await Task.Delay(100);
        }
        return [];
    }

    public static Task<List<string>> CaptureAsync(Action act) => CaptureAsync(() => { act(); return Task.CompletedTask; });
}
