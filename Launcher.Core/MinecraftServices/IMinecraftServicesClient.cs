using Launcher.Core.Accounts;

namespace Launcher.Core.MinecraftServices;

/// <summary>Reads a Microsoft account's Java profile and licence from the Minecraft services with the account's
/// token. Failures throw <see cref="MinecraftServicesException"/>.</summary>
public interface IMinecraftServicesClient
{
    /// <summary>The profile, from a one-minute cache unless <paramref name="force"/>.</summary>
    Task<MinecraftProfile> GetProfileAsync(Account account, bool force);

    /// <summary>Whether the account owns Java Edition, from a one-minute cache unless <paramref name="force"/>.</summary>
    Task<MinecraftOwnership> CheckOwnershipAsync(Account account, bool force = false);

    Task<NameChangeInfo> GetNameChangeInfoAsync(Account account);

    Task<NameAvailability> CheckNameAvailabilityAsync(Account account, string name);

    /// <summary>Checks a gift code without redeeming it.</summary>
    Task<GiftCodeCheck> CheckGiftCodeAsync(Account account, string code);
}

/// <summary>Changes a Microsoft account's Java profile; each call answers the profile as it is afterwards.</summary>
public interface IMinecraftProfileService
{
    /// <summary>Wears the skin, keeps it in the skin library and, for an account linked to the backend, uploads it
    /// there too.</summary>
    Task<SkinApplyResult> ApplySkinAsync(Account account, byte[] png, SkinVariant variant, string? name, string? sourceUrl);

    Task<MinecraftProfile> ResetSkinAsync(Account account);

    Task<MinecraftProfile> ShowCapeAsync(Account account, string capeId);

    Task<MinecraftProfile> HideCapeAsync(Account account);

    Task<MinecraftProfile> ChangeNameAsync(Account account, string newName);
}
