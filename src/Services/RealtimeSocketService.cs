using System.Text.Json;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Json;
using Launcher.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SocketIOClient;

namespace Launcher.App.Services;

/// <summary>
/// Persistent push channel to the launcher's backend over socket.io. Each push is only an
/// acceleration of what polling already reconciles, never the source of truth.
/// <para><b>Events consumed</b>: <c>userStatusUpdate</c> (a friend's game transition —
/// <see cref="FriendStatusChanged"/>), <c>friendRequest</c> and <c>notification</c> (both mean
/// "re-list friend requests now"), <c>dm:message</c> and the <c>party:*</c> events.</para>
/// <para>Auth is sent in the handshake (<c>auth: { token: jwt }</c>); the token is read from the
/// adopted account's JWT on each (re)connect. A connection attempt is made on construction and
/// on every account <c>Changed</c>, and re-made only when the JWT actually changes.
/// Best-effort: connect failures are logged and swallowed; polling covers.</para>
/// </summary>
public sealed class RealtimeSocketService : IAsyncDisposable
{
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly ILogger<RealtimeSocketService> _logger;
    private SocketIO? _socket;
    private string? _connectedJwt;

    public event EventHandler<FriendStatusUpdate>? FriendStatusChanged;
    public event EventHandler? FriendRequestReceived;
    /// <summary>An inbound 1:1 message (<c>dm:message</c>).</summary>
    public event EventHandler<DmMessage>? DmMessageReceived;

    /// <summary>A party invite push (<c>party:invite</c>).</summary>
    public event EventHandler<PartyInviteInfo>? PartyInviteReceived;

    /// <summary>Party snapshot push (<c>party:update</c>).</summary>
    public event EventHandler<PartyView>? PartyUpdated;

    /// <summary>The party disbanded (<c>party:disband</c>) — carries the party id.</summary>
    public event EventHandler<string>? PartyDisbanded;

    /// <summary>Leader-triggered join-everyone (<c>party:joinServer</c>).</summary>
    public event EventHandler<PartyJoinPush>? PartyJoinRequested;

    public RealtimeSocketService(IAccountStore accounts, ITokenStore tokens, ILogger<RealtimeSocketService>? logger = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _logger = logger ?? NullLogger<RealtimeSocketService>.Instance;
        // Every Changed event starts a fresh reconnect pass. The returned task is discarded, so
        // failures show up only through the logging inside ReconnectIfNeededAsync.
        _accounts.Changed += (_, _) => _ = ReconnectIfNeededAsync();
        // This first attempt is made at construction. If no account is adopted yet, CurrentJwt
        // returns null and nothing connects.
        _ = ReconnectIfNeededAsync();
    }

    /// <summary>The active account's JWT, or null when signed out (socket disconnects).</summary>
    private string? CurrentJwt()
    {
        var accountId = _accounts.GetDefault()?.PellaTiaAccountId;
        // A missing or empty account id counts as signed out, and the token store is not asked.
        return string.IsNullOrEmpty(accountId) ? null : _tokens.GetPellaTiaToken(accountId);
    }

