/*
 * Wraps each backend endpoint in one method that fixes the HTTP method, the relative path and the
 * JSON body, then funnels into SendAsync. Path segments taken from arguments are escaped, and a
 * non-null jwt is sent as a bearer header. Reads through GetAsync turn a 404 into null. Every
 * other non-success status throws PellaTiaApiException with the status code and body, and a
 * success with an empty body yields null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Core.Json;

namespace Launcher.Core.Authentication;

/// <summary>The backend's REST API over one <see cref="HttpClient"/>: JSON bodies, the caller's token as
/// bearer.</summary>
public sealed class PellaTiaApiClient : IPellaTiaApiClient
{
    public const string DefaultBaseUrl = "https://api.pellatia.net";

    private readonly HttpClient _http;
    private readonly Uri _base;

    public PellaTiaApiClient(HttpClient http, string baseUrl = DefaultBaseUrl)
    {
        _http = http;
        // Trailing slashes are trimmed and exactly one is added, so a base with a path keeps it:
        // without that slash, new Uri(_base, "api/news") would replace the base's last segment.
        _base = new Uri(baseUrl.TrimEnd('/') + "/");
    }

    /// <summary>
    /// Sent without a token; the credentials travel in the JSON body.
    /// </summary>
    public async Task<PellaTiaAuthResponse> LoginMinecraftAsync(string username, string password) =>
        (await PostAsync<PellaTiaAuthResponse>("api/auth/login", null, new { username, password }))!;

    /// <summary>
    /// Nothing is read from the answer; only a failure status matters, and it is thrown as
    /// PellaTiaApiException.
    /// </summary>
    public Task RequestEmailLoginAsync(string username) =>
        PostAsync("api/auth/email-code", null, new { username });

    public async Task<PellaTiaAuthResponse> VerifyEmailLoginAsync(string username, string code) =>
        (await PostAsync<PellaTiaAuthResponse>("api/auth/email-code/verify", null, new { username, code }))!;

    public async Task<PellaTiaAuthStatus> BeginOfflineLoginAsync(string username, CancellationToken ct) =>
        (await PostAsync<PellaTiaAuthStatus>("api/auth/offline", null, new { username }, ct))!;

    /// <summary>
    /// Exchanges a Minecraft access token for a backend session; the token is sent as accessToken.
    /// </summary>
    public async Task<PellaTiaAuthResponse> ClaimMicrosoftAccountAsync(string minecraftAccessToken, CancellationToken ct) =>
        (await PostAsync<PellaTiaAuthResponse>("api/auth/microsoft", null, new { accessToken = minecraftAccessToken }, ct))!;

    public async Task<ClaimCodeIssued> RequestClaimCodeAsync(string username) =>
        (await PostAsync<ClaimCodeIssued>("api/auth/claim-codes", null, new { username }))!;

    /// <summary>
    /// The claim id is escaped into the path, and a 404 returns null rather than throwing, as with
    /// every GetAsync read.
    /// </summary>
    public Task<PellaTiaAuthStatus?> PollClaimCodeAsync(string claimId, CancellationToken ct) =>
        GetAsync<PellaTiaAuthStatus>($"api/auth/claim-codes/{Esc(claimId)}", null, ct);

    public Task<AccountSecurity?> GetAccountSecurityAsync(string jwt) =>
        GetAsync<AccountSecurity>("api/account/security", jwt);

    public Task AddAccountEmailAsync(string jwt, string email) =>
        PostAsync("api/account/email", jwt, new { email });

    public Task VerifyAccountEmailAsync(string jwt, string code) =>
        PostAsync("api/account/email/verify", jwt, new { code });

    /// <summary>
    /// These typed POSTs return null on an empty body but, unlike GetAsync reads, still throw on
    /// 404.
    /// </summary>
    public Task<XboxLink?> LinkXboxIdentityAsync(string jwt, string xboxAuthHeader) =>
        PostAsync<XboxLink>("api/account/xbox", jwt, new { authHeader = xboxAuthHeader });

    public Task RequestPremiumMigrationAsync(string newJwt, string oldJwt) =>
        PostAsync("api/account/premium-migration", newJwt, new { oldToken = oldJwt });

    public Task<PremiumMigrationInfo?> GetPremiumMigrationStatusAsync(string jwt) =>
        GetAsync<PremiumMigrationInfo>("api/account/premium-migration", jwt);

    public Task<FriendsResp?> GetFriendsAsync(string jwt) => GetAsync<FriendsResp>("api/friends", jwt);

    public Task<XboxSuggestionsResp?> GetXboxSuggestionsAsync(string jwt, string xboxAuthHeader) =>
        PostAsync<XboxSuggestionsResp>("api/friends/xbox-suggestions", jwt, new { authHeader = xboxAuthHeader });

    public Task SendFriendRequestAsync(string jwt, string uuid) => PostAsync("api/friends/requests", jwt, new { uuid });

    /// <summary>
    /// A null body sends the POST without content.
    /// </summary>
    public Task AcceptFriendRequestAsync(string jwt, string uuid) =>
        PostAsync($"api/friends/requests/{Esc(uuid)}/accept", jwt, null);

    /// <summary>
    /// The limit query is appended only when given, so a limit of 5 adds "?limit=5".
    /// </summary>
    public Task<PlayerProfileResponse?> GetPlayerProfileAsync(string jwt, string uuid, int? limit = null) =>
        GetAsync<PlayerProfileResponse>($"api/players/{Esc(uuid)}/profile" + (limit is null ? "" : $"?limit={limit}"), jwt);

    public Task PostPresenceStatusAsync(
        string jwt, string status, string? serverAddress, string? serverName, string sessionId, CancellationToken ct) =>
        PostAsync("api/presence", jwt, new { status, serverAddress, serverName, sessionId }, ct);

    /// <summary>
    /// No jwt, so the request goes out without an Authorization header.
    /// </summary>
    public Task<ServerStatusResponse?> GetServerStatusAsync() => GetAsync<ServerStatusResponse>("api/servers/status");

    public Task<DmThreadsResponse?> GetDmThreadsAsync(string jwt, CancellationToken ct) =>
        GetAsync<DmThreadsResponse>("api/dm/threads", jwt, ct);

    public Task<DmParticipant?> GetDmParticipantAsync(string jwt, string uuid, CancellationToken ct) =>
        GetAsync<DmParticipant>($"api/dm/participants/{Esc(uuid)}", jwt, ct);

    public Task MarkDmThreadReadAsync(string jwt, string otherAccountId, CancellationToken ct) =>
        PostAsync($"api/dm/threads/{Esc(otherAccountId)}/read", jwt, null, ct);

    /// <summary>
    /// before, when given, is appended as a query value; when null, the query string is left off.
    /// </summary>
    public Task<DmHistoryResponse?> GetDmHistoryAsync(string jwt, string otherAccountId, long? before = null) =>
        GetAsync<DmHistoryResponse>(
            $"api/dm/threads/{Esc(otherAccountId)}/messages" + (before is null ? "" : $"?before={before}"), jwt);

    public async Task<DmMessage> SendDmAsync(string jwt, string otherAccountId, string content) =>
        (await PostAsync<DmMessage>($"api/dm/threads/{Esc(otherAccountId)}/messages", jwt, new { content }))!;

    public Task<PartyMineResponse?> GetPartyAsync(string jwt, CancellationToken ct) =>
        GetAsync<PartyMineResponse>("api/party", jwt, ct);

    public Task<PartyView?> PartyInviteAsync(string jwt, string friendUuid, CancellationToken ct) =>
        PostAsync<PartyView>("api/party/invites", jwt, new { friendUuid }, ct);

    public Task<PartyView?> PartyAcceptAsync(string jwt, string partyId, CancellationToken ct) =>
        PostAsync<PartyView>($"api/party/{Esc(partyId)}/accept", jwt, null, ct);

    public Task PartyDeclineAsync(string jwt, string partyId, CancellationToken ct) =>
        PostAsync($"api/party/{Esc(partyId)}/decline", jwt, null, ct);

    public Task PartyLeaveAsync(string jwt, CancellationToken ct) => PostAsync("api/party/leave", jwt, null, ct);

    public Task PartyAnnounceJoinAsync(string jwt, string? serverAddress, string? serverName) =>
        PostAsync("api/party/announce", jwt, new { serverAddress, serverName });

    /// <summary>The PNG goes as base64 in the JSON body.</summary>
    public Task UploadSkinAsync(string jwt, byte[] png, string variant, string username) =>
        PostAsync("api/skins", jwt, new { png, variant, username });

    /// <summary>
    /// Null both when the backend answers 404 and when the answer has no url.
    /// </summary>
    public async Task<string?> GetSkinUrlAsync(string jwt) => (await GetAsync<UrlAnswer>("api/skins/latest", jwt))?.Url;

    public Task<NewsResp?> GetNewsAsync() => GetAsync<NewsResp>("api/news");

    public Task<LeaderboardResp?> GetLeaderboardAsync(string jwt, string metric) =>
        GetAsync<LeaderboardResp>($"api/leaderboard?metric={Esc(metric)}", jwt);

    /// <summary>
    /// Calls SendAsync directly, so a 404 here throws instead of returning null.
    /// </summary>
    public async Task<QuestDefs> GetQuestsAsync() => (await SendAsync<QuestDefs>(HttpMethod.Get, "api/quests", null, null))!;

    public Task<QuestProgress?> GetQuestProgressAsync(string jwt) => GetAsync<QuestProgress>("api/quests/progress", jwt);

    public Task ClaimQuestAsync(string jwt, string questId) =>
        PostAsync($"api/quests/{Esc(questId)}/claim", jwt, null);

    public Task ClaimSeasonTierAsync(string jwt, string tierKey) =>
        PostAsync($"api/season/tiers/{Esc(tierKey)}/claim", jwt, null);

    /// <summary>
    /// Looked up by username without a token.
    /// </summary>
    public Task<LevelingProfile?> GetLevelingProfileAsync(string username, CancellationToken ct) =>
        GetAsync<LevelingProfile>($"api/leveling/{Esc(username)}", null, ct);

    public Task<ProfileExtras?> GetProfileExtrasAsync(string jwt, CancellationToken ct) =>
        GetAsync<ProfileExtras>("api/profile/extras", jwt, ct);

    public Task<PlayerStatsDto?> GetPlayerStatsAsync(string jwt, CancellationToken ct) =>
        GetAsync<PlayerStatsDto>("api/stats", jwt, ct);

    public Task<PellaTiaBadgesCatalog?> GetBadgesCatalogAsync(string jwt, CancellationToken ct) =>
        GetAsync<PellaTiaBadgesCatalog>("api/badges/catalog", jwt, ct);

    /// <summary>
    /// Also a direct call: an empty body yields an empty list, and a 404 throws.
    /// </summary>
    public async Task<IEnumerable<CosmeticCatalogItem>> GetWardrobeCatalogAsync() =>
        await SendAsync<List<CosmeticCatalogItem>>(HttpMethod.Get, "api/wardrobe/catalog", null, null) ?? [];

    /// <summary>
    /// Read without a token and keyed by the Minecraft UUID.
    /// </summary>
    public Task<WardrobeResp?> GetWardrobeAsync(string mcUuid) => GetAsync<WardrobeResp>($"api/wardrobe/{Esc(mcUuid)}");

    public async Task<WardrobeResp> ToggleWardrobeEquipAsync(string jwt, string cosmeticId, string mcUuid) =>
        (await PostAsync<WardrobeResp>("api/wardrobe/toggle", jwt, new { cosmeticId, mcUuid }))!;

    /// <summary>
    /// Returns only the url field of the checkout answer, or null if it is absent.
    /// </summary>
    public async Task<string?> CreatePearlCheckoutAsync(string jwt, string packageId, string currency) =>
        (await PostAsync<UrlAnswer>("api/pearls/checkout", jwt, new { packageId, currency }))?.Url;

    /// <summary>
    /// Escapes every reserved character, so an id containing "/" or "?" stays one path segment.
    /// </summary>
    private static string Esc(string value) => Uri.EscapeDataString(value);

    /// <summary>A read where 404 means "nothing": null instead of an exception.</summary>
    private Task<T?> GetAsync<T>(string path, string? jwt = null, CancellationToken ct = default) where T : class =>
        SendAsync<T>(HttpMethod.Get, path, jwt, null, ct, nullOn404: true);

    /// <summary>
    /// The untyped POST deserializes any body as object and discards it; only the status matters.
    /// </summary>
    private Task PostAsync(string path, string? jwt, object? body, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, path, jwt, body, ct);

    private Task<T?> PostAsync<T>(string path, string? jwt, object? body, CancellationToken ct = default) where T : class =>
        SendAsync<T>(HttpMethod.Post, path, jwt, body, ct);

    private async Task<T?> SendAsync<T>(
        HttpMethod method, string path, string? jwt, object? body, CancellationToken ct = default, bool nullOn404 = false)
        where T : class
    {
        // new Uri(_base, path) resolves relative to the base, which is why the constructor
        // guarantees a trailing slash.
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (jwt is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        }

        if (body is not null)
        {
            // Bodies use LauncherJson.Wire, the same options used to read responses.
            request.Content = JsonContent.Create(body, options: LauncherJson.Wire);
        }

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status checks so that the error text can go into the
        // exception.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The 404 check comes first, so a GetAsync read returns null before the success check can
        // throw.
        if (nullOn404 && response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            // An empty error body is passed as null rather than as an empty string.
            throw new PellaTiaApiException((int)response.StatusCode, text.Length == 0 ? null : text);
        }

        // A success with no body returns null, as with a 204 answer.
        return text.Length == 0 ? null : JsonSerializer.Deserialize<T>(text, LauncherJson.Wire);
    }

    /// <summary>
    /// The shape of answers that carry only a url, read by GetSkinUrlAsync and
    /// CreatePearlCheckoutAsync.
    /// </summary>
    private sealed record UrlAnswer(string? Url);
}
