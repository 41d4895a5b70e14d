using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.App.Services;

/// <summary>
/// Client-side DM threads + unread counts for the connected account, kept in
/// sync from inbox refreshes and live socket pushes. Also caches resolved
/// chat participants by Minecraft UUID and remembers which conversation the
/// drawer currently has open.
/// </summary>
public sealed class DmInboxService
{
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IPellaTiaApiClient _api;
    private readonly ILogger<DmInboxService> _logger;

    private string? _openConversation;
    private readonly object _gate = new();
    private readonly Dictionary<string, DmThread> _threads = new();
    private readonly Dictionary<string, DmParticipant> _participantsByUuid = new();

    public DmInboxService(
        IAccountStore accounts,
        ITokenStore tokens,
        IPellaTiaApiClient api,
        RealtimeSocketService socket,
        ILogger<DmInboxService>? logger = null)
    {
        _accounts = accounts;
        _tokens = tokens;
        _api = api;
        _logger = logger ?? NullLogger<DmInboxService>.Instance;

        // Every pushed DM goes through HandleSocketMessage, which drops messages that don't
        // involve the current account.
        socket.DmMessageReceived += (_, msg) => HandleSocketMessage(msg);
        _accounts.Changed += (_, _) =>
        {
            // An account switch clears all per-account state under the lock before notifying. The
            // drawer never shows the previous account's threads or participants, and an open
            // conversation id from the old account can't suppress unread bumps.
            lock (_gate) { _threads.Clear(); _participantsByUuid.Clear(); _openConversation = null; }
            Changed?.Invoke(this, EventArgs.Empty);
            RefreshAsync().SafeFireAndForget(nameof(RefreshAsync));
        };
        // This is the initial pull. It is fire-and-forget, so construction doesn't wait on the
        // network.
        RefreshAsync().SafeFireAndForget(nameof(RefreshAsync));
    }

    /// <summary>Threads or unread counts changed -- re-sync the inbox drawer.</summary>
    public event EventHandler? Changed;

    /// <summary>Every DM pushed over the socket for this account -- the
    /// notification layer's feed.</summary>
    public event EventHandler<DmMessage>? MessageReceived;

    /// <summary>
    /// Returns null when there is no default account, no PellaTia id or no stored token. Callers
    /// treat null as disconnected and do nothing.
    /// </summary>
    private (string token, string accountId)? Session()
    {
        var active = _accounts.GetDefault();
        if (string.IsNullOrEmpty(active?.PellaTiaAccountId)) return null;
        var token = _tokens.GetPellaTiaToken(active.PellaTiaAccountId!);
        return string.IsNullOrEmpty(token) ? null : (token, active.PellaTiaAccountId!);
    }

    /// <summary>The connected PellaTia account's own id (null when
    /// disconnected). The chat viewmodel needs it to split sent vs
    /// received when it appends a message the socket pushed for a
    /// conversation that's already open.</summary>
    public string? OwnAccountId => _accounts.GetDefault()?.PellaTiaAccountId;

    /// <summary>Pull the inbox snapshot. A failed call leaves the cached rows
    /// in place: never blank what we have.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        var session = Session();
        if (session == null) return;

        DmThreadsResponse? inbox = null;
        try { inbox = await _api.GetDmThreadsAsync(session.Value.token, ct); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DM inbox refresh failed; keeping cached rows.");
        }
        // A null response or a null thread list counts as failure and keeps the cache. A non-null
        // empty list is a valid snapshot and does clear it.
        if (inbox?.Threads == null) return;

        lock (_gate)
        {
            // A snapshot that lands after a switch to another account is dropped, so it can't
            // refill the cache the switch cleared.
            if (OwnAccountId != session.Value.accountId) return;
            // The cache is replaced wholesale with the server's counts, which also undoes any
            // local unread clears. Threads without an id are dropped, and for a duplicate id the
            // last one wins.
            _threads.Clear();
            foreach (var t in inbox.Threads)
                if (!string.IsNullOrEmpty(t.OtherAccountId)) _threads[t.OtherAccountId] = t;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Unread DM count from one player to this account, summed
    /// over matching threads; drives the roster unread dot.</summary>
    public int UnreadFor(string? username)
    {
        if (string.IsNullOrEmpty(username)) return 0;
        // Matching is case-insensitive on username and summed, since different account ids can
        // share a name. Negative counts are clamped, so counts 3 and -1 give 3.
        lock (_gate)
            return _threads.Values
                .Where(t => string.Equals(t.OtherUsername, username, StringComparison.OrdinalIgnoreCase))
                .Sum(t => Math.Max(0, t.UnreadCount));
    }

    /// <summary>Sum of unread counts across all cached threads; drives the
    /// activity-bar badge.</summary>
    public int TotalUnread
    {
        get
        {
            lock (_gate)
                return _threads.Values.Sum(t => Math.Max(0, t.UnreadCount));
        }
    }

    /// <summary>Resolve a Minecraft UUID to a chat identity, cached per
    /// session. Returns null when disconnected or when the lookup fails.</summary>
    public async Task<DmParticipant?> ResolveParticipantAsync(string uuid, CancellationToken ct = default)
    {
        // The key is normalized so dashed and undashed or mixed-case forms share one entry:
        // "AB-cd" becomes "abcd".
        var key = NormalizeUuid(uuid);
        lock (_gate)
            if (_participantsByUuid.TryGetValue(key, out var cached)) return cached;

        var session = Session();
        if (session == null) return null;

        DmParticipant? participant = null;
        try { participant = await _api.GetDmParticipantAsync(session.Value.token, key, ct); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "DM participant resolve failed.");
        }
        // A failure or a missing AccountId returns null without caching, so the next call retries.
        if (participant?.AccountId == null) return null;
        lock (_gate) _participantsByUuid[key] = participant;
        return participant;
    }

