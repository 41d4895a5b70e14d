using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Minecraft;
using Launcher.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.App.Services;

/// <summary>
/// Reports this player's own status to the server through heartbeats.
/// <para>Two inputs, one signal: <see cref="IGameLauncher"/>'s start/exit events drive the
/// <c>in_game</c>/<c>launcher_idle</c> decision, and a 30s cadence re-reports it so a crash,
/// reboot, or sleep can never strand a stale status.</para>
/// <para>Everything is best-effort and silent: a beat that can't go out right now is simply
/// skipped, because the next one in at most 30s carries the same full state.</para>
/// </summary>
public sealed class PresenceHeartbeatService : IDisposable, IOwnPresence
{
    /// <summary>Idle/in-game cadence.</summary>
    private static readonly TimeSpan Cadence = TimeSpan.FromSeconds(30);

    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IPellaTiaApiClient _api;
    private readonly IGameLauncher _games;
    private readonly ILogger<PresenceHeartbeatService> _logger;
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>
    /// Set by <see cref="PushOfflineAsync"/> so no further beat goes out after the goodbye.
    /// </summary>
    private volatile bool _saidGoodbye;

    /// <summary>The launch this instance is known for — null when nothing is running.
    /// The server address rides the heartbeat; both change only for events keyed by
    /// <see cref="_runningInstanceId"/>.</summary>
    private string? _runningInstanceId;
    private string? _runningServerAddress;

    /// <summary>Opaque per-process id sent with every beat.</summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N")[..16];

    /// <summary>At most one heartbeat on the wire. Beats are upserts carrying full state, so
    /// overlap serves nothing.</summary>
    private readonly SemaphoreSlim _pushGate = new(1, 1);

    public PresenceHeartbeatService(
        IAccountStore accounts,
        ITokenStore tokens,
        IPellaTiaApiClient api,
        IGameLauncher games,
        ILogger<PresenceHeartbeatService>? logger = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _api = api;
        _games = games;
        _logger = logger ?? NullLogger<PresenceHeartbeatService>.Instance;

        _games.Started += OnGameStarted;
        _games.Exited += OnGameExited;
        _games.ServerChanged += OnGameServerChanged;

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = Cadence };
        // Fire-and-forget is acceptable because PushAsync swallows its own failures. Overlapping
        // ticks just queue on the gate.
        _timer.Tick += (_, _) => _ = PushAsync();
        _timer.Start();

        // Without this, the player would appear online only after the first tick, up to 30s later.
        _ = PushAsync(); // announce online on startup without waiting a cadence
    }

    /// <summary>This launcher process's presence session id.</summary>
    public string SessionId => _sessionId;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public bool IsInGame => _runningInstanceId is not null;

    /// <inheritdoc />
    public string? ServerAddress => _runningServerAddress;

    /// <inheritdoc />
    public DateTimeOffset? Since { get; private set; }

    private void OnGameStarted(object? sender, GameStartedEventArgs e)
    {
        // Started replaces whatever was tracked. After a second launch, the earlier instance's
        // exit and server events no longer match and are ignored.
        _runningInstanceId = e.InstanceId;
        _runningServerAddress = e.ServerAddress;
        Since = DateTimeOffset.UtcNow;
        Changed?.Invoke(this, EventArgs.Empty);
        _ = PushAsync();
    }

    private void OnGameServerChanged(object? sender, GameServerChangedEventArgs e)
    {
        // Only ours, and only a real move: a change for another instance drops here.
        // A disconnect (null) doesn't restart the "since" stamp.
        if (e.InstanceId != _runningInstanceId) return;
        // Null to null is no move, so no Changed event and no beat go out.
        if (_runningServerAddress is null && e.ServerAddress is null) return;
        if (PellaTiaServerPolicy.SameServer(_runningServerAddress, e.ServerAddress)) return;
        _runningServerAddress = e.ServerAddress;
        // On a disconnect, Since keeps the stamp from the last server rather than restarting.
        if (e.ServerAddress is not null) Since = DateTimeOffset.UtcNow;
        Changed?.Invoke(this, EventArgs.Empty);
        _ = PushAsync();
    }

    private void OnGameExited(object? sender, GameExitedEventArgs e)
    {
        // An exit from an instance other than the tracked one leaves the in-game state untouched.
        if (e.InstanceId != _runningInstanceId) return;
        _runningInstanceId = null;
        _runningServerAddress = null;
        Since = null;
        Changed?.Invoke(this, EventArgs.Empty);
        _ = PushAsync();
    }

    /// <summary>Sends one heartbeat now: in_game (with the running server, when known) or
    /// launcher_idle. Silently does nothing while signed out, and swallows every failure —
    /// the cadence is the retry.</summary>
    public async Task PushAsync(CancellationToken ct = default)
    {
        var jwt = CurrentJwt();
        if (jwt is null) return;
        // The signed-out check runs before the gate is taken, so no release is owed on that path.
        // A caller's token can cancel only the wait itself.
        await _pushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is checked inside the gate, so a beat that was queued behind an in-flight one
            // also sees the goodbye.
            if (_saidGoodbye) return; // don't resurrect an offline row mid-shutdown
            var inGame = _runningInstanceId is not null;
            // Idle beats always send no server, whatever the address field holds.
            var serverAddress = inGame ? _runningServerAddress : null;
            await _api
                .PostPresenceStatusAsync(
                    jwt,
                    inGame ? "in_game" : "launcher_idle",
                    PellaTiaServerPolicy.CanonicalAddress(serverAddress),
                    PellaTiaServerPolicy.DisplayName(serverAddress),
                    _sessionId,
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Presence heartbeat failed; the next beat retries.");
        }
        finally
        {
            _pushGate.Release();
        }
    }

    /// <summary>Best-effort going-offline beat for clean shutdown: every failure is
    /// swallowed.</summary>
    public async Task PushOfflineAsync()
    {
        var jwt = CurrentJwt();
        if (jwt is null) return;
        // This is set before the post, so even a failed or timed-out goodbye still silences the
        // cadence.
        _saidGoodbye = true; // stops any later beat
        try
        {
            // The 3s cap keeps a slow or unreachable server from holding up shutdown. The goodbye
            // waits for an in-flight beat, so that beat can't land after it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _pushGate.WaitAsync(cts.Token).ConfigureAwait(false);
            try
            {
                await _api
                    .PostPresenceStatusAsync(jwt, "offline", null, null, _sessionId, cts.Token)
                    .ConfigureAwait(false);
            }
            finally
            {
                _pushGate.Release();
            }
        }
        catch
        {
            // exiting anyway
        }
    }

    private string? CurrentJwt()
    {
        // No default account, or one without an account id, counts as signed out. Every beat is
        // then skipped.
        var accountId = _accounts.GetDefault()?.PellaTiaAccountId;
        return string.IsNullOrEmpty(accountId) ? null : _tokens.GetPellaTiaToken(accountId);
    }

    public void Dispose()
    {
        try { _timer.Stop(); } catch { /* best effort */ }
        // Unsubscribing drops the launcher's references to this instance, so later game events no
        // longer reach it.
        _games.Started -= OnGameStarted;
        _games.Exited -= OnGameExited;
        _games.ServerChanged -= OnGameServerChanged;
    }
}
