namespace Launcher.Core.Worlds;

/// <summary>The account the Worlds page works for. Activating another account starts a new generation and
/// cancels the token of the old one, so every request begun for the old account stops or is dropped.</summary>
public sealed class WorldsAccountSession
{
    private readonly object _gate = new();
    private WorldsAccountGeneration _current = new(null);

    /// <summary>Activating the account that is already active keeps its generation.</summary>
    public void Activate(string? accountId)
    {
        WorldsAccountGeneration previous;
        lock (_gate)
        {
            if (_current.AccountId == accountId)
            {
                return;
            }

            previous = _current;
            _current = new WorldsAccountGeneration(accountId);
        }

        previous.Cancel();
    }

    public WorldsAccountGeneration Capture()
    {
        lock (_gate)
        {
            return _current;
        }
    }

    public bool IsCurrent(WorldsAccountGeneration generation)
    {
        lock (_gate)
        {
            return ReferenceEquals(generation, _current);
        }
    }
}

/// <summary>One activation of an account; <see cref="Cancellation"/> cancels when another account is activated.</summary>
public sealed class WorldsAccountGeneration
{
    private readonly CancellationTokenSource _cancellation = new();

    internal WorldsAccountGeneration(string? accountId) => AccountId = accountId;

    public string? AccountId { get; }

    public CancellationToken Cancellation => _cancellation.Token;

    internal void Cancel() => _cancellation.Cancel();
}
