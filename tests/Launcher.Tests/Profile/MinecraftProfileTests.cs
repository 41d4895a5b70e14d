using System.Buffers.Text;
using System.Net;
using System.Text;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.MinecraftServices;
using Launcher.Tests.Backend;

namespace Launcher.Tests.Profile;

public class MinecraftProfileTests : IDisposable
{
    private const string ProfileJson = """
        {"id":"u1","name":"Steve","skins":[{"id":"s1","state":"ACTIVE","url":"https://t.test/s1","variant":"SLIM"}],
         "capes":[{"id":"c1","state":"ACTIVE","url":"https://t.test/c1","alias":"Migrator"},{"id":"c2","state":"INACTIVE","url":"https://t.test/c2","alias":"Vanilla"}]}
        """;

    private readonly TempDir _dir = new();
    private readonly MemoryTokenStore _tokens = new();
    private readonly FakeBackend _backend = new();
    private readonly AccountStore _accounts;
    private readonly FakeHttp _http;
    private readonly MinecraftServicesClient _client;
    private readonly SkinLibraryStore _library;
    private readonly MinecraftProfileService _profiles;
    private readonly Account _account;

    /// <summary>The Minecraft services, by "METHOD /path"; anything else is a 500.</summary>
    private readonly Dictionary<string, Func<HttpResponseMessage>> _answers = new()
    {
        ["GET /minecraft/profile"] = () => FakeHttp.Json(ProfileJson),
    };

    public MinecraftProfileTests()
    {
        _accounts = new AccountStore(_dir.File("accounts.json"));
        _account = _accounts.AddOrUpdate(new Account { Id = "ms1", Username = "Steve", Uuid = "u1", AccountType = AccountType.Microsoft });
        var exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        _tokens.SetMinecraftAccessToken("ms1", "h." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes($$"""{"exp":{{exp}}}""")) + ".s");
        _http = new FakeHttp(r => _answers.TryGetValue($"{r.Method} {r.RequestUri!.AbsolutePath}", out var answer)
            ? answer()
            : new HttpResponseMessage(HttpStatusCode.InternalServerError));
        _client = new MinecraftServicesClient(_http.Client(), new MicrosoftAuthService(_http.Client(), _accounts, _tokens, null!));
        _library = new SkinLibraryStore(_dir.File("library"));
        _profiles = new MinecraftProfileService(_client, _library, _accounts, _backend.Client(), _tokens);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Loading_a_Microsoft_profile_gives_name_skins_capes_and_ownership_with_the_account_token()
    {
        _answers["GET /entitlements/mcstore"] = () => FakeHttp.Json("""{"items":[{"name":"product_minecraft"},{"name":"game_minecraft"}]}""");

        var profile = await _client.GetProfileAsync(_account, false);
        var ownership = await _client.CheckOwnershipAsync(_account);

        Assert.Equal("Steve", profile.Name);
        Assert.Equal(("ACTIVE", "https://t.test/s1", "SLIM"), (profile.Skins![0].State, profile.Skins[0].Url, profile.Skins[0].Variant));
        Assert.Equal(["Migrator", "Vanilla"], profile.Capes!.Select(c => c.Alias));
        Assert.Equal(new MinecraftOwnership(true, OwnershipSource.ClassicLicense), ownership);
        Assert.All(_http.Requests, r => Assert.Equal(_tokens.GetMinecraftAccessToken("ms1"), r.Request.Headers.Authorization!.Parameter));

        // Cached until forced.
        await _client.GetProfileAsync(_account, false);
        Assert.Equal(2, _http.Requests.Count);
        await _client.GetProfileAsync(_account, true);
        Assert.Equal(3, _http.Requests.Count);
    }

    [Theory]
    [InlineData("""{"items":[{"name":"game_minecraft"}]}""", HttpStatusCode.OK, true, OwnershipSource.MinecraftStore)]
    [InlineData("""{"items":[]}""", HttpStatusCode.OK, true, OwnershipSource.Profile)]
    [InlineData("""{"items":[]}""", HttpStatusCode.NotFound, false, OwnershipSource.None)]
    public async Task Ownership_is_what_the_entitlements_and_the_profile_say(
        string entitlements, HttpStatusCode profileStatus, bool owns, OwnershipSource source)
    {
        _answers["GET /entitlements/mcstore"] = () => FakeHttp.Json(entitlements);
        _answers["GET /minecraft/profile"] = () => FakeHttp.Json(ProfileJson, profileStatus);

        Assert.Equal(new MinecraftOwnership(owns, source), await _client.CheckOwnershipAsync(_account, force: true));
    }

