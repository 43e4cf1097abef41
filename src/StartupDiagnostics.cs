namespace BRILAVO.Player.Windows;

/// <summary>
/// Appends one timestamped line a call to startup.log in the crash diagnostics' folder. It runs
/// before anything else and on crash paths, so it never throws.
/// </summary>
internal static class StartupDiagnostics
{
    private static readonly object Gate = new();

    internal static void Log(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(PlaybackCrashDiagnosticsWindows.Root);
                var line = $"{DateTimeOffset.Now:O} {message}".Replace("\r", " ").Replace("\n", " ");
                File.AppendAllText(Path.Combine(PlaybackCrashDiagnosticsWindows.Root, "startup.log"), line + Environment.NewLine);
            }
        }
        catch { }
    }

    internal static void LogException(string message, Exception exception)
        => Log($"{message}: {exception?.GetType().FullName}: {exception?.Message}");
}
