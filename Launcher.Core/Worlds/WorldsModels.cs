namespace Launcher.Core.Worlds;

/// <summary>One page of a Worlds API list.</summary>
public sealed record WorldsPage<T>(IReadOnlyList<T> Items);

/// <summary>A world the caller belongs to.</summary>
public sealed record WorldsSummary(WorldsWorld World);

public sealed record WorldsWorld(string WorldId, string Name);

/// <summary>A game identity linked to the caller; <c>Kind</c> "minecraft_java", <c>Status</c> "verified" once proven.</summary>
public sealed record WorldsIdentity(string IdentityLinkId, string Kind, string Status, bool DefaultForMinecraftAccess, string? DisplayName);

/// <summary>A world's endpoints and the caller's access to each of them.</summary>
public sealed record WorldsStatus(IReadOnlyList<WorldsEndpointState> Endpoints, IReadOnlyList<WorldsCallerAccess> CallerAccess);

public sealed record WorldsEndpointState(string EndpointId);

/// <summary><c>Readiness</c>: "ready", "identity_required", "failed", "revoked", "unavailable", else pending.</summary>
public sealed record WorldsCallerAccess(string EndpointId, string? Readiness, string? GrantId);

public sealed record WorldsAccessGrant(string GrantId, string IdentityLinkId);

public sealed record WorldsInvitationPreview(string WorldName);

public sealed record WorldsInvitationAcceptRequest(string? IdentityLinkId, string? EndpointId);

public sealed record WorldsLaunchSelection(string WorldId, string EndpointId, string IdentityLinkId);

/// <summary>The preliminary authorization of a launch; <c>VersionHint</c> is the Minecraft version the endpoint runs.</summary>
public sealed record WorldsLaunchSession(string LaunchSessionId, string? VersionHint);

/// <summary>The final authorization: the address the game joins.</summary>
public sealed record WorldsLaunchAuthorization(string? ServerAddress);

/// <summary>A Java identity proof: the server id to join at Mojang's session server.</summary>
public sealed record WorldsJavaChallenge(string ChallengeId, string ServerId);

/// <summary>An error answer of the Worlds API, e.g. <c>Code</c> "state_conflict" or "resource_not_found".</summary>
public sealed class WorldsApiException : Exception
{
    public WorldsApiException(string code, string message, string? requestId)
        : base(message)
    {
        Code = code;
        RequestId = requestId;
    }

    public string Code { get; }

    public string? RequestId { get; }
}
