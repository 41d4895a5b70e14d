/*
 * Drives Microsoft sign-in end to end against canned HTTP answers. The flow is device code or
 * broker, then Xbox Live, XSTS, the Minecraft login, entitlements and profile, and finally the
 * optional claim of a backend account. Every request goes through FakeHttp, which looks up
 * _answers by path, so each test swaps single entries to script failures. It then checks the
 * stored Account, the tokens in MemoryTokenStore and the recorded request bodies. The tests also
 * cover token renewal, the account limit, offline sign-in with and without a password, and the
 * error texts shown when the backend is unreachable.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Text;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Tests.Backend;

namespace Launcher.Tests.SignIn;

public class SignInTests : IDisposable
{
    private const string TokenPath = "/consumers/oauth2/v2.0/token";
    private static readonly LocalizationService Loc = new(CultureInfo.GetCultureInfo("en"));
    /// <summary>
    /// The token expires 24 hours from now, so the auth service is expected to reuse it as is. The
    /// renewal test uses this as the value every refresh must return.
    /// </summary>
    private static readonly string McJwt = Jwt(DateTimeOffset.UtcNow.AddHours(24));

    private readonly TempDir _dir = new();
    private readonly MemoryTokenStore _tokens = new();
    private readonly FakeBackend _backend = new();
    private readonly AccountStore _accounts;
    private readonly FakeHttp _http;
    private readonly MicrosoftAuthService _auth;

    /// <summary>Microsoft's identity platform, Xbox Live, XSTS and the Minecraft services, by path.</summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> _answers = new()
    {
        ["/consumers/oauth2/v2.0/devicecode"] = () => FakeHttp.Json(
            """{"device_code":"dc","user_code":"AB-12","verification_uri":"https://www.microsoft.com/link","expires_in":900,"interval":0}"""),
        [TokenPath] = () => FakeHttp.Json("""{"access_token":"ms","refresh_token":"rt2"}"""),
        ["/user/authenticate"] = () => FakeHttp.Json("""{"Token":"xbl","DisplayClaims":{"xui":[{"uhs":"uh"}]}}"""),
        ["/xsts/authorize"] = () => FakeHttp.Json("""{"Token":"xsts","DisplayClaims":{"xui":[{"uhs":"uh","gtg":"Gamer"}]}}"""),
        ["/authentication/login_with_xbox"] = () => FakeHttp.Json($$"""{"access_token":"{{McJwt}}"}"""),
        ["/entitlements/mcstore"] = () => FakeHttp.Json("""{"items":[{"name":"game_minecraft"}]}"""),
        ["/minecraft/profile"] = () => FakeHttp.Json(
            """{"id":"0123456789abcdef0123456789abcdef","name":"Steve","skins":[{"state":"ACTIVE","url":"https://t.test/s","variant":"SLIM"}]}"""),
    };

    public SignInTests()
    {
        _accounts = new AccountStore(_dir.File("accounts.json"));
        // Any request path missing from _answers throws from the dictionary indexer, so an
        // unexpected call fails the test.
        _http = new FakeHttp(r => _answers[r.RequestUri!.AbsolutePath]());
        // The broker knows only home1, so the silent path works for the broker-signed account and
        // fails for any other id.
        _auth = new MicrosoftAuthService(_http.Client(), _accounts, _tokens, new SilentBroker("home1"));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Device_code_sign_in_after_the_broker_fails_stores_the_account_its_tokens_and_its_claim()
    {
        var pending = 1;
        // The first token poll answers authorization_pending with 400 and the second returns
        // tokens. The service must therefore keep polling after a pending answer, which gives the
        // two polls asserted below. The refresh token here is rt, not the rt2 of the default
        // answer.
        _answers[TokenPath] = () => pending-- > 0
            ? FakeHttp.Json("""{"error":"authorization_pending"}""", HttpStatusCode.BadRequest)
            : FakeHttp.Json("""{"access_token":"ms","refresh_token":"rt"}""");
        _backend.On("POST /api/auth/microsoft", """{"token":"jwt1","accountId":"pt1","username":"Steve"}""");
        var copied = new List<string>();
        // FailingBroker throws on the interactive call, so the view model has to fall back to the
        // device code flow. copyToClipboard records the user code it copies.
        var vm = new MicrosoftLoginViewModel(_auth, new FailingBroker(), Loc,
            new PellaTiaSessionService(_backend.Client(), _accounts, _tokens), copyToClipboard: copied.Add);
        var phases = new List<MicrosoftLoginPhase>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Phase))
            {
                phases.Add(vm.Phase);
            }
        };
        Account? signedIn = null;
        vm.Succeeded += (_, account) => signedIn = account;

        await vm.StartCommand.ExecuteAsync(null);

        // Phases are captured from PropertyChanged, so this order is the sequence the UI sees,
        // with no Failed step in between.
        Assert.Equal([MicrosoftLoginPhase.FetchingCode, MicrosoftLoginPhase.WaitingForUser, MicrosoftLoginPhase.Completing,
            MicrosoftLoginPhase.Done], phases);
        Assert.Equal(["AB-12"], copied);
        var stored = Assert.Single(_accounts.GetAll());
        Assert.Equal(stored, signedIn);
        Assert.Equal(("Steve", "0123456789abcdef0123456789abcdef", AccountType.Microsoft, AuthProvider.DeviceCode, "pt1", "slim", true),
            (stored.Username, stored.Uuid, stored.AccountType, stored.AuthProvider, stored.PellaTiaAccountId, stored.SkinVariant, stored.IsDefault));
        // The refresh token comes from the second poll and the Minecraft token from
        // login_with_xbox. The backend JWT is stored under the backend account id pt1, not the
        // local account id.
        Assert.Equal(("rt", McJwt, "jwt1"),
            (_tokens.GetMicrosoftRefreshToken(stored.Id), _tokens.GetMinecraftAccessToken(stored.Id), _tokens.GetPellaTiaToken("pt1")));
        var polls = _http.Requests.Where(r => r.Request.RequestUri!.AbsolutePath == TokenPath).ToList();
        Assert.Equal(2, polls.Count);
        Assert.Contains("device_code=dc", polls[0].Body);
        // The Xbox user call wraps the Microsoft access token ms as d=ms.
        Assert.Contains("\"RpsTicket\":\"d=ms\"", Body("/user/authenticate"));
        Assert.Contains("\"RelyingParty\":\"rp://api.minecraftservices.com/\"", Body("/xsts/authorize"));
        // The identity token combines the user hash uh with the XSTS token xsts.
        Assert.Equal("""{"identityToken":"XBL3.0 x=uh;xsts"}""", Body("/authentication/login_with_xbox"));

        await _auth.SignOutAsync(stored);
        // Signing out clears both the Microsoft refresh token and the Minecraft token for the
        // account.
        Assert.Equal((null, null), (_tokens.GetMicrosoftRefreshToken(stored.Id), _tokens.GetMinecraftAccessToken(stored.Id)));
    }

    [Fact]
    public async Task Microsoft_sign_in_ends_in_Done_unclaimed_when_the_backend_fails()
    {
        // A 503 on the claim still ends in Done with no error text, and Succeeded is still raised
        // with an account that has no backend id.
        _backend.On("POST /api/auth/microsoft", "", HttpStatusCode.ServiceUnavailable);
        var vm = new MicrosoftLoginViewModel(_auth, new FailingBroker(), Loc,
            new PellaTiaSessionService(_backend.Client(), _accounts, _tokens), copyToClipboard: _ => { });
        Account? signedIn = null;
        vm.Succeeded += (_, account) => signedIn = account;

        await vm.StartCommand.ExecuteAsync(null);

        Assert.Equal((MicrosoftLoginPhase.Done, null), (vm.Phase, vm.ErrorText));
        Assert.Equal(("Steve", null), (signedIn?.Username, signedIn?.PellaTiaAccountId));
    }

    [Fact]
    public async Task A_claim_that_throws_fails_the_sign_in_without_Succeeded()
    {
        // The body { cannot be parsed. Unlike the 503 above, this makes the whole sign-in fail,
        // and Succeeded is never raised.
        _backend.On("POST /api/auth/microsoft", "{");
        var vm = new MicrosoftLoginViewModel(_auth, new FailingBroker(), Loc,
            new PellaTiaSessionService(_backend.Client(), _accounts, _tokens), copyToClipboard: _ => { });
        Account? signedIn = null;
        vm.Succeeded += (_, account) => signedIn = account;

        await vm.StartCommand.ExecuteAsync(null);

        Assert.Equal((MicrosoftLoginPhase.Failed, null), (vm.Phase, signedIn));
    }

    [Fact]
    public async Task An_xsts_refusal_gives_its_reason_and_the_limit_refuses_a_21st_account()
    {
        var xsts = _answers["/xsts/authorize"];
        // An XSTS refusal with status 401 and an XErr value is expected to become a retryable
        // MicrosoftAuthException carrying the NoXbox reason key, with no account stored.
        _answers["/xsts/authorize"] = () => FakeHttp.Json("""{"XErr":2148916233}""", HttpStatusCode.Unauthorized);
        var ex = await Assert.ThrowsAsync<MicrosoftAuthException>(SignInAsync);
        Assert.Equal(("Auth.Ms.Error.NoXbox", true), (ex.ReasonKey, ex.Retryable));
        Assert.Empty(_accounts.GetAll());

        _answers["/xsts/authorize"] = xsts;
        // This fills the store to MaxAccounts directly. The assertion after the failed sign-in
        // shows that this limit is 20.
        for (var i = 0; i < AccountStore.MaxAccounts; i++)
        {
            _accounts.AddOrUpdate(new Account { Id = $"a{i}", Username = $"P{i}", Uuid = $"u{i}" });
        }

        await Assert.ThrowsAsync<AccountLimitReachedException>(SignInAsync);
        // The refused sign-in must leave the store at exactly the limit.
        Assert.Equal(20, _accounts.GetAll().Count);
    }

    [Fact]
    public async Task An_expiring_Minecraft_token_is_renewed_else_the_account_must_sign_in_again()
    {
        _accounts.AddOrUpdate(new Account { Id = "ms1", Username = "Steve", Uuid = "u", AccountType = AccountType.Microsoft });
        // The stored Minecraft token expires in one minute, which the service treats as expiring,
        // so it refreshes with rt and stores the new pair McJwt and rt2.
        _tokens.SetMinecraftAccessToken("ms1", Jwt(DateTimeOffset.UtcNow.AddMinutes(1)));
        _tokens.SetMicrosoftRefreshToken("ms1", "rt");

        Assert.Equal(McJwt, await _auth.GetMinecraftAccessTokenAsync("ms1", default));
        Assert.Equal((McJwt, "rt2"), (_tokens.GetMinecraftAccessToken("ms1"), _tokens.GetMicrosoftRefreshToken("ms1")));
        Assert.Contains("refresh_token=rt", Body(TokenPath));
        var calls = _http.Requests.Count;
        Assert.Equal(McJwt, await _auth.GetMinecraftAccessTokenAsync("ms1", default));
        // With the fresh 24-hour token stored, a second call returns it without sending any
        // request.
        Assert.Equal(calls, _http.Requests.Count);

        // An unreadable token forces a refresh. The invalid_grant answer then makes the call
        // return null and flags the account as needing to sign in again.
        _tokens.SetMinecraftAccessToken("ms1", "not-a-jwt");
        _answers[TokenPath] = () => FakeHttp.Json("""{"error":"invalid_grant"}""", HttpStatusCode.BadRequest);
        Assert.Null(await _auth.GetMinecraftAccessTokenAsync("ms1", default));
        Assert.True(_accounts.GetById("ms1")!.NeedsReauth);
    }

    [Fact]
    public async Task Offline_sign_in_adds_an_offline_profile_and_with_a_password_the_backend_account()
    {
        // Username only, with no password, so the first SignIn adds a plain offline profile.
        var vm = new OfflineLoginViewModel(_accounts, _backend.Client(),
            new PellaTiaSessionService(_backend.Client(), _accounts, _tokens), Loc) { Username = "Notch" };
        var added = new List<Account>();
        vm.Succeeded += (_, account) => added.Add(account);

        await vm.SignInCommand.ExecuteAsync(null);
        // The UUID is computed from the name alone, so this value is fixed for Notch.
        Assert.Equal(("b50ad385-829d-3141-a216-7e7d7539ba7f", AccountType.Offline), (added[0].Uuid, added[0].AccountType));

        vm.Password = "bad";
        // A 401 from the login endpoint is shown as the wrong-password text, and no second account
        // is added.
        _backend.On("POST /api/auth/login", "", HttpStatusCode.Unauthorized);
        await vm.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Wrong password.", vm.ErrorText);

        vm.Password = "good";
        _backend.On("POST /api/auth/login", """{"token":"jwt2","accountId":"pt2","username":"Notch"}""");
        await vm.SignInCommand.ExecuteAsync(null);
        var account = Assert.Single(_accounts.GetAll());
        Assert.Equal(account, added[1]);
        // A successful backend login converts the existing offline profile in place: same Id, now
        // typed PellaTia, with its backend id and JWT stored.
        Assert.Equal((added[0].Id, AccountType.PellaTia, "pt2"), (account.Id, account.AccountType, account.PellaTiaAccountId));
        Assert.Equal("jwt2", _tokens.GetPellaTiaToken("pt2"));
    }

    [Fact]
    public async Task A_broker_account_reaches_Xbox_and_renews_its_Minecraft_token_through_the_broker()
    {
        // Signs in through the broker path with home account home1, which SilentBroker accepts.
        var account = await _auth.CompleteWamAuthenticationAsync("wam", "home1", new Progress<MicrosoftAuthStep>(), default);
        _tokens.SetMinecraftAccessToken(account.Id, Jwt(DateTimeOffset.UtcNow.AddMinutes(1)));

        Assert.Equal("Gamer", (await _auth.GetXboxSocialContextAsync(account.Id))?.Gamertag);
        // The Xbox social call got its ticket from the broker's silent call, not from a Microsoft
        // token.
        Assert.Contains("\"RpsTicket\":\"d=silent\"", Body("/user/authenticate"));
        Assert.Equal(McJwt, await _auth.GetMinecraftAccessTokenAsync(account.Id, default));
        Assert.False(_accounts.GetById(account.Id)!.NeedsReauth);
        // Renewing the one-minute token went through the broker, so the token endpoint was never
        // called.
        Assert.DoesNotContain(_http.Requests, r => r.Request.RequestUri!.AbsolutePath == TokenPath);
    }

    [Fact]
    public async Task Offline_sign_in_shows_the_unreachable_text_for_a_server_error_and_a_timeout()
    {
        // Every request on this client throws TaskCanceledException, which stands for a timeout.
        var timeout = new PellaTiaApiClient(new HttpClient(new FakeHttp(_ => throw new TaskCanceledException())), "https://backend.test");
        // One client answers 500 and the other times out. Both must lead to the same unreachable
        // text, not the wrong-password text.
        foreach (var api in new[] { _backend.On("POST /api/auth/login", "", HttpStatusCode.InternalServerError).Client(), timeout })
        {
            var vm = new OfflineLoginViewModel(_accounts, api, new PellaTiaSessionService(api, _accounts, _tokens), Loc)
            {
                Username = "Notch",
                Password = "good",
            };

            await vm.SignInCommand.ExecuteAsync(null);

            Assert.Equal("PellaTia can't be reached right now. Try again later.", vm.ErrorText);
        }
    }

    /// <summary>
    /// Starts the flow after the Microsoft token step, so only the Xbox, XSTS and Minecraft answers
    /// matter.
    /// </summary>
    private Task<Account> SignInAsync() =>
        _auth.CompleteAuthenticationAsync(new MicrosoftToken("ms", "rt"), new Progress<MicrosoftAuthStep>(), default);

    /// <summary>
    /// Returns the body of the most recent request to the path. It throws if the path was never
    /// called.
    /// </summary>
    private string? Body(string path) => _http.Requests.Last(r => r.Request.RequestUri!.AbsolutePath == path).Body;

    /// <summary>
    /// Builds a token whose middle part is base64url JSON holding only exp in Unix seconds. The
    /// outer parts are filler, so the token is only good for checks that read the expiry.
    /// </summary>
    private static string Jwt(DateTimeOffset expires) =>
        "h." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"exp":{{expires.ToUnixTimeSeconds()}}}""")) + ".s";

    /// <summary>
    /// Both calls throw BrokerAuthException, so the view model falls back to the device code flow.
    /// </summary>
    private sealed class FailingBroker : IBrokerAuthService
    {
        public Task<BrokerTokenResult?> AcquireTokenInteractiveAsync(CancellationToken ct) =>
            throw new BrokerAuthException("No broker here.");

        public Task<string> AcquireTokenSilentAsync(string homeAccountId, CancellationToken ct) =>
            throw new BrokerAuthException("No broker here.");
    }

    /// <summary>Answers the silent call only for the one account it signed in.</summary>
    private sealed class SilentBroker(string homeAccountId) : IBrokerAuthService
    {
        /// <summary>
        /// The interactive call is never used, because the test calls
        /// CompleteWamAuthenticationAsync directly.
        /// </summary>
        public Task<BrokerTokenResult?> AcquireTokenInteractiveAsync(CancellationToken ct) => throw new NotSupportedException();

        public Task<string> AcquireTokenSilentAsync(string id, CancellationToken ct) =>
            id == homeAccountId ? Task.FromResult("silent") : throw new BrokerAuthException("Unknown account.");
    }
}
