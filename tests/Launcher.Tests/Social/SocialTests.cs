/*
 * Tests the social services against a FakeBackend: DmInboxService unread counts and read marking,
 * ConversationViewModel loading and sending, and PartyService invites and announces. Every service
 * shares one signed-in account, a1, whose backend id me has the token jwt. Socket pushes are fed
 * in by calling the services' handlers directly. Two tests make the fake HTTP handler act in the
 * middle of a request, switching the default account or navigating away, to show that a late
 * answer is discarded. WaitFor polls state that view models set asynchronously.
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

namespace Launcher.Tests.Social;

public sealed class SocialTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeBackend _backend = new();
    private readonly MemoryTokenStore _tokens = new();
    private readonly AccountStore _accounts;
    private readonly LocalizationService _loc = new(CultureInfo.GetCultureInfo("en"));
    private readonly Game _game = new();

    // Signed out on its own store, so it never connects; its pushes reach the services through their handlers.
    private readonly RealtimeSocketService _socket;

    public SocialTests()
    {
        _accounts = new AccountStore(_dir.File("accounts.json"));
        // Every request from these services is expected to carry this account's token jwt.
        _accounts.AddOrUpdate(new Account { Id = "a1", Username = "Me", Uuid = "u-me", AccountType = AccountType.PellaTia, PellaTiaAccountId = "me" });
        _tokens.SetPellaTiaToken("me", "jwt");
        // The socket gets its own empty account store and token store, so it has no account to
        // connect with.
        _socket = new RealtimeSocketService(new AccountStore(_dir.File("none.json")), new MemoryTokenStore());
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Dm_inbox_counts_unread_per_friend_and_marks_a_thread_read()
    {
        // Alex and alex are different threads. UnreadFor("ALEX") must return 3, so names match
        // regardless of case and their counts add up. The total is 2 + 1 + 4 = 7.
        _backend.On("GET /api/dm/threads", """
            {"threads":[{"otherAccountId":"p1","otherUsername":"Alex","unreadCount":2},
            {"otherAccountId":"p2","otherUsername":"alex","unreadCount":1},{"otherAccountId":"p3","otherUsername":"Sam","unreadCount":4}]}
            """).On("POST /api/dm/threads/p3/read", "");
        var inbox = new DmInboxService(_accounts, _tokens, _backend.Client(), _socket);
        await inbox.RefreshAsync();

        Assert.Equal((3, 7), (inbox.UnreadFor("ALEX"), inbox.TotalUnread));

        DmMessage? received = null;
        inbox.MessageReceived += (_, m) => received = m;
        var push = new DmMessage("m1", "p3", "Sam", "me", "Me", "hi", 5);
        inbox.HandleSocketMessage(push);
        // A push from p3 for a thread that is not open raises Sam's count from 4 to 5 and raises
        // MessageReceived with that same message.
        Assert.Equal((5, push), (inbox.UnreadFor("Sam"), received));

        await inbox.MarkReadAsync("p3");
        Assert.Equal(0, inbox.UnreadFor("Sam"));
        // Marking read posts to the thread's read endpoint with the bearer token and sets the
        // local count to zero.
        Assert.Equal(("POST /api/dm/threads/p3/read", "jwt"), (_backend.Requests[^1].Call, _backend.Requests[^1].Bearer));

        // A message for the open thread, or one of our own, leaves the count alone.
        inbox.SetOpenConversation("p3");
        // With p3 open, another message from Sam leaves its count at 0.
        inbox.HandleSocketMessage(push with { Id = "m2" });
        // This message's sender is me, our own account, so Alex's count stays at 3.
        inbox.HandleSocketMessage(new DmMessage("m3", "me", "Me", "p1", "Alex", "yo", 6));
        Assert.Equal((0, 3), (inbox.UnreadFor("Sam"), inbox.UnreadFor("Alex")));
    }

    [Fact]
    public async Task Inbox_and_party_drop_a_refresh_answered_after_an_account_switch()
    {
        (AccountStore, PellaTiaApiClient) Switching(string file)
        {
            var accounts = new AccountStore(_dir.File(file));
            accounts.AddOrUpdate(new Account { Id = "a1", Username = "Me", Uuid = "u-me", AccountType = AccountType.PellaTia, PellaTiaAccountId = "me" });
            accounts.AddOrUpdate(new Account { Id = "a2", Username = "Two", Uuid = "u-2", AccountType = AccountType.PellaTia, PellaTiaAccountId = "two" });
            // The switch to the second account lands while the first one's answer is on the wire.
            var http = new FakeHttp(_ =>
            {
                // Switching the default account inside the handler means the first account's
                // answer arrives after the switch.
                accounts.SetDefault("a2");
                return FakeHttp.Json("""{"threads":[{"otherAccountId":"p1","unreadCount":2}],"party":{"id":"x1","leaderAccountId":"me"}}""");
            });
            return (accounts, new PellaTiaApiClient(http.Client(), "https://backend.test"));
        }

        // The token for me is absent while both services are built and is set again before the
        // explicit refreshes.
        _tokens.SetPellaTiaToken("me", null);
        var (inboxAccounts, inboxApi) = Switching("inbox.json");
        var (partyAccounts, partyApi) = Switching("party.json");
        var inbox = new DmInboxService(inboxAccounts, _tokens, inboxApi, _socket);
        var party = new PartyService(partyAccounts, _tokens, partyApi, _socket, _game);
        _tokens.SetPellaTiaToken("me", "jwt");

        await inbox.RefreshAsync();
        await party.RefreshAsync();

        // Both services must drop an answer that arrived for the account that is no longer
        // current: no unread counts are kept and no party is set.
        Assert.Equal((0, null), (inbox.TotalUnread, party.Current));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, null)]
    [InlineData(HttpStatusCode.Forbidden, "Chat.Error.Blocked")]
    [InlineData(HttpStatusCode.TooManyRequests, "Chat.Error.TooFast")]
    public async Task Conversation_loads_the_thread_oldest_first_and_sends(HttpStatusCode status, string? errorKey)
    {
        // Load is given AB-CD but the participant is looked up as abcd, so the code is lower-cased
        // and its dash dropped. The messages come back newest first.
        _backend.On("GET /api/dm/participants/abcd", """{"accountId":"p1"}""")
            .On("GET /api/dm/threads/p1/messages", """
                {"messages":[{"id":"m2","senderAccountId":"me","content":"yo","sentAt":2000},
                {"id":"m1","senderAccountId":"p1","content":"hi","sentAt":1000}],"hasMore":true}
                """)
            .On("POST /api/dm/threads/p1/read", "")
            .On("POST /api/dm/threads/p1/messages", """{"id":"m3","senderAccountId":"me","content":"hello","sentAt":3000}""", status);
        var inbox = new DmInboxService(_accounts, _tokens, _backend.Client(), _socket);
        var vm = new ConversationViewModel(inbox, _backend.Client(), _accounts, _tokens, _loc,
            new NavigationService(new ServiceCollection().BuildServiceProvider()));

        vm.Load("AB-CD", "Alex");
        await WaitFor(() => !vm.IsLoading);

        // The view model reverses the order, so the oldest message comes first, and marks the one
        // from me as own.
        Assert.Equal([("hi", false), ("yo", true)], vm.Messages.Select(m => (m.Text, m.IsOwn)));
        Assert.True(vm.HasMore);
        Assert.Contains(_backend.Requests, r => r.Call == "POST /api/dm/threads/p1/read");

        vm.Input = " hello ";
        await vm.SendCommand.ExecuteAsync(null);

        // The input is trimmed before it is sent, whatever the status.
        Assert.Equal("""{"content":"hello"}""", _backend.Requests[^1].Body);
        // On success the sent message is appended and the input cleared. On 403 or 429 the list
        // ends at yo and the untrimmed input is kept so the user can retry.
        Assert.Equal(errorKey is null ? ("hello", "") : ("yo", " hello "), (vm.Messages[^1].Text, vm.Input));
        Assert.Equal(errorKey is null ? null : _loc[errorKey], vm.ErrorText);
    }

    [Fact]
    public async Task Leaving_a_thread_while_it_loads_neither_opens_it_nor_marks_it_read()
    {
        // HomeViewModel is registered only so that NavigateTo can resolve it. Its null
        // dependencies are never used here.
        var nav = new NavigationService(new ServiceCollection().AddSingleton(new HomeViewModel(null!, null!)).BuildServiceProvider());
        var http = new FakeHttp(r =>
        {
            // The user navigates away while the participant is being resolved.
            var path = r.RequestUri!.AbsolutePath;
            // Navigation happens while the participant lookup is still in flight.
            if (path == "/api/dm/participants/abcd") nav.NavigateTo<HomeViewModel>();
            return FakeHttp.Json(path switch
            {
                "/api/dm/threads" => """{"threads":[{"otherAccountId":"p1","otherUsername":"Alex","unreadCount":2}]}""",
                "/api/dm/participants/abcd" => """{"accountId":"p1"}""",
                _ => """{"messages":[],"hasMore":false}""",
            });
        });
        var api = new PellaTiaApiClient(http.Client(), "https://backend.test");
        var inbox = new DmInboxService(_accounts, _tokens, api, _socket);
        await inbox.RefreshAsync();
        var vm = new ConversationViewModel(inbox, api, _accounts, _tokens, _loc, nav);

        vm.Load("AB-CD", "Alex");
        await WaitFor(() => !vm.IsLoading);

        // No POST means neither the thread nor the read mark was sent, so Alex's unread count is
        // still 2.
        Assert.Equal((false, 2), (http.Requests.Any(r => r.Request.Method == HttpMethod.Post), inbox.UnreadFor("Alex")));
    }

    [Fact]
    public async Task Party_invite_accept_and_leave_through_the_service()
    {
        var party = new PartyService(_accounts, _tokens, _backend.Client(), _socket, _game);
        // The invite answer returns party x1 led by me, so the service becomes the leader of that
        // party.
        _backend.On("POST /api/party/invites", Party("x1", "me"));
        await party.InviteAsync("u-alex");

        Assert.Equal(("x1", true), (party.Current!.Id, party.AmLeader));
        Assert.Equal("""{"friendUuid":"u-alex"}""", _backend.Requests[^1].Body);

        // One invite per party: a later push for the same party replaces the earlier one.
        party.HandleInvite(new PartyInviteInfo("x2", "Alex", null));
        // Both pushes are for party x2. Only one invite is expected to remain, the second one with
        // its member list.
        party.HandleInvite(new PartyInviteInfo("x2", "Alex", ["Alex", "Sam"]));
        _backend.On("POST /api/party/x2/accept", Party("x2", "p1"));
        await party.AcceptAsync(Assert.Single(party.Invites).PartyId!);

        // Accepting makes x2 the current party, led by p1 so not by us, and empties the invite
        // list.
        Assert.Equal(("x2", false), (party.Current!.Id, party.AmLeader));
        Assert.Empty(party.Invites);

        // Leaving clears the party even when the backend fails.
        _backend.On("POST /api/party/leave", "", HttpStatusCode.InternalServerError);
        // The 500 from leave does not keep the party: Current is cleared anyway.
        await party.LeaveAsync();
        Assert.Null(party.Current);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new PartyService(new AccountStore(_dir.File("none.json")), _tokens, _backend.Client(), _socket, _game).InviteAsync("u-alex"));
    }

    [Fact]
    public async Task Joining_a_server_in_a_party_is_announced_unless_suppressed_for_it()
    {
        var party = new PartyService(_accounts, _tokens, _backend.Client(), _socket, _game);
        party.HandleUpdate(new PartyView("x1", "me", [new PartyMemberView("me", "Me")]));
        // The suppressed address uses a different case and an explicit 25565 port.
        party.SuppressNextAnnounce("PLAY.smp.example:25565");

        _game.Start("play.smp.example");
        // Only one announce is expected. The suppression covers one start, and the other start,
        // which differs in case and a trailing dot, is announced as play.smp.example.
        _game.Start("Play.SMP.example.");

        await WaitFor(() => _backend.Requests.Any(r => r.Call == "POST /api/party/announce"));
        var announce = Assert.Single(_backend.Requests, r => r.Call == "POST /api/party/announce");
        Assert.Equal("""{"serverAddress":"play.smp.example","serverName":"PellaTia Hardcore"}""", announce.Body);
    }

    private static string Party(string id, string leader) =>
        $$"""{"id":"{{id}}","leaderAccountId":"{{leader}}","members":[{"accountId":"p1","username":"Alex"},{"accountId":"me","username":"Me"}]}""";

    /// <summary>
    /// Polls up to 500 times at 10 ms, about five seconds, then asserts, so a condition that never
    /// holds fails the test.
    /// </summary>
    private static async Task WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            await Task.Delay(10);
        }

        Assert.True(done());
    }

    private sealed class Game : IGameLauncher
    {
        /// <summary>
        /// Only Started is raised, through Start with instance i1. The other two events have empty
        /// accessors, so handlers added to them are dropped.
        /// </summary>
        public event EventHandler<GameStartedEventArgs>? Started;
        public event EventHandler<GameServerChangedEventArgs>? ServerChanged { add { } remove { } }
        public event EventHandler<GameExitedEventArgs>? Exited { add { } remove { } }

        public void Start(string server) => Started?.Invoke(this, new("i1", server));

        public bool IsRunning(string instanceId) => false;

        public void Stop(string instanceId) { }

        public Task LaunchAsync(string instanceId, string? accountId = null, string? serverAddress = null,
            IProgress<LaunchProgress>? progress = null, CancellationToken ct = default) => throw new NotSupportedException();

        public Task LaunchAuthorizedAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress,
            IProgress<LaunchProgress>? progress, CancellationToken ct) => throw new NotSupportedException();
    }
}
