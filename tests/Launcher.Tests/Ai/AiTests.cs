/*
 * Tests the AI chat flow against an HTTP double. Each test queues streamed replies into _replies,
 * which are handed out in order; once the queue is empty, every further call gets a 429 rate-limit
 * error. Instances are kept in a temporary directory removed on Dispose. The helpers at the bottom
 * frame message, text and tool-call events as server-sent events, and Service wires an
 * AiChatService to the key store, the stores and the HTTP double. Further tests cover suggestion
 * parsing, prompt context text, preferred-mod merging and the mod review view model.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods.Modrinth;
using Launcher.Core.Security;
using Launcher.Tests.Backend;

namespace Launcher.Tests.Ai;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own temporary directory, reply
/// queue and stores.
/// </summary>
public class AiTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly Keys _keys = new();
    private readonly Queue<HttpResponseMessage> _replies = new();
    private readonly FakeHttp _ai;
    private readonly InstanceStore _instances;
    private readonly LocalizationService _loc = new(CultureInfo.GetCultureInfo("en"));

    public AiTests()
    {
        // With no reply queued, the service answers 429.
        _ai = new FakeHttp(_ => _replies.Count > 0 ? _replies.Dequeue()
            : FakeHttp.Json("""{"type":"error","error":{"type":"rate_limit_error","message":"slow down"}}""", (HttpStatusCode)429));
        // The instance store lives under the temporary directory, so tests can create and reread
        // instances on disk.
        _instances = new InstanceStore(_dir.File("instances"));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task A_prompt_streams_its_reply_into_the_chat_over_the_backend_session()
    {
        // A default account linked to PellaTia account "p1", plus its stored token "jwt", while
        // the key store holds no Anthropic key. This makes the chat go through the backend with
        // that token as the bearer.
        var accounts = new AccountStore(_dir.File("accounts.json"));
        accounts.AddOrUpdate(new Account { Id = "a1", Username = "Steve", Uuid = "u1", PellaTiaAccountId = "p1" });
        accounts.SetDefault("a1");
        var tokens = new MemoryTokenStore();
        tokens.SetPellaTiaToken("p1", "jwt");
        var settings = LauncherSettings.Load(_dir.File("settings.json"));
        var vm = new QuickSetupViewModel(Service(accounts, tokens), _keys, _loc, accounts, tokens, _instances, null!, null!, null!, null!,
            settings, null!, new GamePreferencesFormViewModel(settings, _loc, null!), new Review());
        // The reply ends in a suggestions block. The chat text should lose the block, and its
        // bullet lines become Suggestions.
        _replies.Enqueue(Sse(Start, Text("Sodium "), Text("helps.\n<suggestions>\n- Add shaders\n- Add a minimap\n</suggestions>"), End));

        // The prompt's surrounding spaces are trimmed before it is shown and sent.
        await vm.SendPromptCommand.ExecuteAsync("  faster please ");

        Assert.Equal("faster please", Assert.IsType<UserMessageViewModel>(vm.Messages[0]).Text);
        Assert.Equal("Sodium helps.", Assert.IsType<AssistantMessageViewModel>(vm.Messages[1]).Text);
        Assert.Equal(["Add shaders", "Add a minimap"], vm.Suggestions);
        var (request, body) = _ai.Requests.Single();
        Assert.Equal(AiChatService.BackendBaseUrl + "/v1/messages", request.RequestUri!.ToString());
        Assert.Equal("Bearer jwt", request.Headers.Authorization!.ToString());
        // With no instance chosen, the request carries the new-instance context and the default
        // preferences, including minimap off.
        Assert.Contains("Target: a new instance", body);
        Assert.Contains("[Preferences] minimap=off", body);
        Assert.Contains("faster please", body);

        // Starting Home without history selects the quick-setup view.
        var home = new HomeViewModel(null!, vm);
        home.ShowStartup(withHistory: false);
        Assert.True(home.IsQuickSetupSelected);
    }

    [Fact]
    public async Task An_approved_proposal_answers_the_model_and_builds_the_new_instance_with_its_mods_and_settings()
    {
        // With an Anthropic key present, requests carry that key as the bearer, which is asserted
        // at the end.
        _keys.Key = "sk-test";
        var prefs = new GamePreferences { RequiredMods = ["simple-voice-chat"], Music = MusicPreference.Off, GameLanguage = "de_de" };
        var proposal = """
            {"title":"Fast pack","description":"Runs well","target":{"mode":"new_instance","game_version":"1.21.1","loader":"fabric",
             "game_config":{"render_distance":8}},"mods":[{"project_id":"AANobbMI","title":"Sodium","reason":"FPS"}]}
            """;
        // First reply: a propose_modpack tool call. Second reply: the model's answer after it
        // receives the tool result.
        _replies.Enqueue(Sse(Start, ToolUse("t1", "propose_modpack", proposal), End));
        _replies.Enqueue(Sse(Start, Text("Built!"), End));
        var chat = Service();
        Instance? built = null;
        // The handler runs the review and build in the order the view model uses, then completes
        // the request so SendAsync can send the tool result.
        chat.ReviewRequested += async (_, request) =>
        {
            // What QuickSetupViewModel's review and build call, in its order.
            var reviewed = GameConfigPlanner.EnsurePreferredMods(request.Proposal, prefs, "From your preferences");
            // BuildOutcome never calls Modrinth, so no client is given.
            var outcome = new ModReviewViewModel(reviewed, null!, _loc).BuildOutcome();
            var final = reviewed with { Mods = outcome.Mods };
            built = await _instances.CreateAsync(new CreateInstanceRequest
            {
                Name = final.Title, Version = final.Target.GameVersion, Loader = final.Target.Loader,
                PendingInstall = new PendingInstall
                {
                    Mods = final.Mods.Select(m => new PendingMod { ProjectId = m.ProjectId, Name = m.Title }).ToList(),
                    GameConfig = GameConfigPlanner.ComposeForNewInstance(prefs, "en", null, final),
                },
            });
            // The outcome is marked as built, which the tool result reports back as
            // build_succeeded.
            request.Complete(outcome with { BuildSucceeded = true });
        };

        await chat.SendAsync("build it", default);

        // The handler ran during SendAsync, so built is set here.
        var stored = (await _instances.GetAsync(built!.Id))!;
        Assert.Equal(("Fast pack", "1.21.1", "fabric"), (stored.Name, stored.Version, stored.Loader));
        // The preferred mod comes before the proposal's mod.
        Assert.Equal(["simple-voice-chat", "AANobbMI"], stored.PendingInstall!.Mods.Select(m => m.ProjectId));
        // Render distance 8 comes from the proposal, the language from the preferences, and music
        // off becomes volume 0.0.
        Assert.Equal((8, "de_de", 0.0), (stored.PendingInstall.GameConfig!.RenderDistance, stored.PendingInstall.GameConfig.Language, stored.PendingInstall.GameConfig.MusicVolume));
        // The second request is the follow-up that carries the tool result.
        var answer = _ai.Requests[1].Body!;
        Assert.Contains("\"tool_use_id\":\"t1\"", answer);
        // The quotes are escaped because the outcome JSON is sent as a string inside the request
        // JSON.
        Assert.Contains("\\\"approved\\\":true,\\\"build_succeeded\\\":true", answer);
        Assert.Equal("Bearer sk-test", _ai.Requests[0].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task A_denied_action_is_not_run_and_the_model_hears_it_was_declined()
    {
        _keys.Key = "sk-test";
        var instance = await _instances.CreateAsync(new CreateInstanceRequest { Name = "Pack", Version = "1.21.1", MemoryMax = 2048 });
        // The $$ raw string lets the JSON braces stand as written while {{...}} inserts the
        // instance id.
        _replies.Enqueue(Sse(Start, ToolUse("t2", "set_instance_memory", $$"""{"instance_id":"{{instance.Id}}","memory_max_mb":6144}"""), End));
        _replies.Enqueue(Sse(Start, Text("OK."), End));
        var chat = Service();
        string? summary = null;
        // Denies the action and keeps the summary the approval prompt would show.
        chat.ApprovalRequested += (_, request) =>
        {
            summary = ToolCallSummary.Describe(request.ToolName, request.Input);
            request.Deny();
        };

        await chat.SendAsync("more memory", default);

        // The summary is the tool name followed by each input key and value, joined by " · ".
        Assert.Equal($"set_instance_memory · instance_id: {instance.Id} · memory_max_mb: 6144", summary);
        Assert.Contains("declined", _ai.Requests[1].Body);
        // The denied change never ran, so the memory stays 2048.
        Assert.Equal(2048, (await _instances.GetAsync(instance.Id))!.MemoryMax);
    }

    [Fact]
    public async Task A_rate_limit_is_reported_and_leaves_no_half_turn_behind()
    {
        _keys.Key = "sk-test";
        var chat = Service();
        // No reply is queued, so the double answers 429, which surfaces as a RateLimited transport
        // error.
        var error = await Assert.ThrowsAsync<AiTransportException>(() => chat.SendAsync("lost words", default));
        Assert.Equal(AiErrorReason.RateLimited, error.Reason);

        _replies.Enqueue(Sse(Start, Text("Hi"), End));
        await chat.SendAsync("second", default);
        // The failed prompt is not kept, so the next request's history does not contain it.
        Assert.DoesNotContain("lost words", _ai.Requests[^1].Body);
    }

    [Fact]
    public void Suggestions_and_prompts_follow_their_rules()
    {
        // Lines marked with "-", "*" or "•" and the plain line "C" are taken and the blank line is
        // skipped. Here the result ends at D, so "E" is not among them.
        Assert.Equal("Pick one.|A|B|C|D", Extract("Pick one.\n<suggestions>\n- A\n* B\n\nC\n• D\nE\n</suggestions>"));
        // An unclosed block still splits the reply: the text before it is trimmed to "Cut" and
        // "half" is taken as a suggestion.
        Assert.Equal("Cut|half", Extract("Cut <suggestions>- half"));
        Assert.Equal("plain", Extract("plain"));

        // A name with a space or punctuation gives no match-setup context.
        Assert.False(QuickSetupPrompts.TryBuildMatchSetupContext("no spaces!", out _));
        Assert.True(QuickSetupPrompts.TryBuildMatchSetupContext("Alex_2", out var match));
        Assert.Contains("\"Alex_2\"", match);
        Assert.StartsWith("[Context] Target: the existing instance \"Pack\" (id i1, Fabric 1.21.1)",
            QuickSetupPrompts.BuildModifyContext("hi", "i1", "Pack", "Fabric 1.21.1", "1.20"));
        // With no instance id, the context names a new instance on the given version and the
        // prompt follows after a blank line.
        Assert.Equal("[Context] Target: a new instance on Minecraft 1.20.\n\nhi", QuickSetupPrompts.BuildModifyContext("hi", null, "", "", "1.20"));

        // Slugs are lowercased, unknown ones are dropped and the rest come back as ["emotecraft",
        // "journeymap"].
        var prefs = new GamePreferences { Minimap = true, RequiredMods = RequiredModCatalog.NormalizeSlugs(["JOURNEYMAP", "unknown", "emotecraft"]) };
        Assert.Equal(["emotecraft", "journeymap"], prefs.RequiredMods);
        // Minimap on together with a required JourneyMap produces a conflicts entry that lists the
        // minimap mods.
        Assert.Equal("\n[Preferences] minimap=on; fullbright=off; language=pl_pl; music=Default; required_mods=Emotecraft, JourneyMap; " +
                     "conflicts=minimap: JourneyMap, Xaero's Minimap",
            QuickSetupPrompts.BuildPreferencesContext(true, false, MinecraftLocales.FromLauncherCulture("pl-PL"), prefs.Music,
                RequiredModCatalog.Resolve(prefs.RequiredMods), RequiredModCatalog.FindConflicts(prefs)));
    }

    [Fact]
    public void Preferred_mods_take_their_catalog_name_and_are_not_added_twice()
    {
        // The proposal already holds Simple Voice Chat under its project id, so the required
        // "simple-voice-chat" must not be added a second time.
        var proposal = new ModpackProposal("p", "Pack", "Why", new ProposalTarget("new_instance", null, null, "1.21.1", "fabric", null, null, false, null),
            [new ProposedMod(null, "9eGKb6K1", null, "Simple Voice Chat", null, "mod", "Talk")]);
        var prefs = new GamePreferences { RequiredMods = ["simple-voice-chat", "emotecraft"] };

        var mods = GameConfigPlanner.EnsurePreferredMods(proposal, prefs, "From your preferences").Mods;

        // Emotecraft is added under its catalog title and placed before the proposal's own mod.
        Assert.Equal(["Emotecraft", "Simple Voice Chat"], mods.Select(m => m.Title));
    }

    [Fact]
    public async Task The_review_shows_modrinth_descriptions_and_returns_the_edited_mod_list()
    {
        // Requests whose path ends in "/projects" get the batch lookup; every other request gets
        // the search result.
        var modrinth = new FakeHttp(r => FakeHttp.Json(r.RequestUri!.AbsolutePath.EndsWith("/projects")
            ? """[{"id":"AANobbMI","slug":"sodium","title":"Sodium","description":"Fast rendering"}]"""
            : """{"hits":[{"project_id":"P2","slug":"lithium","title":"Lithium","description":"Fast ticks"}]}"""));
        // An existing instance with no game config, so CanApprove depends only on the mod rows.
        var proposal = new ModpackProposal("p", "Pack", "Why", new ProposalTarget("existing_instance", "i1", null, "1.21.1", "fabric", null, null, false, null),
            [new ProposedMod(null, "sodium", null, "Sodium", null, "mod", "FPS")]);
        var review = new ModReviewViewModel(proposal, new ModrinthClient(modrinth.Client()), _loc);

        await review.LoadDescriptionsAsync();
        // The proposed id "sodium" is found through the project's slug.
        Assert.Equal("Fast rendering", review.Mods.Single().Description);
        review.RemoveCommand.Execute(review.Mods.Single());
        // With its only row removed, nothing is left to build.
        Assert.False(review.CanApprove);
        review.SearchText = "ticks";
        await review.SearchCommand.ExecuteAsync(null);
        review.AddCommand.Execute(review.Results.Single());

        Assert.True(review.CanApprove);
        Assert.Equal(["P2"], review.BuildOutcome().Mods.Select(m => m.ProjectId));
        // The last request is the search, and its URL filters by the game version, with the colon
        // URL-encoded.
        Assert.Contains("versions%3A1.21.1", modrinth.Requests[^1].Request.RequestUri!.AbsoluteUri);
    }

    /// <summary>
    /// Empty account and token stores are used when a test passes none, and the chat then falls
    /// back to the Anthropic key.
    /// </summary>
    private AiChatService Service(IAccountStore? accounts = null, ITokenStore? tokens = null) =>
        new(_keys, accounts ?? new AccountStore(_dir.File("none.json")), tokens ?? new MemoryTokenStore(), null!,
            new SystemSpecsProvider(), _instances, _ai.Client());

    /// <summary>
    /// Joins the cleaned text and then each suggestion with "|" for compact assertions.
    /// </summary>
    private static string Extract(string reply)
    {
        var (cleaned, extracted) = SuggestionParser.Extract(reply);
        return string.Join("|", extracted.Prepend(cleaned));
    }

    /// <summary>
    /// A minimal message_start event. The chat text comes only from the delta events that follow.
    /// </summary>
    private const string Start = """{"type":"message_start","message":{"id":"m","type":"message","role":"assistant","model":"c","content":[],"stop_reason":null,"stop_sequence":null,"usage":{"input_tokens":1,"output_tokens":1}}}""";

    private const string End = """{"type":"message_stop"}""";

    /// <summary>
    /// JsonSerializer.Serialize quotes and escapes the text, so newlines inside it stay valid JSON.
    /// </summary>
    private static string Text(string text) =>
        """{"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":""" + JsonSerializer.Serialize(text) + "}}";

    /// <summary>A tool call, its input streamed in two pieces.</summary>
    private static string ToolUse(string id, string name, string input) => string.Join("\n\n",
        $$"""{"type":"content_block_start","index":1,"content_block":{"type":"tool_use","id":"{{id}}","name":"{{name}}","input":{ } } }""",
        InputPiece(input[..5]), InputPiece(input[5..]));

    /// <summary>
    /// ToolUse sends the input in two pieces, split after the fifth character, so the service must
    /// join partial JSON before parsing it.
    /// </summary>
    private static string InputPiece(string json) =>
        """{"type":"content_block_delta","index":1,"delta":{"type":"input_json_delta","partial_json":""" + JsonSerializer.Serialize(json) + "}}";

    /// <summary>
    /// Splits any joined events apart and frames each as "event: &lt;type&gt;" plus a one-line
    /// "data:" field. Every event ends with a blank line, as the stream format requires.
    /// </summary>
    private static HttpResponseMessage Sse(params string[] events) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(
            string.Concat(events.SelectMany(e => e.Split("\n\n")).Select(e =>
                $"event: {JsonDocument.Parse(e).RootElement.GetProperty("type").GetString()}\ndata: {e.ReplaceLineEndings(" ")}\n\n")),
            Encoding.UTF8, "text/event-stream"),
    };

    /// <summary>
    /// Holds the key in memory so a test can set or clear it directly.
    /// </summary>
    private sealed class Keys : IAnthropicKeyStore
    {
        public string? Key { get; set; }

        public string? GetKey() => Key;

        public void SetKey(string key) => Key = key;

        public void ClearKey() => Key = null;

        public bool HasKey => Key is not null;
    }

    /// <summary>
    /// Always declines and closes nothing.
    /// </summary>
    private sealed class Review : IModpackReviewPrompt
    {
        public Task<ModpackReviewOutcome> ReviewAsync(ModpackProposal proposal) => Task.FromResult(ModpackReviewOutcome.Declined);

        public void CloseOpen()
        {
        }
    }
}
