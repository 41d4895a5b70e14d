using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Security;

namespace Launcher.App.Services;

/// <summary>Resolved skin identity. A null Variant means UNKNOWN — callers must NOT hardcode
/// "classic". A null Url means no skin was found.</summary>
public sealed record ResolvedSkin(string? Url, string? Variant);

/// <summary>
/// The account's CURRENT effective skin, cascading in precedence order:
///
/// 1. The skin URL stored on the account itself.
/// 2. A locally-written skin explicitly marked as set by CraftClient — after CraftClient sets a
///    skin, Mojang may not update the public profile until the next launch/refresh, so Mojang
///    would be stale.
/// 3. Real Mojang profile textures.
/// 4. The locally-written skin (explicit or not).
/// 5. The PellaTia backend's latest upload URL for the account.
/// </summary>
public interface IPlayerSkinResolver
{
    Task<string?> ResolveSkinUrlAsync(Account account);
    Task<ResolvedSkin> ResolveSkinAsync(Account account);
}

public sealed class PlayerSkinResolver : IPlayerSkinResolver
{
    private readonly IPellaTiaApiClient _api;
    private readonly ITokenStore _tokens;
    /// <summary>
    /// Shared across calls, with a 10-second timeout per request. The Mojang path makes two
    /// requests, so it can take about 20 seconds before falling through.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public PlayerSkinResolver(IPellaTiaApiClient api, ITokenStore tokens)
    {
        _api = api;
        _tokens = tokens;
    }

    public async Task<string?> ResolveSkinUrlAsync(Account account)
        => (await ResolveSkinAsync(account).ConfigureAwait(false)).Url;

    public async Task<ResolvedSkin> ResolveSkinAsync(Account account)
    {
        // The account's stored skin wins.
        if (!string.IsNullOrWhiteSpace(account.SkinUrl))
            return new ResolvedSkin(ToHttps(account.SkinUrl),
                NormalizeVariant(account.SkinVariant)); // null = unknown (don't hardcode "classic")

        // A skin CraftClient explicitly set wins over Mojang, whose profile may still be stale.
        // The CraftClient flag check lives in LocalClientSkin's JSON parse.
        var local = LocalClientSkin(account.Username, requireExplicit: true);
        if (local is not null) return local;

        var mojang = await MojangSkinAsync(account.Username).ConfigureAwait(false);
        if (mojang is not null) return mojang;

        // Same file read again without the flag. It is reached when the file lacks the flag and
        // Mojang gave nothing.
        var fallbackLocal = LocalClientSkin(account.Username, requireExplicit: false);
        if (fallbackLocal is not null) return fallbackLocal;

        // Until Mojang hydrates, show the latest upload from the PellaTia backend itself.
        if (account.AccountType == AccountType.PellaTia && !string.IsNullOrEmpty(account.PellaTiaAccountId))
        {
            var jwt = _tokens.GetPellaTiaToken(account.PellaTiaAccountId);
            if (!string.IsNullOrEmpty(jwt))
                try { return new ResolvedSkin(await _api.GetSkinUrlAsync(jwt).ConfigureAwait(false), null); }
                catch { }
        }
        return new ResolvedSkin(null, null);
    }

    /// <summary>Only classic/slim are accepted. Anything else (unknown/missing/malformed)
    /// normalizes to null = unknown, NOT "classic".</summary>
    private static string? NormalizeVariant(string? variant)
    {
        // Case-insensitive, so "SLIM" becomes "slim" while "wide" becomes null.
        var v = variant?.ToLowerInvariant();
        return v is "classic" or "slim" ? v : null;
    }

    /// <summary>Reads the local <c>skin.json</c> {skinName, variant, setByCraftClient}
    /// + <c>skin.png</c> pair. <paramref name="requireExplicit"/> accepts it only when the
    /// setByCraftClient flag is true.</summary>
    private static ResolvedSkin? LocalClientSkin(string username, bool requireExplicit)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pellatia");
            var meta = Path.Combine(dir, "skin.json");
            var png = Path.Combine(dir, "skin.png");
            // Both files are required, and the metadata alone is not used.
            if (!File.Exists(meta) || !File.Exists(png)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(meta));
            var root = doc.RootElement;
            // The skin is used only if skinName matches the username ignoring case, so a skin
            // written for another account is skipped.
            if (!root.TryGetProperty("skinName", out var n) || !string.Equals(
                n.GetString(), username, StringComparison.OrdinalIgnoreCase)) return null;
            // Only a JSON true literal counts, so the string "true" does not.
            if (requireExplicit && !(root.TryGetProperty("setByCraftClient", out var flag)
                && flag.ValueKind == System.Text.Json.JsonValueKind.True)) return null;
            string? variant = null;
            if (root.TryGetProperty("variant", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                variant = NormalizeVariant(v.GetString());
            // The Url here is a local file path, not a web address.
            return new ResolvedSkin(png, variant);
        }
        catch { }
        return null;
    }

    internal static async Task<ResolvedSkin?> MojangSkinAsync(string username)
    {
        try
        {
            // Two lookups: username to id, then the session profile for that id.
            var prof = await _http.GetStringAsync("https://api.mojang.com/users/profiles/minecraft/" + Uri.EscapeDataString(username)).ConfigureAwait(false);
            using (var doc = System.Text.Json.JsonDocument.Parse(prof))
            {
                if (!doc.RootElement.TryGetProperty("id", out var idEl)) return null;
                var uuid = idEl.GetString();
                if (uuid is null) return null;

                using var sess = System.Text.Json.JsonDocument.Parse(
                    await _http.GetStringAsync("https://sessionserver.mojang.com/session/minecraft/profile/" + uuid).ConfigureAwait(false));
                if (!sess.RootElement.TryGetProperty("properties", out var props)) return null;

                foreach (var prop in props.EnumerateArray())
                {
                    if (prop.TryGetProperty("name", out var pn) && pn.GetString() == "textures"
                        && prop.TryGetProperty("value", out var pv))
                    {
                        var b64 = pv.GetString();
                        if (b64 is null) continue;
                        // The textures property holds base64-encoded JSON.
                        var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                        using var tex = System.Text.Json.JsonDocument.Parse(json);
                        if (tex.RootElement.TryGetProperty("textures", out var textures)
                            && textures.TryGetProperty("SKIN", out var skin)
                            && skin.TryGetProperty("url", out var skinUrl))
                        {
                            var slim = skin.TryGetProperty("metadata", out var meta)
                                && meta.TryGetProperty("model", out var model) && model.GetString() == "slim";
                            // A missing model is reported as "classic", so this source always
                            // gives a known variant.
                            return new ResolvedSkin(ToHttps(skinUrl.GetString()), slim ? "slim" : "classic");
                        }
                    }
                }
            }
        }
        catch { }
        return null;
    }

    private static string? ToHttps(string? url)
        => url is not null && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "https://" + url["http://".Length..] : url;
}
