using Launcher.Core.Config;

namespace Launcher.Core.Diagnostics;

/// <summary>The last crash's log and the marker that says it has not been offered for upload yet.</summary>
public static class CrashLog
{
    public static string Path => System.IO.Path.Combine(LauncherPaths.DataDir, "logs", "crash.log");

    public static string MarkerPath => System.IO.Path.Combine(LauncherPaths.DataDir, "logs", "crash.marker");

    /// <summary>Appends the exception to the log and sets the marker; never throws.</summary>
    public static void Write(Exception exception, string source)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.AppendAllText(Path, $"[{DateTimeOffset.Now:O}] {source}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
            File.WriteAllText(MarkerPath, "");
        }
        catch
        {
        }
    }
}