    /// <summary>The conversation currently open in the drawer (null when
    /// closed). Opening a conversation clears its local unread count, and
    /// messages arriving for the open conversation don't bump it.</summary>
    public void SetOpenConversation(string? otherAccountId)
    {
        var changed = false;
        lock (_gate)
        {
            // This is recorded even when no thread exists yet, so the first pushed message for
            // this conversation won't bump unread.
            _openConversation = otherAccountId;
            if (otherAccountId != null && _threads.TryGetValue(otherAccountId, out var t) && t.UnreadCount != 0)
            {
                _threads[otherAccountId] = t with { UnreadCount = 0 };
                changed = true;
            }
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reset one conversation's unread count explicitly (the
    /// drawer calls this when a history load proves the thread visible).</summary>
    public async Task MarkReadAsync(string otherAccountId, CancellationToken ct = default)
    {
        // Clear the local badge first, then tell the server.
        ClearLocalUnread(otherAccountId);
        // The local badge clears even when disconnected.
        var session = Session();
        if (session == null) return;
        try { await _api.MarkDmThreadReadAsync(session.Value.token, otherAccountId, ct); }
        catch (Exception ex)
        {
            // The local zero stays until the next refresh brings back the server's count.
            _logger.LogDebug(ex, "DM mark-read failed; next refresh reconciles.");
        }
    }

    private void ClearLocalUnread(string otherAccountId)
    {
        var changed = false;
        lock (_gate)
        {
            if (_threads.TryGetValue(otherAccountId, out var t) && t.UnreadCount != 0)
            {
                _threads[otherAccountId] = t with { UnreadCount = 0 };
                changed = true;
            }
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates the inbox from a live socket message -- the instant-refresh path.
    /// Internal so the orchestration is testable with synthetic messages.
    /// </summary>
    internal void HandleSocketMessage(DmMessage msg)
    {
        var self = OwnAccountId;
        if (self == null || string.IsNullOrEmpty(msg.SenderAccountId) ||
            string.IsNullOrEmpty(msg.RecipientAccountId)) return;

        var isSelfSend = string.Equals(msg.SenderAccountId, self, StringComparison.Ordinal);
        var isOwnReceipt = string.Equals(msg.RecipientAccountId, self, StringComparison.Ordinal);
        // Drops pushes neither sent nor received by the current account.
        if (!isSelfSend && !isOwnReceipt) return;

        // Threads are keyed by the other party: the recipient for own sends, the sender for
        // received messages.
        var otherAccountId = isSelfSend ? msg.RecipientAccountId! : msg.SenderAccountId!;
        var otherUsername = isSelfSend ? msg.RecipientUsername : msg.SenderUsername;

        lock (_gate)
        {
            _threads.TryGetValue(otherAccountId, out var prev);
            // A conversation open in the drawer skips the unread bump.
            // Messages you sent don't bump your own unread.
            var unreadBump = isOwnReceipt && !string.Equals(_openConversation, otherAccountId, StringComparison.Ordinal) ? 1 : 0;
            // The thread is rebuilt from the message. A missing username falls back to the
            // previous one, and the preview keeps the first 120 characters of a 300-character
            // message.
            _threads[otherAccountId] = new DmThread(
                OtherAccountId: otherAccountId,
                OtherUsername: otherUsername ?? prev?.OtherUsername,
                LastMessageAt: msg.SentAt,
                LastMessagePreview: msg.Content is { Length: > 120 } content ? content[..120] : msg.Content,
                LastSenderAccountId: msg.SenderAccountId,
                UnreadCount: (prev?.UnreadCount ?? 0) + unreadBump);
        }
        // Events are raised outside the lock so handlers can call UnreadFor or TotalUnread.
        // MessageReceived fires for own sends too.
        MessageReceived?.Invoke(this, msg);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string NormalizeUuid(string uuid) =>
        uuid.Replace("-", "").ToLowerInvariant();
}