    /// <summary>Connects / reconnects / tears down so the connection matches the adopted account.
    /// No-op while the JWT is unchanged, so routine saves never churn the socket.</summary>
    private async Task ReconnectIfNeededAsync()
    {
        try
        {
            var jwt = CurrentJwt();
            // An unchanged JWT returns early, including null against null while signed out, so
            // ordinary account saves leave the socket alone.
            if (jwt == _connectedJwt) return;

            // The previous connection is torn down before a new one is built, so its handlers stop
            // raising events for the old account.
            if (_socket is not null)
            {
                try
                {
                    await _socket.DisconnectAsync().ConfigureAwait(false);
                }
                catch { /* old connection is already dead */ }
                _socket.Dispose();
                _socket = null;
            }
            // The JWT is recorded before connecting. If this connect then fails, it is not
            // attempted again until the JWT differs.
            _connectedJwt = jwt;
            if (jwt is null) return; // signed out: stay disconnected

            // Auth travels in the handshake. The client's own reconnection retries dropped
            // connections with back-off from 2 s up to 30 s, separate from this method.
            var socket = new SocketIO("https://api.game-portal.example", new SocketIOOptions { Auth = new { token = jwt }, Reconnection = true, ReconnectionDelay = 2000, ReconnectionDelayMax = 30_000 });
            socket.On("userStatusUpdate", response =>
            {
                // Each handler catches everything for its own payload, so a malformed push is
                // logged at debug and dropped without affecting the connection or other events.
                try
                {
                    if (ParseStatusUpdate(response.GetValue<JsonElement>(0)) is { } update)
                        FriendStatusChanged?.Invoke(this, update);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Bad userStatusUpdate payload ignored."); }
            });
            // The payload is ignored; this event and "notification" both only tell listeners to
            // re-list friend requests.
            socket.On("friendRequest", _ => FriendRequestReceived?.Invoke(this, EventArgs.Empty));
            socket.On("notification", _ => FriendRequestReceived?.Invoke(this, EventArgs.Empty));
            socket.On("dm:message", response =>
            {
                try
                {
                    if (JsonSerializer.Deserialize<DmMessage>(response.GetValue<JsonElement>(0), LauncherJson.Wire) is { } msg)
                        DmMessageReceived?.Invoke(this, msg);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Bad dm:message payload ignored."); }
            });
            // Party pushes. Any payload shape drift must never break connect.
            socket.On("party:invite", response =>
            {
                try
                {
                    var el = response.GetValue<JsonElement>(0);
                    // Invites without a party id are dropped.
                    if (JsonSerializer.Deserialize<PartyInviteInfo>(el, LauncherJson.Wire) is { } inv && inv.PartyId is not null)
                        PartyInviteReceived?.Invoke(this, inv);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Bad party:invite payload ignored."); }
            });
            socket.On("party:update", response =>
            {
                try
                {
                    var el = response.GetValue<JsonElement>(0);
                    // The snapshot is nested under "party". A payload without it, or a party
                    // without an id, raises nothing.
                    var party = el.TryGetProperty("party", out var p) ? JsonSerializer.Deserialize<PartyView>(p, LauncherJson.Wire) : null;
                    if (party?.Id is not null) PartyUpdated?.Invoke(this, party);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Bad party:update payload ignored."); }
            });
            socket.On("party:disband", response =>
            {
                try
                {
                    var el = response.GetValue<JsonElement>(0);
                    var id = el.TryGetProperty("partyId", out var v) ? v.GetString() : null;
                    if (!string.IsNullOrEmpty(id)) PartyDisbanded?.Invoke(this, id);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Bad party:disband payload ignored."); }
            });
            socket.On("party:joinServer", response =>
            {
                try
                {
                    // The event is raised only when the push carries a non-empty Address.
                    if (JsonSerializer.Deserialize<PartyJoinPush>(response.GetValue<JsonElement>(0), LauncherJson.Wire) is { Address: { Length: > 0 } } push)
                        PartyJoinRequested?.Invoke(this, push);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Bad party:joinServer payload ignored."); }
            });
            socket.OnError += (_, e) => _logger.LogDebug("socket.io error: {Error}", e);
            // _socket is set before ConnectAsync, so a later pass (an account change while this one
            // still connects) or DisposeAsync tears it down, and a socket whose connect throws is
            // still disposed there.
            _socket = socket;
            await socket.ConnectAsync().ConfigureAwait(false);
            _logger.LogInformation("Realtime socket connected.");
        }
        catch (Exception ex)
        {
            // Swallowed on purpose, because polling reconciles the same state.
            _logger.LogDebug(ex, "Realtime socket connect failed; polling covers it.");
        }
    }

    /// <summary>Build an update from a <c>userStatusUpdate</c> payload
    /// (<c>{ uuid, username?, status, gameInfo?, lastOnlineAt? }</c>). Null when required fields are absent.</summary>
    private static FriendStatusUpdate? ParseStatusUpdate(JsonElement e)
    {
        // Non-object payloads such as arrays, strings or null yield no update.
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id = e.TryGetProperty("uuid", out var u) ? u.GetString() : null;
        var status = e.TryGetProperty("status", out var s) ? s.GetString() : null;
        // uuid and status are required, and the null-forgiving operators below rely on this check.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(status)) return null;
        FriendGameInfo? gameInfo = null;
        if (e.TryGetProperty("gameInfo", out var gi) && gi.ValueKind == JsonValueKind.Object)
            gameInfo = JsonSerializer.Deserialize<FriendGameInfo>(gi, LauncherJson.Wire);
        // Kept only when the value is a JSON number. A non-integral number makes GetInt64 throw,
        // and the handler's catch drops the whole update.
        long? lastOnlineAt = e.TryGetProperty("lastOnlineAt", out var ts) && ts.ValueKind == JsonValueKind.Number
            ? ts.GetInt64()
            : null;
        var username = e.TryGetProperty("username", out var un) ? un.GetString() : null;
        return new FriendStatusUpdate(id!, username, status!, gameInfo, lastOnlineAt);
    }

    public async ValueTask DisposeAsync()
    {
        if (_socket is null) return;
        try
        {
            // Disconnect is capped at 3 s so shutdown cannot hang on an unresponsive server. On
            // timeout the disconnect task keeps running and is simply not awaited.
            await Task.Run(_socket.DisconnectAsync).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch { /* teardown: the socket closes with the process either way */ }
        _socket.Dispose();
        _socket = null;
    }
}
