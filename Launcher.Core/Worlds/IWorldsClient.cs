namespace Launcher.Core.Worlds;

/// <summary>The Worlds API, called with the backend bearer of the default account. Error answers throw
/// <see cref="WorldsApiException"/>.</summary>
public interface IWorldsClient
{
    Task<WorldsPage<WorldsSummary>> ListWorldsAsync(string bearer, CancellationToken ct);

    Task<WorldsPage<WorldsIdentity>> ListIdentitiesAsync(string bearer, CancellationToken ct);

    Task<WorldsStatus> GetStatusAsync(string bearer, string worldId, CancellationToken ct);

    Task<WorldsAccessGrant> GetAccessGrantAsync(string bearer, string worldId, string grantId, CancellationToken ct);

    Task<WorldsInvitationPreview> ResolveInvitationAsync(string bearer, string token, CancellationToken ct);

    /// <summary>The idempotency key makes a repeated accept of the same attempt harmless.</summary>
    Task AcceptInvitationAsync(string bearer, string token, WorldsInvitationAcceptRequest request, string idempotencyKey, CancellationToken ct);

    Task<WorldsLaunchSession> CreateLaunchSessionAsync(string bearer, WorldsLaunchSelection selection, CancellationToken ct);

    Task<WorldsLaunchAuthorization> AuthorizeLaunchAsync(string bearer, string worldId, string launchSessionId, CancellationToken ct);

    Task<WorldsJavaChallenge> CreateJavaChallengeAsync(string bearer, CancellationToken ct);

    /// <summary>Checks that <paramref name="profileName"/> joined the challenge's server id and links that Java identity.</summary>
    Task<WorldsIdentity> CompleteJavaChallengeAsync(string bearer, string challengeId, string profileName, CancellationToken ct);
}
