/*
 * Tests PellaTiaSessionService, which ties the API client, the account store and the token store
 * together. Each test seeds an account in a file-backed AccountStore and registers backend
 * answers. It then runs one service method and checks the request sent, the returned value, the
 * account as re-read from the store, and the token saved under the PellaTia account id.
 */
using System.Net;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;

namespace Launcher.Tests.Backend;

public class PellaTiaSessionServiceTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeBackend _backend = new();
    private readonly MemoryTokenStore _tokens = new();
    private readonly AccountStore _accounts;
    private readonly PellaTiaSessionService _sessions;

    /// <summary>
    /// Each test gets its own accounts.json in a temporary directory. The service shares the same
    /// store and token objects that the assertions read.
    /// </summary>
    public PellaTiaSessionServiceTests()
    {
        _accounts = new AccountStore(_dir.File("accounts.json"));
        _sessions = new PellaTiaSessionService(_backend.Client(), _accounts, _tokens);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task EnsureClaimed_confirms_the_Microsoft_account_and_stores_token_and_account()
    {
        var account = _accounts.AddOrUpdate(new Account { Id = "ms1", Username = "Steve", Uuid = "mc1", AccountType = AccountType.Microsoft });
        _backend.On("POST /api/auth/microsoft", """{"token":"jwt1","accountId":"pt1","username":"Steve"}""");

        // Without a Minecraft access token for ms1, the service returns null and sends nothing.
        Assert.Null(await _sessions.EnsureClaimedAsync(account, default));
        Assert.Empty(_backend.Requests);

        _tokens.SetMinecraftAccessToken("ms1", "mc-token");
        var claimed = await _sessions.EnsureClaimedAsync(account, default);

        // The stored Minecraft token is posted with no bearer header. The account keeps its
        // Microsoft type while gaining the PellaTia id.
        Assert.Equal(("POST /api/auth/microsoft", null, """{"accessToken":"mc-token"}"""), _backend.Requests.Single());
        Assert.Equal(("pt1", AccountType.Microsoft), (claimed!.PellaTiaAccountId, claimed.AccountType));
        Assert.Equal("pt1", _accounts.GetById("ms1")!.PellaTiaAccountId);
        Assert.Equal("jwt1", _tokens.GetPellaTiaToken("pt1"));
    }

    /// <summary>
    /// Each backend status string maps to one OfflineActivation value, and a 502 with an empty body
    /// maps to Offline.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"status":"verified","token":"jwt1","accountId":"pt1"}""", OfflineActivation.Verified)]
    [InlineData(HttpStatusCode.OK, """{"status":"password"}""", OfflineActivation.PasswordChallenge)]
    [InlineData(HttpStatusCode.OK, """{"status":"email"}""", OfflineActivation.EmailCodeChallenge)]
    [InlineData(HttpStatusCode.OK, """{"status":"microsoft"}""", OfflineActivation.Microsoft)]
    [InlineData(HttpStatusCode.OK, """{"status":"claim"}""", OfflineActivation.ClaimRequired)]
    [InlineData(HttpStatusCode.BadGateway, "", OfflineActivation.Offline)]
    public async Task TryActivate_names_the_stage_the_backend_asks_for(HttpStatusCode status, string json, OfflineActivation expected)
    {
        var account = _accounts.AddOrUpdate(new Account { Id = "o1", Username = "Steve", Uuid = "u1", AccountType = AccountType.Offline });
        _backend.On("POST /api/auth/offline", json, status);

        Assert.Equal(expected, await _sessions.TryActivateAsync(account, default));
        Assert.Equal("""{"username":"Steve"}""", _backend.Requests.Single().Body);
        var stored = _accounts.GetById("o1")!;
        var verified = expected == OfflineActivation.Verified;
        // Only a verified answer turns the account into a PellaTia account with its id and stores
        // the token. Every other stage leaves the account offline with no token.
        Assert.Equal(verified ? ("pt1", AccountType.PellaTia) : (null, AccountType.Offline), (stored.PellaTiaAccountId, stored.AccountType));
        Assert.Equal(verified ? "jwt1" : null, _tokens.GetPellaTiaToken("pt1"));
        if (verified)
        {
            // Activating the already verified account again reports AlreadyVerified.
            Assert.Equal(OfflineActivation.AlreadyVerified, await _sessions.TryActivateAsync(stored, default));
        }
    }

    [Fact]
    public async Task AutoLogin_recovers_the_imported_account_or_throws()
    {
        _accounts.AddOrUpdate(new Account { Id = "i1", Username = "Steve", Uuid = "u1", AccountType = AccountType.PellaTia, NeedsReauth = true });
        _backend.On("POST /api/auth/offline", """{"status":"password"}""");

        // A password challenge cannot finish an automatic login, so the call throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sessions.AutoLoginAsync("Steve", default));

        // On replaces the earlier answer for the same call.
        _backend.On("POST /api/auth/offline", """{"status":"verified","token":"jwt1","accountId":"pt1"}""");
        // The lowercase name still finds the account stored as Steve.
        await _sessions.AutoLoginAsync("steve", default);

        var stored = _accounts.GetById("i1")!;
        // Success clears NeedsReauth and records the PellaTia id on the imported account.
        Assert.Equal(("pt1", false), (stored.PellaTiaAccountId, stored.NeedsReauth));
        Assert.Equal("jwt1", _tokens.GetPellaTiaToken("pt1"));
    }
}
