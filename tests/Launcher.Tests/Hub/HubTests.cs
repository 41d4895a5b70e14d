/*
 * Checks the server hub view models against a scripted fake backend. The constructor signs in one
 * account, stores its backend token under the account's linked id, and registers the quest
 * definitions and progress; each test then adds the routes it needs. Each test runs a refresh or a
 * command and checks both the view model state and the requests the backend recorded. The test
 * class itself serves as the server-status and quick-join services, so it can count joins. Signing
 * out is simulated by removing the account from the store, and the view models are expected to
 * react to that without another refresh.
 */
using System.Globalization;
using System.Net;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Tests.Backend;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Tests.Hub;

/// <summary>
/// Passed as `this` wherever a status or quick-join service is needed: pings always report offline,
/// and joins only increment a counter.
/// </summary>
public sealed class HubTests : IDisposable, IServerStatusService, ISmpQuickJoinService
{
    /// <summary>
    /// Four quests: one daily, one weekly, and two one-off milestones that share the group "walk",
    /// with goals of 1000 and 5000.
    /// </summary>
    private const string Defs = """
        {"quests":[
          {"id":"d1","title":"Mine","cadence":"daily","goal":10,"rewardXp":5,"rewardEggs":1},
          {"id":"w1","title":"Fish","cadence":"weekly","goal":5,"rewardXp":5,"rewardEggs":0},
          {"id":"m1","title":"Walk","cadence":"once","group":"walk","goal":1000,"rewardXp":10,"rewardEggs":2},
          {"id":"m2","title":"Walk far","cadence":"once","group":"walk","goal":5000,"rewardXp":20,"rewardEggs":3}]}
        """;

    /// <summary>
    /// Counters are keyed by quest id or by group, so both walk milestones read the same 1800. The
    /// daily is at its goal of 10 and m1 is already claimed. With 3 season quests completed, only
    /// the tier at threshold 3 is reachable. The tiers are listed highest first, so the test can
    /// check that the view model reorders them.
    /// </summary>
    private const string Progress = """
        {"counters":{"d1":10,"walk":1800},"claimed":["m1"],
         "season":{"name":"S1","completed":3,"total":10,"endAt":"2099-01-01T00:00:00Z","claimedTiers":[],
           "tiers":[{"n":2,"key":"t2","threshold":5,"reward":"Cape"},{"n":1,"key":"t1","threshold":3,"reward":"Hat"}]}}
        """;

    private readonly TempDir _dir = new();
    private readonly FakeBackend _backend = new();
    private readonly MemoryTokenStore _tokens = new();
    private readonly AccountStore _accounts;
    private readonly LocalizationService _loc = new(new CultureInfo("en"));
    private readonly NavigationService _nav = new(new ServiceCollection().BuildServiceProvider());
    /// <summary>
    /// Incremented by the quick-join fake, so a milestone's play command can be checked.
    /// </summary>
    private int _joins;

    public HubTests()
    {
        // Each test gets its own accounts file in a temporary directory, which Dispose removes.
        _accounts = new AccountStore(_dir.File("accounts.json"));
        _accounts.AddOrUpdate(new Account { Id = "a1", Username = "Steve", Uuid = "u1", PellaTiaAccountId = "pt1" });
        // The token is keyed by the account's linked id, not its launcher id, and tests check that
        // it is sent as the bearer.
        _tokens.SetPellaTiaToken("pt1", "jwt1");
        // Registered for every test; tests that never touch quests simply never request these
        // routes.
        _backend.On("GET /api/quests", Defs).On("GET /api/quests/progress", Progress);
    }

    public void Dispose() => _dir.Dispose();

    Task<ServerStatus> IServerStatusService.PingAsync(string host, int port) => Task.FromResult(ServerStatus.Offline);