    [Fact]
    public async Task An_expired_sign_in_or_a_refused_token_is_an_auth_failure()
    {
        _answers["GET /minecraft/profile"] = () => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        Assert.Equal("McApi.Error.Auth", (await Assert.ThrowsAsync<MinecraftServicesException>(() => _client.GetProfileAsync(_account, true))).ReasonKey);

        _tokens.SetMinecraftAccessToken("ms1", null);
        Assert.Equal("McApi.Error.Auth", (await Assert.ThrowsAsync<MinecraftServicesException>(() => _client.GetProfileAsync(_account, true))).ReasonKey);
        Assert.True(_accounts.GetById("ms1")!.NeedsReauth);
    }

    [Fact]
    public async Task Applying_a_skin_uploads_png_and_variant_keeps_it_in_the_library_and_mirrors_it_to_the_backend()
    {
        _answers["POST /minecraft/profile/skins"] = () => FakeHttp.Json(ProfileJson.Replace("s1", "s2"));
        _backend.On("POST /api/skins", "{}");
        var png = "fake-png"u8.ToArray();
        var linked = _accounts.AddOrUpdate(_account with { PellaTiaAccountId = "pt1" });
        _tokens.SetPellaTiaToken("pt1", "jwt1");

        var result = await _profiles.ApplySkinAsync(linked, png, SkinVariant.Slim, "Mine", "https://skins.test/mine.png");

        var upload = _http.Requests.Single().Body!;
        Assert.Contains("name=variant", upload);
        Assert.Contains("slim", upload);
        Assert.Contains("fake-png", upload);
        Assert.True(result.AppliedToPellaTia);
        var (call, bearer, body) = _backend.Requests.Single();
        Assert.Equal(("POST /api/skins", "jwt1"), (call, bearer));
        Assert.Contains(Convert.ToBase64String(png), body);
        Assert.Contains("\"variant\":\"slim\"", body);
        Assert.Equal("https://t.test/s2", _accounts.GetById("ms1")!.SkinUrl);
        var entry = Assert.Single(await _library.ListAsync());
        Assert.Equal(("Mine", "slim", "https://skins.test/mine.png"), (entry.Name, entry.Variant, entry.SourceUrl));

        // Without a backend link, or when the backend fails, Minecraft alone has it.
        Assert.False((await _profiles.ApplySkinAsync(_account with { PellaTiaAccountId = null }, png, SkinVariant.Classic, null, null)).AppliedToPellaTia);
        _backend.On("POST /api/skins", "", HttpStatusCode.BadGateway);
        Assert.False((await _profiles.ApplySkinAsync(linked, png, SkinVariant.Classic, null, null)).AppliedToPellaTia);
    }

    [Fact]
    public async Task Name_check_and_rename_answer_free_taken_and_refused_names()
    {
        _answers["GET /minecraft/profile/name/Alex/available"] = () => FakeHttp.Json("""{"status":"AVAILABLE"}""");
        _answers["GET /minecraft/profile/name/Notch/available"] = () => FakeHttp.Json("""{"status":"DUPLICATE"}""");
        _answers["GET /minecraft/profile/name/x/available"] = () => FakeHttp.Json("""{"status":"NOT_ALLOWED"}""");
        _answers["PUT /minecraft/profile/name/Alex"] = () => FakeHttp.Json(ProfileJson.Replace("Steve", "Alex"));
        _answers["PUT /minecraft/profile/name/Notch"] = () => FakeHttp.Json("""{"error":"FORBIDDEN"}""", HttpStatusCode.Forbidden);
        _answers["GET /minecraft/profile/namechange"] = () => FakeHttp.Json("""{"changedAt":"2024-05-01T10:00:00Z","nameChangeAllowed":false}""");

        Assert.Equal(NameAvailability.Available, await _client.CheckNameAvailabilityAsync(_account, "Alex"));
        Assert.Equal(NameAvailability.Taken, await _client.CheckNameAvailabilityAsync(_account, "Notch"));
        Assert.Equal(NameAvailability.NotAllowed, await _client.CheckNameAvailabilityAsync(_account, "x"));

        Assert.Equal("McProfile.Name.NotAllowed",
            (await Assert.ThrowsAsync<MinecraftServicesException>(() => _profiles.ChangeNameAsync(_account, "Notch"))).ReasonKey);
        Assert.Equal("Steve", _accounts.GetById("ms1")!.Username);
        Assert.Equal("Alex", (await _profiles.ChangeNameAsync(_account, "Alex")).Name);
        Assert.Equal("Alex", _accounts.GetById("ms1")!.Username);

        Assert.Equal(new NameChangeInfo(false, DateTimeOffset.Parse("2024-05-31T10:00:00Z")), await _client.GetNameChangeInfoAsync(_account));
    }

