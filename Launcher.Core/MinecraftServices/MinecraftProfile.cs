namespace Launcher.Core.MinecraftServices;

/// <summary>The Java profile of a Microsoft account as the Minecraft services report it.</summary>
public sealed record MinecraftProfile(string Id, string Name, IReadOnlyList<MinecraftSkin>? Skins, IReadOnlyList<MinecraftCape>? Capes);

/// <param name="State">"ACTIVE" for the skin worn.</param>
/// <param name="Variant">"CLASSIC" or "SLIM".</param>
public sealed record MinecraftSkin(string? Id, string State, string? Url, string? Variant);

/// <param name="State">"ACTIVE" for the cape shown.</param>
public sealed record MinecraftCape(string? Id, string State, string? Url, string? Alias);

public enum SkinVariant
{
    Classic,
    Slim,
}

/// <summary>Where the licence was found.</summary>
public enum OwnershipSource
{
    /// <summary>No licence found.</summary>
    None,

    /// <summary>The Minecraft product licence among the entitlements.</summary>
    ClassicLicense,

    /// <summary>The game entitlement alone, as a Microsoft Store (or Game Pass) purchase gives it.</summary>
    MinecraftStore,

    /// <summary>No entitlement listed, but the account has a Java profile.</summary>
    Profile,
}

public sealed record MinecraftOwnership(bool OwnsJava, OwnershipSource Source);

public sealed record NameChangeInfo(bool NameChangeAllowed, DateTimeOffset? NextChangeAllowedAt);

public enum NameAvailability
{
    Available,
    Taken,
    NotAllowed,
}

public sealed record GiftCodeCheck(bool IsValid, string? ProductName);

/// <param name="AppliedToPellaTia">The backend took the skin too.</param>
public sealed record SkinApplyResult(MinecraftProfile Profile, bool AppliedToPellaTia);

/// <summary>The Minecraft services refused or failed a request; <see cref="ReasonKey"/> is a string-table key.</summary>
public sealed class MinecraftServicesException : Exception
{
    public MinecraftServicesException(string reasonKey)
        : base($"Minecraft services request failed: {reasonKey}")
    {
        ReasonKey = reasonKey;
    }

    public string ReasonKey { get; }
}
