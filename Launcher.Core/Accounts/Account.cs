namespace Launcher.Core.Accounts;

public enum AccountType
{
    Microsoft,
    PellaTia,
    Offline,

    /// <summary>Older name of <see cref="Microsoft"/>.</summary>
    Real = Microsoft,

    /// <summary>Older name of <see cref="PellaTia"/>.</summary>
    PellaTiaAccount = PellaTia,
}

/// <summary>How a Microsoft account was signed in.</summary>
public enum AuthProvider
{
    None,
    DeviceCode,
    Wam,

    /// <summary>Older name of <see cref="Wam"/>.</summary>
    Microsoft = Wam,
}

/// <summary>A stored account. The store hands out a new snapshot on every write.</summary>
public sealed record Account
{
    public required string Id { get; init; }

    public required string Username { get; init; }

    /// <summary>The Minecraft profile id (offline accounts get one derived from the name).</summary>
    public required string Uuid { get; init; }

    public AccountType AccountType { get; init; }

    public AuthProvider AuthProvider { get; init; }

    /// <summary>The broker's id of a Microsoft account signed in through it; its tokens are renewed there.</summary>
    public string? HomeAccountId { get; init; }

    public bool IsDefault { get; init; }

    /// <summary>The backend account this one is linked to; its token is kept in the token store.</summary>
    public string? PellaTiaAccountId { get; init; }

    /// <summary>The Minecraft uuid a backend account is linked to.</summary>
    public string? LinkedMcUuid { get; init; }

    /// <summary>The Microsoft account linked to a backend account.</summary>
    public string? LinkedMicrosoftAccountId { get; init; }

    public string? SkinUrl { get; init; }

    /// <summary>"classic" or "slim".</summary>
    public string? SkinVariant { get; init; }

    /// <summary>The stored sign-in no longer works; the user must sign in again.</summary>
    public bool NeedsReauth { get; init; }

    public bool HideGamertag { get; init; }
}
