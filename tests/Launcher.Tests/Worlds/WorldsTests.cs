/*
 * Tests the Worlds page: WorldsViewModel loading worlds, identities and endpoints, and the launch
 * through WorldsLaunchCoordinator. That launch prepares an instance, starts the linked Microsoft
 * account, and only then fetches the server address. The tests also cover invitation links and
 * Java identity proof through the Minecraft session server. WorldsPage serves as the fake API, the
 * preparation step and the game starter at once, and logs every launch-session call and every
 * prepare and start step in one list, so tests can check the order.
 */
using System.Globalization;
using System.Net;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Security;
using Launcher.Core.Worlds;
using Launcher.Tests.Backend;

namespace Launcher.Tests.Worlds;

public class WorldsTests
{
    [Fact]
    public async Task Load_lists_worlds_and_java_identities_and_selects_the_first_worlds_ready_endpoint()
    {
        using var page = new WorldsPage();

        await page.Vm.LoadAsync();
        // Endpoints load after LoadAsync returns, so the test waits until CanPlay is true.
        await Until(() => page.Vm.CanPlay);

        Assert.Equal(["w1", "w2"], page.Vm.Worlds.Select(w => w.World.WorldId));
        // Only minecraft_java identities are listed, including the pending j0. The bedrock default
        // b1 is left out.
        Assert.Equal(["j0", "j1", "j2"], page.Vm.Identities.Select(i => i.IdentityLinkId));
        Assert.Equal("w1", page.Vm.SelectedWorld!.World.WorldId);
        Assert.Equal(["Server 1", "Server 2"], page.Vm.Endpoints.Select(e => e.Label));
        // The ready access picks its endpoint and the identity of its grant over the default one (j2).
        Assert.Equal(("e2", "j1"), (page.Vm.SelectedEndpoint!.EndpointId, page.Vm.SelectedIdentity!.IdentityLinkId));
        // Every request carries the token of the backend account pt1.
        Assert.All(page.Http.Requests, r => Assert.Equal("Bearer jwt", r.Request.Headers.Authorization!.ToString()));
    }

    [Fact]
    public async Task Play_prepares_then_starts_the_linked_java_account_with_an_address_fetched_only_at_start()
    {
        using var page = new WorldsPage();
        await page.Vm.LoadAsync();
        await Until(() => page.Vm.CanPlay);

        await page.Vm.PlayCommand.ExecuteAsync(null);

        Assert.Equal(page.Loc["Worlds.Started"], page.Vm.StatusText);
        // authorize comes after start, so the server address is fetched inside the start callback,
        // not before.
        Assert.Equal(["launch-sessions", "prepare 1.21.4", "start inst1 ms1", "authorize", "join play.example:25565"], page.Log);
        Assert.Equal("""{"endpointId":"e2","identityLinkId":"j1"}""",
            page.Http.Requests.Single(r => r.Request.RequestUri!.AbsolutePath.EndsWith("/launch-sessions")).Body);
    }

    [Fact]
    public async Task Launch_stops_on_an_account_switch_and_surfaces_withdrawn_access_as_WorldsApiException()
    {
        using var page = new WorldsPage();
        var selection = new WorldsLaunchSelection("w1", "e2", "j1");
        // Activating the Microsoft account during preparation counts as an account switch.
        page.OnPrepare = () => page.Session.Activate("ms1");

        // The switch cancels the launch before StartAsync runs.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => page.Coordinator.LaunchAsync("jwt", selection));
        Assert.DoesNotContain(page.Log, line => line.StartsWith("start"));

        // The session is back on the backend account p1, and authorize now answers 409.
        page.Session.Activate("p1");
        page.OnPrepare = null;
        page.Answers["/api/worlds/worlds/w1/launch-sessions/s1/authorize"] = () => FakeHttp.Json(
            """{"code":"state_conflict","message":"Access changed","requestId":"r1"}""", HttpStatusCode.Conflict);
        var error = await Assert.ThrowsAsync<WorldsApiException>(() => page.Coordinator.LaunchAsync("jwt", selection));
        // The error's code and request id are taken from the 409 body.
        Assert.Equal(("state_conflict", "r1"), (error.Code, error.RequestId));
    }

