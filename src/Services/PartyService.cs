/*
 * Keeps the signed-in account's party and pending invites in memory and updates them from three
 * sources: full refreshes from the API, the results of this service's own party calls, and
 * realtime socket pushes wired in the constructor. The party, invites and announce-suppression
 * fields are guarded by _gate, and Changed is raised only after the lock is released. When the
 * default account changes, the cached state is cleared and reloaded. When the game starts on a
 * server while the player is in a party, the server is announced to the party unless
 * SuppressNextAnnounce recently named the same server.
 */
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Minecraft;
using Launcher.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Generic;
using System.Linq;

namespace Launcher.App.Services;

/// <summary>The signed-in account's party and pending invites, kept in sync with the backend and
/// realtime pushes. Announces the joined server to the party when the game starts.</summary>
public sealed class PartyService
{
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IPellaTiaApiClient _api;
    private readonly ILogger<PartyService> _logger;
    /// <summary>
    /// Null means not in a party; Current, InParty and AmLeader are all derived from this field.
    /// </summary>
    private PartyView? _party;
    /// <summary>
    /// One-shot suppression: a server address plus an expiry, cleared when OnGameStarted consumes
    /// it.
    /// </summary>
    private string? _suppressAnnounceServer;
    private DateTimeOffset _suppressAnnounceUntil;
    private readonly object _gate = new();
    private readonly List<PartyInviteInfo> _invites = new();

    public PartyService(IAccountStore accounts, ITokenStore tokens, IPellaTiaApiClient api,
        RealtimeSocketService socket, IGameLauncher launcher, ILogger<PartyService>? logger = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _api = api;
        _logger = logger ?? NullLogger<PartyService>.Instance;

        socket.PartyInviteReceived += (_, invite) => HandleInvite(invite);
        socket.PartyUpdated += (_, party) => HandleUpdate(party);
        socket.PartyDisbanded += (_, partyId) => HandleDisband(partyId);
        socket.PartyJoinRequested += (_, push) => HandleJoinPush(push);
        launcher.Started += (_, e) => OnGameStarted(e);
        // State is cleared and Changed is raised at once, before the refresh finishes, so
        // listeners never show the previous account's party while the new one loads.
        _accounts.Changed += (_, _) =>
        {
            lock (_gate)
            {
                _party = null;
                _invites.Clear();
            }
            Changed?.Invoke(this, EventArgs.Empty);
            RefreshAsync().SafeFireAndForget("RefreshAsync");
        };

        // The initial load runs without being awaited, so the constructor returns before any party
        // data has arrived.
        RefreshAsync().SafeFireAndForget("RefreshAsync");
    }

    public event EventHandler? Changed;

    /// <summary>Raised when the party leader asks members to join a server.</summary>
    public event EventHandler<PartyJoinPush>? JoinServerRequested;

    public PartyView? Current
    {
        get { lock (_gate) return _party; }
    }

    public IReadOnlyList<PartyInviteInfo> Invites
    {
        // Returns a copy made under the lock, so callers can enumerate it while pushes modify the
        // list.
        get { lock (_gate) return _invites.ToList(); }
    }

    public bool InParty => Current is not null;

