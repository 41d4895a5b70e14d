using Launcher.Core.Localization;

namespace Launcher.Core.Minecraft;

/// <summary>Prepares and starts the game of an instance and follows its process.</summary>
public interface IGameLauncher
{
    /// <summary>The game process started. May be raised on a worker thread, as are the other events.</summary>
    event EventHandler<GameStartedEventArgs>? Started;

    /// <summary>The game joined a server (as its log tells).</summary>
    event EventHandler<GameServerChangedEventArgs>? ServerChanged;

    event EventHandler<GameExitedEventArgs>? Exited;

    bool IsRunning(string instanceId);

    /// <summary>Ends the instance's game process.</summary>
    void Stop(string instanceId);

    /// <summary>Installs what the instance needs and starts the game for the account (the default when
    /// null), joining <paramref name="serverAddress"/> when given. <paramref name="ct"/> cancels until
    /// the process runs.</summary>
    /// <exception cref="LaunchException">A failure the user can read.</exception>
    Task LaunchAsync(string instanceId, string? accountId = null, string? serverAddress = null,
        IProgress<LaunchProgress>? progress = null, CancellationToken ct = default);

    /// <summary>As <see cref="LaunchAsync"/> for the given account; the server to join comes from
    /// <paramref name="finalServerAddress"/>, called only when everything is ready to start.</summary>
    Task LaunchAuthorizedAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress,
        IProgress<LaunchProgress>? progress, CancellationToken ct);
}

public sealed record GameStartedEventArgs(string InstanceId, string? ServerAddress);

public sealed record GameServerChangedEventArgs(string InstanceId, string? ServerAddress);

public sealed record GameExitedEventArgs(string InstanceId, int ExitCode, bool Crashed);

/// <summary>A launch phase ("installing", "core-mod", "client", "loader", "libraries", "assets",
/// "launching") with its share done; <see cref="Total"/> 0 means the amount is unknown.</summary>
public sealed record LaunchProgress(string Phase, int Total, double Fraction);

/// <summary>A launch failure with a string-table key and its placeholders.</summary>
public class LaunchException : Exception
{
    private readonly object[] _args;

    public LaunchException(string key, object[] args, string? message = null, Exception? inner = null)
        : base(message ?? $"{key}: {string.Join(", ", args)}", inner)
    {
        Key = key;
        _args = args;
    }

    public string Key { get; }

    public string Localize(ILocalizationService loc) => string.Format(loc[Key], _args);
}

/// <summary>No Java fits the game version.</summary>
public sealed class JavaNotFoundException(int requiredMajor)
    : LaunchException("Java.Error.NotFound", [requiredMajor])
{
    public int RequiredMajor { get; } = requiredMajor;
}

/// <summary>The Java pinned on the instance runs, but is a version the game cannot use.</summary>
public sealed class JavaOverrideIncompatibleException(int requiredMajor, int actualMajor, string message)
    : LaunchException("Java.Error.Incompatible", [requiredMajor, actualMajor], message)
{
    public int RequiredMajor { get; } = requiredMajor;
}