    [Fact]
    public async Task Gift_codes_are_checked_without_redeeming()
    {
        _answers["GET /productvoucher/GOOD-CODE"] = () => FakeHttp.Json("""{"voucherInfo":{"productVariant":"minecraft"}}""");
        _answers["GET /productvoucher/USED-CODE"] = () => FakeHttp.Json("""{"error":"NOT_FOUND"}""", HttpStatusCode.NotFound);

        Assert.Equal(new GiftCodeCheck(true, "minecraft"), await _client.CheckGiftCodeAsync(_account, "GOOD-CODE"));
        Assert.Equal(new GiftCodeCheck(false, null), await _client.CheckGiftCodeAsync(_account, "USED-CODE"));
        Assert.All(_http.Requests, r => Assert.Equal(HttpMethod.Get, r.Request.Method));
    }

    [Fact]
    public async Task Skin_library_add_rename_remove_round_trip()
    {
        await _library.AddAsync([1, 2, 3], "classic", "First", null);
        await _library.AddAsync([4, 5, 6], "slim", null, "https://skins.test/b.png");
        await _library.AddAsync([1, 2, 3], "slim", "Again", null);

        var entries = await new SkinLibraryStore(_dir.File("library")).ListAsync();
        Assert.Equal(2, entries.Count);
        var first = entries.Single(e => e.Name == "First");
        Assert.Equal([1, 2, 3], await _library.ReadPngAsync(first.Id));
        Assert.True(File.Exists(_library.PngPath(first.Id)));

        await _library.RenameAsync(first.Id, "Renamed");
        await _library.RemoveAsync(entries.Single(e => e.Name is null).Id);

        var left = Assert.Single(await _library.ListAsync());
        Assert.Equal(("Renamed", "classic"), (left.Name, left.Variant));
        Assert.Null(await _library.ReadPngAsync(entries.Single(e => e.Name is null).Id));
    }

    [Fact]
    public async Task Offline_profile_activation_by_email_code_stores_the_session()
    {
        var offline = _accounts.AddOrUpdate(new Account { Id = "o1", Username = "Alex", Uuid = "u2", AccountType = AccountType.Offline });
        _backend.On("POST /api/auth/email-code/verify", """{"token":"jwt2","accountId":"pt2","username":"Alex"}""");
        var api = _backend.Client();

        new PellaTiaSessionService(api, _accounts, _tokens).ApplySession(offline, await api.VerifyEmailLoginAsync("Alex", "123456"));

        Assert.Equal("""{"username":"Alex","code":"123456"}""", _backend.Requests.Single().Body);
        Assert.Equal(("pt2", AccountType.PellaTia), (_accounts.GetById("o1")!.PellaTiaAccountId, _accounts.GetById("o1")!.AccountType));
        Assert.Equal("jwt2", _tokens.GetPellaTiaToken("pt2"));
    }

    [Fact]
    public async Task Mojang_name_check_answers_unknown_instead_of_throwing()
    {
        HttpClient Answer(Func<HttpResponseMessage> respond) => new FakeHttp(_ => respond()).Client();

        Assert.Equal(MojangNameStatus.Taken, await MojangNameCheck.CheckAsync("Notch", Answer(() => FakeHttp.Json("""{"id":"x","name":"Notch"}"""))));
        Assert.Equal(MojangNameStatus.Free, await MojangNameCheck.CheckAsync("Free", Answer(() => new HttpResponseMessage(HttpStatusCode.NotFound))));
        Assert.Equal(MojangNameStatus.Unknown, await MojangNameCheck.CheckAsync("x", Answer(() => new HttpResponseMessage(HttpStatusCode.TooManyRequests))));
        Assert.Equal(MojangNameStatus.Unknown, await MojangNameCheck.CheckAsync("x", Answer(() => throw new HttpRequestException("offline"))));
    }
}