    public bool AmLeader
    {
        get
        {
            var party = Current;
            var own = _accounts.GetDefault()?.PellaTiaAccountId;
            return party is not null && own is not null
                && string.Equals(party.LeaderAccountId, own, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Returns null when there is no default account or its PellaTia id is empty; callers treat
    /// null as signed out.
    /// </summary>
    private string? Jwt()
    {
        var accountId = _accounts.GetDefault()?.PellaTiaAccountId;
        return !string.IsNullOrEmpty(accountId) ? _tokens.GetPellaTiaToken(accountId) : null;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The account id is captured before the await so the response can be checked against it
        // afterwards.
        var accountId = _accounts.GetDefault()?.PellaTiaAccountId;
        var jwt = Jwt();
        if (jwt is null) return;

        PartyMineResponse? mine = null;
        try { mine = await _api.GetPartyAsync(jwt, ct); }
        catch (Exception ex) { _logger.LogDebug(ex, "party refresh failed; keeping cached state."); }
        // If the call fails or returns null, the cached party and invites stay as they are.
        if (mine is null) return;

        lock (_gate)
        {
            // A response that lands after a switch to another account is dropped, so it can't
            // refill the state the switch cleared.
            if (_accounts.GetDefault()?.PellaTiaAccountId != accountId) return;
            // A party without an Id counts as no party, and invites without a PartyId are skipped
            // because every later removal matches on PartyId.
            _party = mine.Party?.Id is null ? null : mine.Party;
            _invites.Clear();
            foreach (var invite in mine.Invites ?? Array.Empty<PartyInviteInfo>())
                if (invite.PartyId is not null) _invites.Add(invite);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task InviteAsync(string friendUuid, CancellationToken ct = default)
    {
        // Unlike DeclineAsync and LeaveAsync, this throws when signed out and lets API errors
        // reach the caller.
        var jwt = Jwt() ?? throw new InvalidOperationException("signed out");
        var party = await _api.PartyInviteAsync(jwt, friendUuid, ct);
        if (party?.Id is not null)
        {
            lock (_gate) _party = party;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task AcceptAsync(string partyId, CancellationToken ct = default)
    {
        var jwt = Jwt() ?? throw new InvalidOperationException("signed out");
        var party = await _api.PartyAcceptAsync(jwt, partyId, ct);
        lock (_gate)
        {
            if (party?.Id is not null) _party = party;
            // The invite is removed even when the response carries no party.
            _invites.RemoveAll(i => i.PartyId == partyId);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task DeclineAsync(string partyId, CancellationToken ct = default)
    {
        // The invite is removed locally before the server call, so the UI updates even if the
        // decline request fails.
        lock (_gate) _invites.RemoveAll(i => i.PartyId == partyId);
        Changed?.Invoke(this, EventArgs.Empty);

        var jwt = Jwt();
        if (jwt is null) return;
        try { await _api.PartyDeclineAsync(jwt, partyId, ct); }
        catch (Exception ex) { _logger.LogDebug(ex, "party decline failed; server invite expires on its own."); }
    }

    public async Task LeaveAsync(CancellationToken ct = default)
    {
        var jwt = Jwt();
        if (jwt is null) return;
        try { await _api.PartyLeaveAsync(jwt, ct); }
        catch (Exception ex) { _logger.LogDebug(ex, "party leave failed; refresh will reconcile."); }
        // The local party is cleared even if the leave call failed.
        lock (_gate) _party = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Skips the join announcement for <paramref name="serverAddress"/> if the game
    /// starts on it within the next 30 seconds (e.g. when following the party there).</summary>
    public void SuppressNextAnnounce(string serverAddress)
    {
        lock (_gate)
        {
            _suppressAnnounceServer = serverAddress;
            _suppressAnnounceUntil = DateTimeOffset.UtcNow.AddSeconds(30);
        }
    }

    private void OnGameStarted(GameStartedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.ServerAddress) || !InParty) return;

        bool suppressed;
        lock (_gate)
        {
            // Example: SuppressNextAnnounce(a) at t, then the game starts on the same server at
            // t+10s: this start is suppressed and the suppression is consumed, so a later start on
            // a is announced. A start at t+31s is announced, and the expired entry stays stored.
            suppressed = _suppressAnnounceServer is not null
                && DateTimeOffset.UtcNow < _suppressAnnounceUntil
                && PellaTiaServerPolicy.SameServer(_suppressAnnounceServer, e.ServerAddress);
            if (suppressed) _suppressAnnounceServer = null;
        }
        if (suppressed) return;

        var jwt = Jwt();
        if (jwt is null) return;
        // Only hardcore servers get a display name; otherwise null is sent, along with the
        // canonical form of the address.
        var serverName = PellaTiaServerPolicy.IsHardcore(e.ServerAddress) ? "PellaTia Hardcore" : null;
        _api.PartyAnnounceJoinAsync(jwt, PellaTiaServerPolicy.CanonicalAddress(e.ServerAddress), serverName)
            .SafeFireAndForget("PartyAnnounceJoinAsync");
    }

    internal void HandleInvite(PartyInviteInfo invite)
    {
        lock (_gate)
        {
            // One invite per party: a repeated push replaces the earlier entry instead of adding a
            // duplicate.
            _invites.RemoveAll(i => i.PartyId == invite.PartyId);
            _invites.Add(invite);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void HandleUpdate(PartyView party)
    {
        var own = _accounts.GetDefault()?.PellaTiaAccountId;
        // Null Members counts as empty. If the push lists this account, it is adopted. If it lists
        // this account's current party without the account, the party is cleared. Pushes about
        // other parties change nothing.
        var isMember = own is not null && (party.Members ?? Array.Empty<PartyMemberView>())
            .Any(m => string.Equals(m.AccountId, own, StringComparison.Ordinal));
        lock (_gate)
        {
            if (isMember) _party = party;
            else if (_party?.Id == party.Id) _party = null;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void HandleDisband(string partyId)
    {
        lock (_gate)
        {
            // Disbanding clears both the current party, if it matches, and any invite to that
            // party.
            if (_party?.Id == partyId) _party = null;
            _invites.RemoveAll(i => i.PartyId == partyId);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    internal void HandleJoinPush(PartyJoinPush push)
    {
        // Join requests are dropped unless a party is currently cached.
        if (!InParty) return;
        JoinServerRequested?.Invoke(this, push);
    }
}