    [Fact]
    public async Task Preparing_stops_without_an_instance_when_cancelled_while_the_manifest_is_fetched()
    {
        using var dir = new TempDir();
        using var cts = new CancellationTokenSource();
        var store = new InstanceStore(dir.Path);
        // The first request to this client cancels the token, so preparation stops while fetching
        // the manifest.
        var cdn = new FakeHttp(_ => { cts.Cancel(); return FakeHttp.Json("{}"); });
        var service = new WorldsGameLaunchService(store, new CraftClientCdnClient(cdn.Client()), new LoaderService(cdn.Client()),
            new SystemSpecsProvider(), new LauncherSettings(), null!);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.PrepareAsync(new("w1", "e2", "j1"), new("s1", "1.21.4"), cts.Token));
        // The cancelled preparation must not leave an instance in the store.
        Assert.Empty(await store.ListAsync());
    }

    [Fact]
    public async Task Accepting_an_invitation_link_sends_its_token_and_an_idempotency_key_then_reloads()
    {
        using var page = new WorldsPage();
        await page.Vm.LoadAsync();
        await Until(() => page.Vm.CanPlay);
        // The token in the link is percent-encoded and decodes to ab-cd.
        page.Vm.Invitation = "https://pellatia.example/join/ab%2Dcd";

        await page.Vm.AcceptInvitationCommand.ExecuteAsync(null);

        var posts = page.Http.Requests.Where(r => r.Request.Method == HttpMethod.Post).ToList();
        // The first POST resolves the invitation with the token only.
        Assert.Equal("""{"token":"ab-cd"}""", posts[0].Body);
        // Accepting adds the selected identity j1 and a key of 32 lowercase hex characters.
        Assert.Equal("""{"token":"ab-cd","identityLinkId":"j1"}""", posts[1].Body);
        Assert.Matches("^[0-9a-f]{32}$", posts[1].Request.Headers.GetValues("Idempotency-Key").Single());
        Assert.Equal("", page.Vm.Invitation);
        // Worlds are listed twice, once by LoadAsync and once after the accept.
        Assert.Equal(2, page.Http.Requests.Count(r => r.Request.RequestUri!.AbsolutePath == "/api/worlds/worlds"));
    }

    [Fact]
    public async Task Verify_joins_the_challenge_at_mojang_with_the_linked_accounts_token_and_keeps_the_proven_identity()
    {
        using var page = new WorldsPage();

        // No LoadAsync here, so the identity list is empty before verifying.
        await page.Vm.VerifyIdentityCommand.ExecuteAsync(null);

        var join = page.Http.Requests.Single(r => r.Request.RequestUri!.Host == "sessionserver.mojang.com");
        // The join uses ms1's Minecraft token, its UUID without the dash, and the challenge's
        // serverId.
        Assert.Equal("""{"accessToken":"mc-token","selectedProfile":"1234abcd","serverId":"srv-1"}""", join.Body);
        Assert.Equal("""{"profileName":"Steve"}""", page.Http.Requests.Last().Body);
        // The list holds only the identity returned by the complete call.
        Assert.Equal("j9", Assert.Single(page.Vm.Identities).IdentityLinkId);
        Assert.Equal(page.Loc["Worlds.Identity.Verified"], page.Vm.StatusText);
    }

    [Fact]
    public async Task Verifying_with_a_world_selected_reloads_its_endpoints_once()
    {
        using var page = new WorldsPage();
        await page.Vm.LoadAsync();
        await Until(() => page.Vm.CanPlay);

        await page.Vm.VerifyIdentityCommand.ExecuteAsync(null);

        // The reload after verifying must replace the endpoint list, not add a second copy.
        Assert.Equal(["Server 1", "Server 2"], page.Vm.Endpoints.Select(e => e.Label));
    }

    /// <summary>
    /// Polls up to 300 times at 10 ms, about three seconds, then asserts.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            await Task.Delay(10);
        }

        Assert.True(done());
    }

    /// <summary>The Worlds page over a fake Worlds API, a backend account linked to a Microsoft account, and a
    /// fake preparation and start that log what they are given.</summary>
    private sealed class WorldsPage : IWorldsLaunchPreparation, IWorldsGameStarter, IDisposable
    {
        /// <summary>
        /// Fields shared by every verified Java identity, spliced into the JSON answers.
        /// </summary>
        private const string Java = "\"kind\":\"minecraft_java\",\"status\":\"verified\"";
        private readonly TempDir _dir = new();

        public WorldsPage()
        {
            Answers = new()
            {
                ["/api/worlds/worlds"] = () => FakeHttp.Json("""{"items":[{"world":{"worldId":"w1","name":"A"}},{"world":{"worldId":"w2","name":"B"}}]}"""),
                ["/api/worlds/identities"] = () => FakeHttp.Json($$"""
                    {"items":[{"identityLinkId":"b1","kind":"bedrock","status":"verified","defaultForMinecraftAccess":true},
                    {"identityLinkId":"j0","kind":"minecraft_java","status":"pending"},{"identityLinkId":"j1",{{Java}}},
                    {"identityLinkId":"j2",{{Java}},"defaultForMinecraftAccess":true}]}
                    """),
                ["/api/worlds/worlds/w1/status"] = () => FakeHttp.Json("""
                    {"endpoints":[{"endpointId":"e1"},{"endpointId":"e2"}],"callerAccess":[{"endpointId":"e2","readiness":"ready","grantId":"g1"}]}
                    """),
                ["/api/worlds/worlds/w1/access-grants/g1"] = () => FakeHttp.Json("""{"grantId":"g1","identityLinkId":"j1"}"""),
                ["/api/worlds/invitations/resolve"] = () => FakeHttp.Json("""{"worldName":"C"}"""),
                ["/api/worlds/invitations/accept"] = () => FakeHttp.Json("{}"),
                ["/api/worlds/worlds/w1/launch-sessions"] = () => FakeHttp.Json("""{"launchSessionId":"s1","versionHint":"1.21.4"}"""),
                ["/api/worlds/worlds/w1/launch-sessions/s1/authorize"] = () => FakeHttp.Json("""{"serverAddress":"play.example:25565"}"""),
                ["/api/worlds/identities/minecraft-java/challenges"] = () => FakeHttp.Json("""{"challengeId":"c1","serverId":"srv-1"}"""),
                ["/session/minecraft/join"] = () => new HttpResponseMessage(HttpStatusCode.NoContent),
                ["/api/worlds/identities/minecraft-java/challenges/c1/complete"] = () => FakeHttp.Json($$"""{"identityLinkId":"j9",{{Java}}}"""),
            };
            Http = new FakeHttp(request =>
            {
                var path = request.RequestUri!.AbsolutePath;
                // Logs only the last path segment, so the log shows launch-sessions and authorize.
                if (path.Contains("/launch-sessions", StringComparison.Ordinal))
                {
                    Log.Add(path[(path.LastIndexOf('/') + 1)..]);
                }

                // A path missing from Answers throws from the indexer, so unexpected calls fail
                // the test.
                return Answers[path]();
            });
            var accounts = new AccountStore(_dir.File("accounts.json"));
            // Backend account p1 is linked to Microsoft account ms1, whose token and profile are
            // used for play and for verifying.
            accounts.AddOrUpdate(new Account
            {
                Id = "p1", Username = "pella", Uuid = "p-uuid", AccountType = AccountType.PellaTia,
                PellaTiaAccountId = "pt1", LinkedMicrosoftAccountId = "ms1",
            });
            accounts.AddOrUpdate(new Account { Id = "ms1", Username = "Steve", Uuid = "1234-abcd", AccountType = AccountType.Microsoft });
            var tokens = new MemoryTokenStore();
            tokens.SetPellaTiaToken("pt1", "jwt");
            tokens.SetMinecraftAccessToken("ms1", "mc-token");
            var client = new WorldsClient(Http.Client());
            Coordinator = new WorldsLaunchCoordinator(client, Session, accounts, this, this);
            Vm = new WorldsViewModel(accounts, tokens, client, Session, Coordinator, Loc,
                new WorldsJavaIdentityProofService(client, accounts, tokens, Http.Client()));
        }

        public Dictionary<string, Func<HttpResponseMessage>> Answers { get; }

        public FakeHttp Http { get; }

        public List<string> Log { get; } = [];

        public Action? OnPrepare { get; set; }

        public LocalizationService Loc { get; } = new(CultureInfo.GetCultureInfo("en"));

        public WorldsAccountSession Session { get; } = new();

        public WorldsLaunchCoordinator Coordinator { get; }

        public WorldsViewModel Vm { get; }

        public Task<string> PrepareAsync(WorldsLaunchSelection selection, WorldsLaunchSession preliminaryAuthorization, CancellationToken ct)
        {
            Log.Add("prepare " + preliminaryAuthorization.VersionHint);
            // Runs the test's hook mid-launch, such as the account switch, before returning the
            // fixed instance inst1.
            OnPrepare?.Invoke();
            return Task.FromResult("inst1");
        }

        public async Task StartAsync(string instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress, CancellationToken ct)
        {
            Log.Add($"start {instanceId} {accountId}");
            // Awaits the coordinator's address callback inside the start, which is where authorize
            // is logged.
            Log.Add("join " + await finalServerAddress(ct));
        }

        public void Dispose() => _dir.Dispose();
    }
}