    Task ISmpQuickJoinService.JoinAsync()
    {
        _joins++;
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Hub_loads_news_leaderboard_quests_and_stats_for_the_signed_in_account_and_clears_them_signed_out()
    {
        // 36 hours ahead; the assertion below expects this to show as 2 days left.
        var expires = DateTimeOffset.UtcNow.AddHours(36).ToUnixTimeSeconds();
        var posted = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeSeconds();
        _backend.On("GET /api/news", $$"""{"event":{"title":"Egg hunt","body":"Find eggs","expiresAt":{{expires}}},"news":[{"title":"Patch","body":"Fixes","createdAt":{{posted}}}]}""")
            .On("GET /api/leaderboard?metric=level", """{"entries":[{"rank":1,"name":"Alex","value":12}],"you":{"rank":40,"name":"Steve","value":3}}""")
            .On("GET /api/leveling/Steve", """{"level":3,"xp":40,"xpForLevel":100,"totalXp":340,"playtimeSec":7200,"advancements":12}""")
            .On("GET /api/badges/catalog", """{"categories":{"mining":{"icon":"M","badges":[{"name":"Miner","highestTier":2},{"name":"Digger","highestTier":0}]}}}""");
        var api = _backend.Client();
        // The hub is built from the same api client and stores as its child view models, and a
        // single RefreshAsync is expected to fill news, leaderboard, quests and stats together.
        var hub = new PellaTiaViewModel(
            new ServerNewsViewModel(api, _loc), new ServerLeaderboardViewModel(_accounts, api, _tokens, _loc),
            new ServerQuestsViewModel(_accounts, api, _tokens, this), new PlayerStatsService(api, _tokens), this, api,
            _accounts, _tokens, _loc, _nav, new ServiceCollection().BuildServiceProvider());
        await hub.RefreshAsync();

        Assert.Equal(("Egg hunt", 2, "Event · ends in 2 days"), (hub.News.EventTitle, hub.News.EventDaysLeft, hub.News.EventMeta));
        Assert.Equal(new NewsRowViewModel("2 days ago", "Patch", "Fixes"), hub.News.News.Single());
        Assert.Equal(new LeaderboardRowViewModel(1, "Alex", "Level 12", false), hub.Leaderboard.Entries.Single());
        // The user is rank 40 and not among the listed entries, so a separate "you" row is
        // expected.
        Assert.Equal((true, "#40", "Level 3"), (hub.Leaderboard.ShowYouRow, hub.Leaderboard.YouRankText, hub.Leaderboard.YouValueText));
        // The daily sits at 10 of 10, which makes it the only claimable quest.
        Assert.Equal(("d1", 1), (hub.Quests.Dailies.Single().Id, hub.Quests.ClaimableCount));
        Assert.Contains(new StatDetailRow("Level", "3"), hub.StatRows);
        // Only badges with a tier above zero count as earned: Miner at tier 2 maps to the expected
        // colour, and Digger at tier 0 is dropped.
        Assert.Equal(new EarnedBadgeItem("Miner", "M", "#C0C0C0"), hub.EarnedBadges.Single());
        // Proves that the progress request carried the token stored for the linked id.
        Assert.Contains(_backend.Requests, r => r.Call == "GET /api/quests/progress" && r.Bearer == "jwt1");

        // No await follows, so the view models must clear their state synchronously when the
        // account store changes.
        _accounts.Remove("a1");

        Assert.Empty(hub.Leaderboard.Entries);
        Assert.False(hub.Leaderboard.ShowYouRow);
        Assert.Empty(hub.Quests.Dailies.Concat(hub.Quests.Milestones));
        Assert.Equal((0, false), (hub.Quests.ClaimableCount, hub.Quests.HasSeason));
        Assert.Equal((false, 0), (hub.HasStats, hub.StatRows.Count));
    }

    [Fact]
    public async Task Choosing_a_leaderboard_metric_reloads_it_with_that_metric()
    {
        // The "you" entry has rank 1, the same rank as the only listed entry.
        _backend.On("GET /api/leaderboard?metric=playtime", """{"entries":[{"rank":1,"name":"steve","value":7300}],"you":{"rank":1,"value":7300}}""");
        var board = new ServerLeaderboardViewModel(_accounts, _backend.Client(), _tokens, _loc);

        // No refresh ran first, so selecting the metric must itself trigger the load, and exactly
        // one request is expected.
        await board.SelectMetricCommand.ExecuteAsync("playtime");

        Assert.Equal(("GET /api/leaderboard?metric=playtime", "jwt1"), (_backend.Requests.Single().Call, _backend.Requests.Single().Bearer));
        Assert.True(board.IsPlaytime);
        // 7300 seconds is shown as "2 h". The row is flagged as the user's own even though the
        // name is in lower case.
        Assert.Equal(new LeaderboardRowViewModel(1, "steve", "2 h", true), board.Entries.Single());
        // The user already appears in the list, so the extra row is hidden.
        Assert.False(board.ShowYouRow);
    }

    [Fact]
    public async Task Claiming_a_quest_and_a_season_tier_updates_the_rows_and_counts()
    {
        _backend.On("POST /api/quests/d1/claim", "{}").On("POST /api/season/tiers/t1/claim", "{}");
        var quests = new ServerQuestsViewModel(_accounts, _backend.Client(), _tokens, this);
        var changed = 0;
        // Counts Changed events, to show which claims actually changed state.
        quests.Changed += (_, _) => changed++;
        await quests.RefreshAsync();

        var walk = quests.Milestones.Single();
        // Only m2 is listed, because m1 is claimed. Its progress is measured from m1's goal: 1800
        // − 1000 = 800, out of 5000 − 1000 = 4000.
        Assert.Equal(("m2", "800 / 4000", false), (walk.Id, walk.ProgressText, walk.IsClaimable));
        // The weekly has no counter yet, and the test expects it to be counted as hidden rather
        // than shown.
        Assert.Equal((0, 1), (quests.WeeklyCount, quests.HiddenWeeklyCount));
        // The tiers come back in ascending order, although the progress JSON lists t2 first.
        Assert.Equal(new[] { "t1", "t2" }, quests.SeasonTiers.Select(t => t.Key));
        Assert.Equal((QuestsTab.Daily, true, true), (quests.SelectedTab, quests.DailyHasClaimable, quests.SeasonHasClaimable));

        await quests.Dailies[0].ClaimCommand.ExecuteAsync(null);
        Assert.Equal((false, true), (quests.Dailies[0].IsClaimable, quests.Dailies[0].IsClaimed));
        // ClaimableCount covers quests only: it drops to 0 here while the season tier t1 is still
        // claimable.
        Assert.Equal((0, false), (quests.ClaimableCount, quests.DailyHasClaimable));

        // t1 (threshold 3) is claimable and t2 (threshold 5) is not, so the second claim must do
        // nothing.
        await quests.SeasonTiers[0].ClaimCommand.ExecuteAsync(null);
        await quests.SeasonTiers[1].ClaimCommand.ExecuteAsync(null);
        Assert.Equal((true, false, false), (quests.SeasonTiers[0].ClaimedTier, quests.SeasonTiers[0].IsClaimable, quests.SeasonHasClaimable));
        // Two changes and two POSTs, for the daily and for t1; the claim on t2 sent no request.
        Assert.Equal(2, changed);
        Assert.Equal(2, _backend.Requests.Count(r => r.Call.StartsWith("POST") && r.Bearer == "jwt1"));

        // A milestone's play command goes through the quick-join service, which here is this
        // class.
        await walk.PlayCommand.ExecuteAsync(null);
        Assert.Equal(1, _joins);
    }

    [Fact]
    public async Task Signing_out_while_quests_load_clears_the_spinner()
    {
        // The sign-out lands while the progress request is out.
        var http = new FakeHttp(r =>
        {
            // The quest list request passes straight through. Any other request (the progress one)
            // first removes the account, so the sign-out lands mid-refresh.
            var defs = r.RequestUri!.AbsolutePath == "/api/quests";
            if (!defs) _accounts.Remove("a1");
            return FakeHttp.Json(defs ? Defs : Progress);
        });
        // A raw handler replaces the scripted backend here, so the sign-out can run inside the
        // request itself.
        var quests = new ServerQuestsViewModel(_accounts, new PellaTiaApiClient(http.Client(), "https://backend.test"), _tokens, this);

        await quests.RefreshAsync();

        // The loading flag must be reset, and nothing from the late progress response may be
        // shown.
        Assert.Equal((false, 0), (quests.IsLoading, quests.Dailies.Count));
    }

    [Fact]
    public async Task Equipping_a_cosmetic_applies_the_returned_set_and_shows_the_servers_error()
    {
        // The catalog ids differ in case from the equipped list, so matching is expected to ignore
        // case.
        _backend.On("GET /api/wardrobe/catalog", """[{"cosmeticId":"Cape_A","name":"Cape","type":"cape"},{"cosmeticId":"hat","name":"Hat","type":"hat"}]""")
            .On("GET /api/wardrobe/u1", """{"equipped":["cape_a"]}""")
            .On("POST /api/wardrobe/toggle", """{"equipped":["hat"]}""");
        var shop = new ShopViewModel(_accounts, _tokens, _backend.Client(), _loc, _nav);
        await shop.LoadWardrobeCommand.ExecuteAsync(null);
        Assert.Equal(new[] { true, false }, shop.WardrobeItems.Select(i => i.IsEquipped));

        // The toggle response carries the whole equipped set, which replaces the local flags: the
        // cape becomes unequipped as well as the hat becoming equipped.
        await shop.ToggleWardrobeEquipCommand.ExecuteAsync(shop.WardrobeItems[1]);
        Assert.Equal(new[] { false, true }, shop.WardrobeItems.Select(i => i.IsEquipped));
        var toggle = _backend.Requests.Last();
        // The body names the cosmetic and the account's Minecraft uuid.
        Assert.Equal(("jwt1", """{"cosmeticId":"hat","mcUuid":"u1"}"""), (toggle.Bearer, toggle.Body));

        // Re-registering the route makes the next toggle fail with 403 and a JSON error message.
        _backend.On("POST /api/wardrobe/toggle", """{"error":"Not owned"}""", HttpStatusCode.Forbidden);
        await shop.ToggleWardrobeEquipCommand.ExecuteAsync(shop.WardrobeItems[0]);
        Assert.Equal("Not owned", shop.StatusText);
        // A failed toggle leaves the equipped flags as they were.
        Assert.Equal(new[] { false, true }, shop.WardrobeItems.Select(i => i.IsEquipped));
    }

    [Fact]
    public async Task Buying_pearls_asks_the_backend_for_a_checkout_with_package_and_currency()
    {
        _backend.On("POST /api/pearls/checkout", """{"url":"checkout:not-opened-in-tests"}""");
        // A Polish localization service sets the default currency and price format that the first
        // assertion expects.
        var pearls = new BuyPearlsViewModel(_backend.Client(), _tokens, new LocalizationService(new CultureInfo("pl")));
        Assert.Equal(("pln", "32.99 zł"), (pearls.SelectedCurrency.Code, pearls.Packages[2].PriceText));

        await pearls.BuyCommand.ExecuteAsync(pearls.Packages[2]);
        // Initialize has not run yet, so no account is set and buying sends nothing.
        Assert.Empty(_backend.Requests);

        pearls.Initialize(_accounts.GetDefault()!);
        pearls.SelectedCurrency = pearls.Currencies.Single(c => c.Code == "inr");
        await pearls.BuyCommand.ExecuteAsync(pearls.Packages[2]);

        var checkout = _backend.Requests.Single();
        // The third package is sent as its package id, together with the chosen currency code.
        Assert.Equal(("jwt1", """{"packageId":"PEARL_5","currency":"inr"}"""), (checkout.Bearer, checkout.Body));
        // Changing the currency re-renders the package prices, and the busy flag is cleared once
        // the request finishes.
        Assert.Equal(("₹679", false), (pearls.Packages[2].PriceText, pearls.IsBusy));
    }
}
