/*
 * Signs players in with Microsoft and keeps their Minecraft access tokens fresh. A sign-in, from
 * the device-code poll or the broker, runs Microsoft token, Xbox Live user token, XSTS token, then
 * Minecraft login. It then checks ownership and the profile, stores the account and its tokens,
 * and makes it the default. GetMinecraftAccessTokenAsync reuses a stored token with more than five
 * minutes left; otherwise it renews the Microsoft token and repeats the login. All HTTP goes
 * through SendAsync, which returns the status with the parsed body and leaves error handling to
 * callers.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Launcher.Core.Accounts;
using Launcher.Core.Security;

namespace Launcher.Core.Authentication;

/// <summary>Microsoft's identity platform (device code, refresh token), Xbox Live and the Minecraft services over one
/// <see cref="HttpClient"/>. The account goes to the account store; its Microsoft refresh token and Minecraft access
/// token to the token store.</summary>
public sealed class MicrosoftAuthService : IMicrosoftAuthService
{
    /// <summary>The launcher's app registration on Microsoft's identity platform (placeholder: the real id is the
    /// launcher's own registration, approved for the Minecraft services).</summary>
    public const string ClientId = "00000000-0000-0000-0000-000000000000";

    public const string XboxScope = "XboxLive.signin";
    public const string IdentityBase = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
    public const string XboxUserUrl = "https://user.auth.xboxlive.com/user/authenticate";
    public const string XstsUrl = "https://xsts.auth.xboxlive.com/xsts/authorize";
    public const string MinecraftBase = "https://api.minecraftservices.com/";

    /// <summary>
    /// offline_access makes the identity platform return a refresh token alongside the access
    /// token.
    /// </summary>
    private const string Scope = XboxScope + " offline_access";
    private const string MinecraftRelyingParty = "rp://api.minecraftservices.com/";
    private const string XboxRelyingParty = "http://xboxlive.com";

    private readonly HttpClient _http;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IBrokerAuthService _broker;

    public MicrosoftAuthService(HttpClient http, IAccountStore accounts, ITokenStore tokens, IBrokerAuthService broker)
    {
        _http = http;
        _accounts = accounts;
        _tokens = tokens;
        _broker = broker;
    }

    public async Task<DeviceCode> StartDeviceCodeFlowAsync(CancellationToken ct)
    {
        // Any non-200 answer to the device code request ends the flow with the generic error.
        var (status, json) = await PostFormAsync("devicecode", new() { ["client_id"] = ClientId, ["scope"] = Scope }, ct);
        if (status != HttpStatusCode.OK)
        {
            throw new MicrosoftAuthException("Auth.Ms.Error.Generic", true);
        }

        // The polling interval defaults to 5 seconds when the response carries none.
        return new DeviceCode((string)json!["device_code"]!, (string)json["user_code"]!, (string)json["verification_uri"]!,
            (int)json["expires_in"]!, (int?)json["interval"] ?? 5);
    }

    public async Task<MicrosoftToken> PollForTokenAsync(DeviceCode device, CancellationToken cancellationToken = default)
    {
        var interval = TimeSpan.FromSeconds(device.Interval);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn);
        // Polls until expires_in seconds have passed, waiting one interval before every request,
        // including the first.
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(interval, cancellationToken);
            var (status, json) = await PostFormAsync("token", new()
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
                ["client_id"] = ClientId,
                ["device_code"] = device.Code,
            }, cancellationToken);
            if (status == HttpStatusCode.OK)
            {
                return Token(json!);
            }

            var error = (string?)json?["error"];
            // slow_down adds 5 seconds to every later wait, so 5 s becomes 10 s;
            // authorization_pending simply waits again.
            if (error == "slow_down")
            {
                interval += TimeSpan.FromSeconds(5);
            }
            else if (error != "authorization_pending")
            {
                // Any other error ends polling with a message key chosen from the error code.
                throw new MicrosoftAuthException(error switch
                {
                    "authorization_declined" => "Auth.Ms.Error.Declined",
                    "expired_token" => "Auth.Ms.Error.CodeExpired",
                    _ => "Auth.Ms.Error.Generic",
                }, true);
            }
        }

        // Reaching the deadline without a token is reported as an expired code.
        throw new MicrosoftAuthException("Auth.Ms.Error.CodeExpired", true);
    }

    public Task<Account> CompleteAuthenticationAsync(MicrosoftToken token, IProgress<MicrosoftAuthStep> progress, CancellationToken ct) =>
        SignInAsync(token.AccessToken, token.RefreshToken, null, AuthProvider.DeviceCode, progress, ct);

    /// <summary>No refresh token comes from the broker: the account keeps the broker's home account id, and its
    /// Microsoft token is renewed silently through the broker.</summary>
    public Task<Account> CompleteWamAuthenticationAsync(
        string accessToken, string homeAccountId, IProgress<MicrosoftAuthStep> progress, CancellationToken ct) =>
        SignInAsync(accessToken, null, homeAccountId, AuthProvider.Wam, progress, ct);

    public async Task<string?> GetMinecraftAccessTokenAsync(string accountId, CancellationToken ct)
    {
        var token = _tokens.GetMinecraftAccessToken(accountId);
        // The token is reused only while it expires more than 5 minutes from now; a non-JWT counts
        // as long expired, so it is always renewed.
        if (token is not null && ExpiresAt(token) > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            return token;
        }

        // When renewal yields no Microsoft token, the account is flagged NeedsReauth and the
        // caller gets null instead of an exception.
        if (await RefreshAsync(accountId, ct) is not { } microsoft)
        {
            if (_accounts.GetById(accountId) is { } account)
            {
                _accounts.AddOrUpdate(account with { NeedsReauth = true });
            }

            return null;
        }

        // A renewed Microsoft token still needs the full Xbox and Minecraft login; no progress is
        // reported on this path.
        token = await MinecraftLoginAsync(microsoft.AccessToken, null, ct);
        _tokens.SetMinecraftAccessToken(accountId, token);
        return token;
    }

    public Task SignOutAsync(Account account)
    {
        // Clears both stored tokens; a broker account also loses its home account id, so
        // RefreshAsync can no longer renew it silently.
        _tokens.SetMicrosoftRefreshToken(account.Id, null);
        _tokens.SetMinecraftAccessToken(account.Id, null);
        if (_accounts.GetById(account.Id) is { HomeAccountId: not null } stored)
        {
            _accounts.AddOrUpdate(stored with { HomeAccountId = null });
        }

        return Task.CompletedTask;
    }

    public async Task<XboxSocialContext?> GetXboxSocialContextAsync(string accountId)
    {
        // Returns null when the Microsoft token can't be renewed; unlike
        // GetMinecraftAccessTokenAsync, it doesn't flag the account.
        if (await RefreshAsync(accountId, default) is not { } microsoft)
        {
            return null;
        }

        // Uses the Xbox Live relying party instead of the Minecraft one, and passes on the
        // gamertag from the XSTS claims.
        var (header, gamertag) = await XboxAsync(microsoft.AccessToken, XboxRelyingParty, null, default);
        return new XboxSocialContext(gamertag, header);
    }

    private async Task<Account> SignInAsync(
        string accessToken, string? refreshToken, string? homeAccountId, AuthProvider provider, IProgress<MicrosoftAuthStep> progress,
        CancellationToken ct)
    {
        // The login reports Xbox, Xsts and Minecraft progress; Ownership and Profile follow here.
        var minecraftToken = await MinecraftLoginAsync(accessToken, progress, ct);
        progress.Report(MicrosoftAuthStep.Ownership);
        var (_, entitlements) = await MinecraftAsync("entitlements/mcstore", minecraftToken, null, ct);
        // Any non-empty items array counts as ownership; it only chooses the error message when
        // the profile is missing.
        var owns = entitlements?["items"] is JsonArray { Count: > 0 };
        progress.Report(MicrosoftAuthStep.Profile);
        var (status, profile) = await MinecraftAsync("minecraft/profile", minecraftToken, null, ct);
        if (status != HttpStatusCode.OK)
        {
            // A 404 profile gives NoProfile if the entitlements show ownership and NotOwned
            // otherwise; any other failure is generic.
            throw status == HttpStatusCode.NotFound
                ? new MicrosoftAuthException(owns ? "Auth.Ms.Error.NoProfile" : "Auth.Ms.Error.NotOwned", false)
                : new MicrosoftAuthException("Auth.Ms.Error.Generic", true);
        }

        var uuid = (string)profile!["id"]!;
        // Takes the first skin whose state is ACTIVE; with none, SkinUrl and SkinVariant are
        // stored as null.
        var skin = (profile["skins"] as JsonArray)?.FirstOrDefault(s => (string?)s?["state"] == "ACTIVE");
        // Matches an existing Microsoft account by UUID with dashes removed and case ignored, so
        // signing in again updates that account instead of adding a second one.
        var existing = _accounts.GetAll().FirstOrDefault(a => a.AccountType == AccountType.Microsoft
            && string.Equals(a.Uuid.Replace("-", ""), uuid, StringComparison.OrdinalIgnoreCase));
        // A new account gets a fresh 32-digit id and the profile UUID, while an existing one keeps
        // its Id, so its stored tokens stay attached. AddOrUpdate throws
        // AccountLimitReachedException if this would be account 21. HomeAccountId is overwritten,
        // so a device-code sign-in drops an earlier broker id.
        var account = _accounts.AddOrUpdate((existing ?? new Account { Id = Guid.NewGuid().ToString("N"), Username = "", Uuid = uuid }) with
        {
            Username = (string)profile["name"]!,
            AccountType = AccountType.Microsoft,
            AuthProvider = provider,
            HomeAccountId = homeAccountId,
            SkinUrl = (string?)skin?["url"],
            SkinVariant = ((string?)skin?["variant"])?.ToLowerInvariant(),
            NeedsReauth = false,
        });
        // A broker sign-in passes null as the refresh token, as SignOutAsync does to clear it.
        _tokens.SetMicrosoftRefreshToken(account.Id, refreshToken);
        _tokens.SetMinecraftAccessToken(account.Id, minecraftToken);
        _accounts.SetDefault(account.Id);
        // Reads the account again because SetDefault changed its IsDefault flag after AddOrUpdate
        // returned.
        return _accounts.GetById(account.Id) ?? account;
    }

    /// <summary>A new Microsoft token from the broker for a broker account, else from the stored refresh token; null
    /// when there is none or the broker or Microsoft refuses it.</summary>
    private async Task<MicrosoftToken?> RefreshAsync(string accountId, CancellationToken ct)
    {
        // Broker accounts never fall back to a refresh token: a broker failure returns null
        // directly.
        if (_accounts.GetById(accountId) is { AuthProvider: AuthProvider.Wam, HomeAccountId: { } homeAccountId })
        {
            try
            {
                return new MicrosoftToken(await _broker.AcquireTokenSilentAsync(homeAccountId, ct), null);
            }
            catch (BrokerAuthException)
            {
                return null;
            }
        }

        var refreshToken = _tokens.GetMicrosoftRefreshToken(accountId);
        if (refreshToken is null)
        {
            return null;
        }

        var (status, json) = await PostFormAsync("token", new()
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["refresh_token"] = refreshToken,
            ["scope"] = Scope,
        }, ct);
        if (status != HttpStatusCode.OK)
        {
            // invalid_grant means the refresh token is no longer accepted and gives null, which
            // leads callers to flag re-authentication; any other error throws.
            return (string?)json?["error"] == "invalid_grant" ? null : throw new MicrosoftAuthException("Auth.Ms.Error.Generic", true);
        }

        var token = Token(json!);
        // Keeps the old refresh token when the response carries no new one.
        _tokens.SetMicrosoftRefreshToken(accountId, token.RefreshToken ?? refreshToken);
        return token;
    }

    private async Task<string> MinecraftLoginAsync(string accessToken, IProgress<MicrosoftAuthStep>? progress, CancellationToken ct)
    {
        var (identity, _) = await XboxAsync(accessToken, MinecraftRelyingParty, progress, ct);
        progress?.Report(MicrosoftAuthStep.Minecraft);
        // identityToken is the full "XBL3.0 x={uhs};{xsts}" header value built by XboxAsync.
        var (status, json) = await MinecraftAsync("authentication/login_with_xbox", null, new { identityToken = identity }, ct);
        return status == HttpStatusCode.OK ? (string)json!["access_token"]! : throw new MicrosoftAuthException("Auth.Ms.Error.Generic", true);
    }

    /// <summary>Xbox Live user token, then the XSTS token for <paramref name="relyingParty"/>.</summary>
    private async Task<(string Header, string? Gamertag)> XboxAsync(
        string accessToken, string relyingParty, IProgress<MicrosoftAuthStep>? progress, CancellationToken ct)
    {
        progress?.Report(MicrosoftAuthStep.Xbox);
        // The Microsoft access token is sent as RpsTicket with the "d=" prefix.
        var (user, _, _) = await XboxTokenAsync(XboxUserUrl, new
        {
            Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + accessToken },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT",
        }, ct);
        progress?.Report(MicrosoftAuthStep.Xsts);
        var (xsts, userHash, gamertag) = await XboxTokenAsync(XstsUrl, new
        {
            Properties = new { SandboxId = "RETAIL", UserTokens = new[] { user } },
            RelyingParty = relyingParty,
            TokenType = "JWT",
        }, ct);
        return ($"XBL3.0 x={userHash};{xsts}", gamertag);
    }

    private async Task<(string Token, string UserHash, string? Gamertag)> XboxTokenAsync(string url, object body, CancellationToken ct)
    {
        var (status, json) = await SendAsync(
            new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: JsonSerializerOptions.Default) }, ct);
        if (status != HttpStatusCode.OK)
        {
            // Known XErr values map to specific message keys; unknown values and bodies without
            // XErr give the generic error.
            throw (long?)json?["XErr"] switch
            {
                2148916233 => new MicrosoftAuthException("Auth.Ms.Error.NoXbox", true),
                2148916235 => new MicrosoftAuthException("Auth.Ms.Error.Region", false),
                2148916236 or 2148916237 => new MicrosoftAuthException("Auth.Ms.Error.AdultVerification", false),
                2148916238 => new MicrosoftAuthException("Auth.Ms.Error.Child", false),
                _ => new MicrosoftAuthException("Auth.Ms.Error.Generic", true),
            };
        }

        // The user hash and gamertag come from the first xui claim; gtg may be absent, but a
        // missing claim ends in an exception.
        var claims = json!["DisplayClaims"]!["xui"]![0]!;
        return ((string)json["Token"]!, (string)claims["uhs"]!, (string?)claims["gtg"]);
    }

    private Task<(HttpStatusCode, JsonNode?)> MinecraftAsync(string path, string? bearer, object? body, CancellationToken ct)
    {
        // A body makes the request a POST, and no body makes it a GET.
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, MinecraftBase + path);
        if (bearer is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        request.Content = body is null ? null : JsonContent.Create(body, options: JsonSerializerOptions.Default);
        return SendAsync(request, ct);
    }

    private Task<(HttpStatusCode, JsonNode?)> PostFormAsync(string path, Dictionary<string, string> form, CancellationToken ct) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Post, IdentityBase + path) { Content = new FormUrlEncodedContent(form) }, ct);

    private async Task<(HttpStatusCode, JsonNode?)> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Disposes the request here, so callers hand over ownership of each message they pass in.
        using (request)
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // An empty or whitespace body gives null JSON, which is why callers read error fields
            // with ?.
            return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text));
        }
    }

    private static MicrosoftToken Token(JsonNode json) => new((string)json["access_token"]!, (string?)json["refresh_token"]);

    /// <summary>The "exp" of a JWT; long past when the token is no JWT.</summary>
    private static DateTimeOffset ExpiresAt(string jwt)
    {
        try
        {
            // Decodes the second dot-separated segment as base64url JSON; fewer than two segments,
            // bad base64 or a missing exp all end in the catch.
            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(jwt.Split('.')[1]));
            return DateTimeOffset.FromUnixTimeSeconds((long)payload!["exp"]!);
        }
        catch (Exception)
        {
            return DateTimeOffset.MinValue;
        }
    }
}
