/*
 * Calls the Minecraft services API for one account at a time, sends that account's Minecraft token
 * with each request, and turns HTTP statuses into MinecraftServicesException reason keys. Every
 * call goes through SendAsync, which fetches the token, sends the request and parses a JSON body
 * only on success. GetJsonAsync and SendProfileAsync then run Ensure to throw on any non-2xx
 * status, while CheckGiftCodeAsync reads its 404 itself first. Profiles and ownership verdicts are
 * cached per account id with the time they were stored. GetProfileAsync and CheckOwnershipAsync
 * serve that cache unless forced, and SendProfileAsync refreshes the profile entry whenever a
 * request returns a profile.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Json;

namespace Launcher.Core.MinecraftServices;

/// <summary>The Minecraft services API over one <see cref="HttpClient"/>, with the account's Minecraft token (renewed
/// through <see cref="IMicrosoftAuthService"/>). Profiles and licences are kept a minute per account.</summary>
public sealed class MinecraftServicesClient : IMinecraftServicesClient
{
    public const string BaseAddress = MicrosoftAuthService.MinecraftBase;

    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);

    private readonly HttpClient _http;
    private readonly IMicrosoftAuthService _auth;
    /// <summary>
    /// Both caches are keyed by account id and store the write time. An entry is served only while
    /// it is younger than CacheFor; stale entries are overwritten, never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, MinecraftProfile Profile)> _profiles = new();
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, MinecraftOwnership Ownership)> _ownership = new();

    public MinecraftServicesClient(HttpClient http, IMicrosoftAuthService auth)
    {
        _http = http;
        _auth = auth;
    }

    /// <summary>
    /// A cache hit needs force false and an entry written less than a minute ago. For example, an
    /// entry stored 59 s ago is returned, while one stored 61 s ago is fetched again through
    /// SendProfileAsync, which also rewrites the entry.
    /// </summary>
    public async Task<MinecraftProfile> GetProfileAsync(Account account, bool force) =>
        !force && _profiles.TryGetValue(account.Id, out var hit) && hit.At > DateTimeOffset.UtcNow - CacheFor
            ? hit.Profile
            : await SendProfileAsync(account, HttpMethod.Get, "minecraft/profile");

    /// <summary>The product licence or the game entitlement counts; with neither listed, an existing Java profile
    /// does.</summary>
    public async Task<MinecraftOwnership> CheckOwnershipAsync(Account account, bool force = false)
    {
        if (!force && _ownership.TryGetValue(account.Id, out var hit) && hit.At > DateTimeOffset.UtcNow - CacheFor)
        {
            return hit.Ownership;
        }

        // A missing or non-array items field gives an empty name list, so the check falls through
        // to the profile lookup. A non-2xx entitlement answer throws from GetJsonAsync before any
        // fallback.
        var items = (await GetJsonAsync(account, "entitlements/mcstore"))?["items"] as JsonArray;
        var names = items?.Select(i => (string?)i?["name"]).ToList() ?? [];
        // Checked in order: product licence first, then store entitlement, then HasProfileAsync,
        // which runs only when neither name is listed. The result, negative ones included, is
        // cached for a minute.
        var ownership = names.Contains("product_minecraft") ? new MinecraftOwnership(true, OwnershipSource.ClassicLicense)
            : names.Contains("game_minecraft") ? new MinecraftOwnership(true, OwnershipSource.MinecraftStore)
            : await HasProfileAsync(account) ? new MinecraftOwnership(true, OwnershipSource.Profile)
            : new MinecraftOwnership(false, OwnershipSource.None);
        _ownership[account.Id] = (DateTimeOffset.UtcNow, ownership);
        return ownership;
    }

    /// <summary>A name can change again 30 days after the last change.</summary>
    public async Task<NameChangeInfo> GetNameChangeInfoAsync(Account account)
    {
        var json = await GetJsonAsync(account, "minecraft/profile/namechange");
        var allowed = (bool?)json?["nameChangeAllowed"] ?? false;
        // When a change is not allowed, the next allowed moment is changedAt plus 30 days. A
        // missing changedAt gives null, and a missing or null nameChangeAllowed counts as not
        // allowed.
        return new NameChangeInfo(allowed, allowed ? null : ((DateTimeOffset?)json?["changedAt"])?.AddDays(30));
    }

    /// <summary>
    /// The name is escaped into the path. Any status other than the two listed, including a missing
    /// one, reads as NotAllowed.
    /// </summary>
    public async Task<NameAvailability> CheckNameAvailabilityAsync(Account account, string name) =>
        (string?)(await GetJsonAsync(account, $"minecraft/profile/name/{Uri.EscapeDataString(name)}/available"))?["status"] switch
        {
            "AVAILABLE" => NameAvailability.Available,
            "DUPLICATE" => NameAvailability.Taken,
            _ => NameAvailability.NotAllowed,
        };

    /// <summary>An unknown or used code is answered 404.</summary>
    public async Task<GiftCodeCheck> CheckGiftCodeAsync(Account account, string code)
    {
        var (status, json) = await SendAsync(account, HttpMethod.Get, "productvoucher/" + Uri.EscapeDataString(code));
        // The 404 is checked before Ensure, which would otherwise turn it into the no-profile
        // reason.
        if (status == HttpStatusCode.NotFound)
        {
            return new GiftCodeCheck(false, null);
        }

        Ensure(status);
        return new GiftCodeCheck(true, (string?)json?["voucherInfo"]?["productVariant"]);
    }

    /// <summary>Sends a request that answers the profile, and keeps that profile.</summary>
    /// <param name="refusedKey">The reason for a 400 or 403 answer.</param>
    public async Task<MinecraftProfile> SendProfileAsync(
        Account account, HttpMethod method, string path, HttpContent? content = null, string? refusedKey = null)
    {
        // Ensure runs before deserializing, so a refused request never touches the cache. A 400 or
        // 403 maps to refusedKey when one is given, otherwise to the generic rejection key.
        var (status, json) = await SendAsync(account, method, path, content);
        Ensure(status, refusedKey);
        var profile = json.Deserialize<MinecraftProfile>(LauncherJson.Wire) ?? throw new MinecraftServicesException("McApi.Error.Generic");
        _profiles[account.Id] = (DateTimeOffset.UtcNow, profile);
        return profile;
    }

    private async Task<bool> HasProfileAsync(Account account)
    {
        try
        {
            // This goes through the cache, so a recent profile answers without a request. Only the
            // no-profile reason (a 404) means false; any other failure propagates to
            // CheckOwnershipAsync.
            await GetProfileAsync(account, false);
            return true;
        }
        catch (MinecraftServicesException ex) when (ex.ReasonKey == "McApi.Error.NoProfile")
        {
            return false;
        }
    }

    private async Task<JsonNode?> GetJsonAsync(Account account, string path)
    {
        var (status, json) = await SendAsync(account, HttpMethod.Get, path);
        Ensure(status);
        return json;
    }

    private async Task<(HttpStatusCode Status, JsonNode? Json)> SendAsync(
        Account account, HttpMethod method, string path, HttpContent? content = null)
    {
        // A null token stops the call before any request is built.
        var token = await _auth.GetMinecraftAccessTokenAsync(account.Id, default)
            ?? throw new MinecraftServicesException("McApi.Error.Auth");
        // The path is appended to BaseAddress as a plain string rather than resolved against the
        // HttpClient's base address. Disposing the request also disposes the passed content, so a
        // content object can be sent only once.
        using var request = new HttpRequestMessage(method, BaseAddress + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is parsed only for a success with non-blank text. Error answers and empty
        // successes give a null node, and invalid JSON in a success throws from JsonNode.Parse.
        return (response.StatusCode, response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(text) ? JsonNode.Parse(text) : null);
    }

    private static void Ensure(HttpStatusCode status, string? refusedKey = null)
    {
        // Any 2xx passes. For example, a 204 returns here even though SendAsync produced no JSON.
        if ((int)status is >= 200 and < 300)
        {
            return;
        }

        // 401 maps to the auth key, 404 to no profile and 429 to rate limited. 400 and 403 map to
        // refusedKey or the rejection key, and every other status, 5xx included, maps to the
        // generic key.
        throw new MinecraftServicesException(status switch
        {
            HttpStatusCode.Unauthorized => "McApi.Error.Auth",
            HttpStatusCode.NotFound => "McApi.Error.NoProfile",
            HttpStatusCode.TooManyRequests => "McApi.Error.RateLimited",
            HttpStatusCode.BadRequest or HttpStatusCode.Forbidden => refusedKey ?? "McApi.Error.Rejected",
            _ => "McApi.Error.Generic",
        });
    }
}
