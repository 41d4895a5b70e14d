/*
 * Drives PellaTiaApiClient against FakeBackend, one feature area per test. Each test registers
 * canned JSON for the exact calls it expects, makes the client calls, then checks both the
 * recorded requests (call key, bearer token, JSON body) and the records parsed from the answers.
 * Because answers are keyed by method, path and query, a wrong route or query string shows up as a
 * 404 rather than a quiet mismatch. Request indices follow the order of the awaited calls. The
 * last two tests pin down how error statuses are reported.
 */
using System.Net;
using Launcher.Core.Authentication;

namespace Launcher.Tests.Backend;

public class PellaTiaApiClientTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts with an empty
    /// backend and no recorded requests.
    /// </summary>
    private readonly FakeBackend _backend = new();

    [Fact]
    public async Task Friends_and_profile()
    {
        _backend.On("GET /api/friends", """{"friends":[{"uuid":"u2","username":"Alex","isPremium":true,"status":"in_game","gameInfo":{"serverName":"SMP","launcher":"legacy"},"lastOnlineAt":5}]}""")
            .On("GET /api/players/u2/profile?limit=120", """{"username":"Alex","friendsCount":7,"mutual":{"count":3,"sample":[{"username":"Bo"}]},"recentSessions":[{"startedAt":1,"endedAt":2,"durationSec":60,"server":"smp.pellatia.net","open":false,"kind":"pellatia"}],"servers":[{"serverName":"SMP","totalSec":600,"sessions":2,"lastAt":9}]}""");
        var api = _backend.Client();

        // GetFriendsAsync takes only the token, and its GET is recorded with a null body.
        var friend = (await api.GetFriendsAsync("jwt"))!.Friends!.Single();
        // The limit argument becomes the ?limit=120 query that the answer is registered under.
        var profile = (await api.GetPlayerProfileAsync("jwt", "u2", 120))!;

        Assert.Equal(("GET /api/friends", "jwt", null), _backend.Requests[0]);
        // Fields absent from the JSON come back as null, or false for the second flag, while
        // status and gameInfo are read through unchanged.
        Assert.Equal(new FriendEntry("u2", "Alex", null, null, true, false, "in_game", new FriendGameInfo(null, "SMP", null, "legacy"), 5), friend);
        Assert.Equal(7, profile.FriendsCount);
        Assert.Equal("Bo", profile.Mutual!.Sample!.Single().Username);
        Assert.Equal(new PlayerSessionEntry(1, 2, 60, "smp.pellatia.net", null, false, "pellatia"), profile.RecentSessions!.Single());
        Assert.Equal(new PlayerServerTotal(null, "SMP", 600, 2, 9), profile.Servers!.Single());
    }

    [Fact]
    public async Task Direct_messages()
    {
        _backend.On("GET /api/dm/threads", """{"threads":[{"otherAccountId":"b","otherUsername":"Bo","lastMessageAt":3,"unreadCount":2}]}""")
            .On("GET /api/dm/threads/b/messages?before=1000", """{"messages":[{"id":"m1","senderAccountId":"b","content":"yo","sentAt":900}],"hasMore":true}""")
            .On("POST /api/dm/threads/b/messages", """{"id":"m2","senderAccountId":"a","recipientAccountId":"b","content":"hi","sentAt":1001}""");
        var api = _backend.Client();

        var thread = (await api.GetDmThreadsAsync("jwt", default))!.Threads!.Single();
        // 1000 becomes the ?before=1000 query, and hasMore is read from the page object.
        var page = (await api.GetDmHistoryAsync("jwt", "b", 1000))!;
        var sent = await api.SendDmAsync("jwt", "b", "hi");

        Assert.Equal(new DmThread("b", "Bo", 3, null, null, 2), thread);
        Assert.True(page.HasMore);
        Assert.Equal(900, page.Messages!.Single().SentAt);
        // The send is the third request, and its body carries only the message text under content.
        Assert.Equal(("POST /api/dm/threads/b/messages", "jwt", """{"content":"hi"}"""), _backend.Requests[2]);
        Assert.Equal(("m2", 1001L), (sent.Id, sent.SentAt));
    }

    [Fact]
    public async Task Party()
    {
        _backend.On("POST /api/party/invites", """{"id":"p1","leaderAccountId":"a","members":[{"accountId":"a","username":"Me"}]}""")
            .On("GET /api/party", """{"party":null,"invites":[{"partyId":"p9","fromUsername":"Bo","members":["Bo","Cy"]}]}""");
        var api = _backend.Client();

        // PartyInviteAsync posts the friend id as friendUuid and parses the returned party.
        var party = await api.PartyInviteAsync("jwt", "f1", default);
        var mine = await api.GetPartyAsync("jwt", default);

        Assert.Equal(("POST /api/party/invites", "jwt", """{"friendUuid":"f1"}"""), _backend.Requests[0]);
        Assert.Equal(("p1", "Me"), (party!.Id, party.Members!.Single().Username));
        // A JSON null party maps to a null property while the invites alongside it still parse.
        Assert.Null(mine!.Party);
        Assert.Equal(["Bo", "Cy"], mine.Invites!.Single().Members!);
    }

    [Fact]
    public async Task Presence_and_live_server_status()
    {
        // An empty 200 answer is enough for a call whose result is never read.
        _backend.On("POST /api/presence", "")
            .On("GET /api/servers/status", """{"servers":[{"id":"smp","address":"smp.pellatia.net","online":true,"playerCount":4,"maxPlayers":50,"tps":19.9,"players":[{"username":"Bo"}]}]}""");
        var api = _backend.Client();

        // Null arguments are left out of the JSON, so only status and sessionId reach the body, as
        // the request check below shows.
        await api.PostPresenceStatusAsync("jwt", "launcher_idle", null, null, "s1", default);
        // The server status call takes no token.
        var live = (await api.GetServerStatusAsync())!.Servers!.Single();

        Assert.Equal(("POST /api/presence", "jwt", """{"status":"launcher_idle","sessionId":"s1"}"""), _backend.Requests[0]);
        Assert.Equal((4, 50, 19.9, "Bo"), (live.PlayerCount, live.MaxPlayers, live.Tps, live.Players!.Single().Username));
    }

    [Fact]
    public async Task Quests_and_leaderboard()
    {
        _backend.On("GET /api/leaderboard?metric=playtime", """{"entries":[{"rank":1,"name":"Bo","value":7200}],"you":{"rank":12,"name":"Me","value":60}}""")
            .On("GET /api/quests/progress", """{"counters":{"mine":3},"claimed":["q1"],"season":{"name":"S1","completed":2,"total":9,"endAt":"2030-01-01T00:00:00Z","tiers":[{"n":1,"key":"t1","threshold":2}],"claimedTiers":[]}}""")
            .On("POST /api/quests/q2/claim", "");
        var api = _backend.Client();

        // The metric argument becomes the ?metric=playtime query.
        var board = (await api.GetLeaderboardAsync("jwt", "playtime"))!;
        var progress = (await api.GetQuestProgressAsync("jwt"))!;
        await api.ClaimQuestAsync("jwt", "q2");

        Assert.Equal(new LeaderboardEntry(1, "Bo", 7200), board.Entries!.Single());
        Assert.Equal(12, board.You!.Rank);
        // Counters parse as a dictionary keyed by counter name, and the endAt ISO string becomes a
        // DateTimeOffset at UTC.
        Assert.Equal(3, progress.Counters!["mine"]);
        Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), progress.Season!.EndAt);
        Assert.Equal("t1", progress.Season.Tiers!.Single().Key);
        // Claiming posts with the bearer token but no body.
        Assert.Equal(("POST /api/quests/q2/claim", "jwt", null), _backend.Requests[2]);
    }

    [Fact]
    public async Task Shop_and_pearls()
    {
        _backend.On("GET /api/wardrobe/catalog", """[{"cosmeticId":"cape_a","name":"Cape","type":"cape","rarity":"rare"}]""")
            .On("POST /api/wardrobe/toggle", """{"equipped":["cape_a"]}""")
            .On("POST /api/pearls/checkout", """{"url":"https://pay.test/c1"}""");
        var api = _backend.Client();

        // The catalog answer is a bare JSON array rather than an object, and it is fetched without
        // a token.
        var item = (await api.GetWardrobeCatalogAsync()).Single();
        var wardrobe = await api.ToggleWardrobeEquipAsync("jwt", "cape_a", "mc1");
        // The checkout result is just the url string taken from the answer.
        var url = await api.CreatePearlCheckoutAsync("jwt", "PEARL_5", "pln");

        Assert.Equal(("cape_a", "rare"), (item.CosmeticId, item.Rarity));
        Assert.Equal(("POST /api/wardrobe/toggle", "jwt", """{"cosmeticId":"cape_a","mcUuid":"mc1"}"""), _backend.Requests[1]);
        Assert.Equal(["cape_a"], wardrobe.Equipped!);
        Assert.Equal(("POST /api/pearls/checkout", "jwt", """{"packageId":"PEARL_5","currency":"pln"}"""), _backend.Requests[2]);
        Assert.Equal("https://pay.test/c1", url);
    }

    [Fact]
    public async Task Skins()
    {
        _backend.On("POST /api/skins", "").On("GET /api/skins/latest", """{"url":"https://skins.test/s.png"}""");
        var api = _backend.Client();

        // The byte array is sent as an encoded string under png, next to variant and username.
        await api.UploadSkinAsync("jwt", [1, 2, 3], "slim", "Me");

        Assert.Equal(("POST /api/skins", "jwt", """{"png":"AQID","variant":"slim","username":"Me"}"""), _backend.Requests[0]);
        // A second client built on the same handler still finds the registered answer, because
        // answers live on FakeBackend and not on the client.
        Assert.Equal("https://skins.test/s.png", await _backend.Client().GetSkinUrlAsync("jwt"));
    }

    [Fact]
    public async Task Activation_and_migration()
    {
        _backend.On("POST /api/auth/login", """{"token":"t1","accountId":"acc1","username":"Me"}""")
            .On("POST /api/account/premium-migration", "")
            .On("GET /api/account/premium-migration", """{"status":"done","oldName":"Me","newName":"MePremium"}""");
        var api = _backend.Client();

        // Login sends no bearer token, only the credentials in the body.
        var session = await api.LoginMinecraftAsync("Me", "pw");
        // The first argument goes out as the bearer token and the second goes out as oldToken in
        // the body.
        await api.RequestPremiumMigrationAsync("new", "old");
        var info = await api.GetPremiumMigrationStatusAsync("new");

        Assert.Equal(("POST /api/auth/login", null, """{"username":"Me","password":"pw"}"""), _backend.Requests[0]);
        Assert.Equal(new PellaTiaAuthResponse("t1", "acc1", "Me", null), session);
        Assert.Equal(("POST /api/account/premium-migration", "new", """{"oldToken":"old"}"""), _backend.Requests[1]);
        Assert.Equal(new PremiumMigrationInfo("done", "Me", "MePremium", null), info);
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden)]
    [InlineData(HttpStatusCode.TooManyRequests)]
    public async Task An_error_status_throws_with_status_and_body(HttpStatusCode status)
    {
        // Registering the send with an error status makes the client throw instead of parsing the
        // answer.
        _backend.On("POST /api/dm/threads/b/messages", """{"error":"nope"}""", status);

        var ex = await Assert.ThrowsAsync<PellaTiaApiException>(() => _backend.Client().SendDmAsync("jwt", "b", "hi"));

        // The exception carries the numeric status and the raw body text.
        Assert.Equal(((int)status, """{"error":"nope"}"""), (ex.StatusCode, ex.Body));
    }

    [Fact]
    public async Task Not_found_is_null_for_a_read_but_throws_for_an_action()
    {
        var api = _backend.Client();

        // Nothing is registered here, so every call gets FakeBackend's empty 404. The profile read
        // returns null, and it is called without a limit.
        Assert.Null(await api.GetPlayerProfileAsync("jwt", "nobody"));
        Assert.Null(await api.PollClaimCodeAsync("c1", default));
        // An action such as accepting a party invite throws on the same 404, and the empty body is
        // reported as null.
        var ex = await Assert.ThrowsAsync<PellaTiaApiException>(() => api.PartyAcceptAsync("jwt", "gone", default));
        Assert.Equal((404, null), (ex.StatusCode, ex.Body));
    }
}
