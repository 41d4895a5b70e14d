using Launcher.Core.Accounts;

namespace Launcher.Core.Authentication;

/// <summary>Signs a backend account in again without the user.</summary>
public interface IPellaTiaAuthService
{
    /// <summary>Completes without an exception when the account got a new session.</summary>
    Task AutoLoginAsync(string username, CancellationToken ct);
}

/// <summary>Confirms a signed-in Microsoft account with the backend.</summary>
public interface IPellaTiaClaimService
{
    /// <summary>The stored account now linked to its backend identity, or null to keep the given one.</summary>
    Task<Account?> EnsureClaimedAsync(Account account, CancellationToken ct);
}

/// <summary>Gives an offline profile a backend session.</summary>
public interface IOfflineProfileService
{
    /// <summary>Verifies the profile at once where the backend allows it, else names the proof it asks for.</summary>
    Task<OfflineActivation> TryActivateAsync(Account account, CancellationToken ct);

    /// <summary>Keeps the session's token and links the stored account to the backend account.</summary>
    void ApplySession(Account account, PellaTiaAuthResponse session);
}

public enum OfflineActivation
{
    /// <summary>The account already has a backend session.</summary>
    AlreadyVerified,
    Verified,
    PasswordChallenge,
    EmailCodeChallenge,

    /// <summary>The name belongs to a Microsoft account: sign in with Microsoft.</summary>
    Microsoft,

    /// <summary>The name is known on the server: confirm it with a claim code in game.</summary>
    ClaimRequired,

    /// <summary>The backend could not be reached.</summary>
    Offline,
}
