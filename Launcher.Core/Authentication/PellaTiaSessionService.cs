/*
 * Gives stored accounts a backend session and records it in two places: the token in the token
 * store under the backend account id, and that id on the account in the account store. Activation
 * and the silent re-login both start from the backend's passwordless login status, which counts as
 * a session only when it is "verified" with a token and an account id. A Microsoft account instead
 * trades its stored Minecraft access token for a session. Every path that gets a session ends in
 * Store.
 */
using Launcher.Core.Accounts;
using Launcher.Core.Security;

namespace Launcher.Core.Authentication;

/// <summary>Backend sessions for stored accounts: offline-profile activation, the claim of a signed-in
/// Microsoft account and the silent re-login after an import. The token goes to the token store, the
/// link to the backend account to the account store.</summary>
public sealed class PellaTiaSessionService : IPellaTiaAuthService, IPellaTiaClaimService, IOfflineProfileService
{
    private readonly IPellaTiaApiClient _api;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;

    public PellaTiaSessionService(IPellaTiaApiClient api, IAccountStore accounts, ITokenStore tokens)
    {
        _api = api;
        _accounts = accounts;
        _tokens = tokens;
    }

    public async Task AutoLoginAsync(string username, CancellationToken ct)
    {
        var status = await _api.BeginOfflineLoginAsync(username, ct).ConfigureAwait(false);
        // A status without a usable session throws and names that status, e.g. "password".
        var session = Session(status, username)
            ?? throw new InvalidOperationException($"The backend asks {username} to sign in ({status.Status}).");
        // Every backend account with this name, compared case-insensitively, gets the same session
        // and loses its re-login flag; when none matches, nothing is stored.
        foreach (var account in _accounts.GetAll().Where(a => a.AccountType == AccountType.PellaTia
                     && string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase)))
        {
            Store(account with { NeedsReauth = false }, session);
        }
    }

    /// <summary>Uses the Minecraft access token the Microsoft sign-in stored for the account; without one, or when
    /// the backend fails, the account stays as it is.</summary>
    public async Task<Account?> EnsureClaimedAsync(Account account, CancellationToken ct)
    {
        var minecraftToken = _tokens.GetMinecraftAccessToken(account.Id);
        if (string.IsNullOrEmpty(minecraftToken))
        {
            return null;
        }

        // Backend errors, network failures and timeouts return null, but once the caller's token
        // is cancelled these exceptions propagate.
        try
        {
            var session = await _api.ClaimMicrosoftAccountAsync(minecraftToken, ct).ConfigureAwait(false);
            return Store(account, session);
        }
        catch (Exception ex) when (ex is PellaTiaApiException or HttpRequestException or TaskCanceledException
                                   && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task<OfflineActivation> TryActivateAsync(Account account, CancellationToken ct)
    {
        // A linked account whose token is still in the token store needs no backend call.
        if (!string.IsNullOrEmpty(account.PellaTiaAccountId) && _tokens.GetPellaTiaToken(account.PellaTiaAccountId) is not null)
        {
            return OfflineActivation.AlreadyVerified;
        }

        PellaTiaAuthStatus status;
        // Any failure of the call, cancellation included, is reported as Offline rather than
        // thrown.
        try
        {
            status = await _api.BeginOfflineLoginAsync(account.Username, ct).ConfigureAwait(false);
        }
        catch
        {
            return OfflineActivation.Offline;
        }

        if (Session(status, account.Username) is { } session)
        {
            ApplySession(account, session);
            return OfflineActivation.Verified;
        }

        // An unknown status is also treated as Offline.
        return status.Status switch
        {
            "password" => OfflineActivation.PasswordChallenge,
            "email" => OfflineActivation.EmailCodeChallenge,
            "microsoft" => OfflineActivation.Microsoft,
            "claim" => OfflineActivation.ClaimRequired,
            _ => OfflineActivation.Offline,
        };
    }

    /// <summary>The profile becomes a backend account.</summary>
    public void ApplySession(Account account, PellaTiaAuthResponse session) =>
        Store(account with
        {
            AccountType = AccountType.PellaTia,
            LinkedMcUuid = session.LinkedMcUuid ?? account.LinkedMcUuid,
        }, session);

    /// <summary>
    /// The name falls back to the one asked for; the linked uuid stays null, so ApplySession keeps
    /// the account's own.
    /// </summary>
    private static PellaTiaAuthResponse? Session(PellaTiaAuthStatus status, string username) =>
        status is { Status: "verified", Token: { } token, AccountId: { } id }
            ? new PellaTiaAuthResponse(token, id, status.Username ?? username, null)
            : null;

    /// <summary>
    /// The token is written before the account, so a handler of the account store's Changed event
    /// can already read it; the stored snapshot is returned.
    /// </summary>
    private Account Store(Account account, PellaTiaAuthResponse session)
    {
        _tokens.SetPellaTiaToken(session.AccountId, session.Token);
        return _accounts.AddOrUpdate(account with { PellaTiaAccountId = session.AccountId });
    }
}
