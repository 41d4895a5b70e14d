namespace Launcher.Core.Config;

/// <summary>The launcher's data folder under the user's application-data folder, and the folders under it.</summary>
public static class LauncherPaths
{
    public static string DataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PellaTiaLauncher");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    public static string AccountsFile => Path.Combine(DataDir, "accounts.json");

    /// <summary>One folder per instance, holding its <c>instance.json</c>; the folder is its game directory.</summary>
    public static string InstancesDir => Path.Combine(DataDir, "instances");

    /// <summary>Managed Java runtimes, one folder each: <c>JavaDir\&lt;runtime&gt;\bin\java.exe</c>.</summary>
    public static string JavaDir => Path.Combine(DataDir, "java");
}
