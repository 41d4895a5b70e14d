using Launcher.Core.Accounts;

namespace Launcher.Core.Authentication;

/// <summary>Microsoft sign-in for Minecraft: a Microsoft token (device code or the Windows broker), then Xbox Live,
/// XSTS, the Minecraft services login, ownership and profile. A completed sign-in is in the account store, its
/// tokens in the token store.</summary>
public interface IMicrosoftAuthService
{
    Task<DeviceCode> StartDeviceCodeFlowAsync(CancellationToken ct);

    /// <summary>Polls at the code's interval until the user signed in; fails when the code expires or is declined.</summary>
    Task<MicrosoftToken> PollForTokenAsync(DeviceCode device, CancellationToken cancellationToken = default);

    Task<Account> CompleteAuthenticationAsync(MicrosoftToken token, IProgress<MicrosoftAuthStep> progress, CancellationToken ct);

    /// <summary>The same chain from a token of the Windows broker, which keeps the account itself.</summary>
    Task<Account> CompleteWamAuthenticationAsync(
        string accessToken, string homeAccountId, IProgress<MicrosoftAuthStep> progress, CancellationToken ct);

    /// <summary>A Minecraft access token of the account that is still valid, refreshed when it may have expired;
    /// null (and the account marked for a new sign-in) when Microsoft no longer accepts the sign-in.</summary>
    Task<string?> GetMinecraftAccessTokenAsync(string accountId, CancellationToken ct);

    /// <summary>Forgets the account's tokens; the caller removes the account.</summary>
    Task SignOutAsync(Account account);

    /// <summary>The Xbox identity of a Microsoft account, null when it has no stored sign-in to renew.</summary>
    Task<XboxSocialContext?> GetXboxSocialContextAsync(string accountId);
}

public enum MicrosoftAuthStep
{
    Xbox,
    Xsts,
    Minecraft,
    Ownership,
    Profile,
}

/// <summary>A device code: the user enters <see cref="UserCode"/> at <see cref="VerificationUri"/>.</summary>
/// <param name="ExpiresIn">Seconds the code is valid.</param>
/// <param name="Interval">Seconds between two polls.</param>
public sealed record DeviceCode(string Code, string UserCode, string VerificationUri, int ExpiresIn, int Interval);

public sealed record MicrosoftToken(string AccessToken, string? RefreshToken);

/// <summary>The Xbox Live identity: the gamertag and the "XBL3.0 x=uhs;token" header.</summary>
public sealed record XboxSocialContext(string? Gamertag, string AuthHeader);

/// <summary>A sign-in step was refused; <see cref="ReasonKey"/> is a string-table key.</summary>
public sealed class MicrosoftAuthException : Exception
{
    public MicrosoftAuthException(string reasonKey, bool retryable)
        : base($"Microsoft sign-in failed: {reasonKey}")
    {
        ReasonKey = reasonKey;
        Retryable = retryable;
    }

    public string ReasonKey { get; }

    /// <summary>Whether trying again can succeed.</summary>
    public bool Retryable { get; }
}
