namespace Launcher.App.Services;

/// <summary>This launcher's own presence: whether the game runs, on which server, since when.</summary>
public interface IOwnPresence
{
    /// <summary>Raised when the game starts, exits or moves to another server.</summary>
    event EventHandler? Changed;

    /// <summary>Whether a game launched from here is running.</summary>
    bool IsInGame { get; }

    /// <summary>The server the running game is on, when known.</summary>
    string? ServerAddress { get; }

    /// <summary>When the game started or joined its current server; null when not in game.</summary>
    DateTimeOffset? Since { get; }
}
