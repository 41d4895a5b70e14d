/*
 * Sends skin, cape and name changes for an account through MinecraftServicesClient and keeps the
 * stored account in step with the profile that comes back. Every change goes through ChangeAsync,
 * which copies the returned name and active skin onto the stored account if it still exists.
 * Applying a skin also saves the image to the skin library. For an account linked to the backend
 * with a token, MirrorToPellaTiaAsync uploads a copy, and its outcome is reported apart from the
 * profile.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Security;

namespace Launcher.Core.MinecraftServices;

/// <summary>Profile changes through <see cref="MinecraftServicesClient"/>; the stored account follows the profile's
/// name and skin.</summary>
public sealed class MinecraftProfileService : IMinecraftProfileService
{
    private readonly MinecraftServicesClient _client;
    private readonly ISkinLibraryStore _library;
    private readonly IAccountStore _accounts;
    private readonly IPellaTiaApiClient _api;
    private readonly ITokenStore _tokens;

    public MinecraftProfileService(
        MinecraftServicesClient client, ISkinLibraryStore library, IAccountStore accounts, IPellaTiaApiClient api, ITokenStore tokens)
    {
        _client = client;
        _library = library;
        _accounts = accounts;
        _api = api;
        _tokens = tokens;
    }

    public async Task<SkinApplyResult> ApplySkinAsync(Account account, byte[] png, SkinVariant variant, string? name, string? sourceUrl)
    {
        // Every variant other than Slim is sent as "classic".
        var variantName = variant == SkinVariant.Slim ? "slim" : "classic";
        var file = new ByteArrayContent(png);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var profile = await ChangeAsync(account, HttpMethod.Post, "minecraft/profile/skins",
            new MultipartFormDataContent { { new StringContent(variantName), "variant" }, { file, "file", "skin.png" } });
        // Runs only after the profile change succeeded; if ChangeAsync throws, nothing is added to
        // the library and nothing is mirrored.
        await _library.AddAsync(png, variantName, name, sourceUrl);
        return new SkinApplyResult(profile, await MirrorToPellaTiaAsync(account, png, variantName, profile.Name));
    }

    public Task<MinecraftProfile> ResetSkinAsync(Account account) =>
        ChangeAsync(account, HttpMethod.Delete, "minecraft/profile/skins/active");

    public Task<MinecraftProfile> ShowCapeAsync(Account account, string capeId) =>
        ChangeAsync(account, HttpMethod.Put, "minecraft/profile/capes/active", JsonContent.Create(new { capeId }));

    public Task<MinecraftProfile> HideCapeAsync(Account account) =>
        ChangeAsync(account, HttpMethod.Delete, "minecraft/profile/capes/active");

    /// <summary>A taken, invalid or too early name is refused with "McProfile.Name.NotAllowed".</summary>
    public Task<MinecraftProfile> ChangeNameAsync(Account account, string newName) =>
        ChangeAsync(account, HttpMethod.Put, "minecraft/profile/name/" + Uri.EscapeDataString(newName), refusedKey: "McProfile.Name.NotAllowed");

    private async Task<MinecraftProfile> ChangeAsync(
        Account account, HttpMethod method, string path, HttpContent? content = null, string? refusedKey = null)
    {
        var profile = await _client.SendProfileAsync(account, method, path, content, refusedKey);
        // Takes the first skin in state ACTIVE. With none, for example after a reset, the stored
        // SkinUrl and SkinVariant become null.
        var skin = profile.Skins?.FirstOrDefault(s => s.State == "ACTIVE");
        // The account is re-read by id and updated with `with`, so its other stored fields are
        // kept and an account removed in the meantime is not re-added.
        if (_accounts.GetById(account.Id) is { } stored)
        {
            // The variant is lowercased, so "SLIM" is stored as "slim", matching the form value
            // that ApplySkinAsync sends.
            _accounts.AddOrUpdate(stored with { Username = profile.Name, SkinUrl = skin?.Url, SkinVariant = skin?.Variant?.ToLowerInvariant() });
        }

        return profile;
    }

    /// <summary>The backend copy for an account linked to the backend; Minecraft already wears the skin, so a failed
    /// upload only answers false.</summary>
    private async Task<bool> MirrorToPellaTiaAsync(Account account, byte[] png, string variant, string username)
    {
        // Without a backend account id, or without a token stored for it, no request is made and
        // the answer is false.
        if (string.IsNullOrEmpty(account.PellaTiaAccountId) || _tokens.GetPellaTiaToken(account.PellaTiaAccountId) is not { } jwt)
        {
            return false;
        }

        try
        {
            await _api.UploadSkinAsync(jwt, png, variant, username);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
