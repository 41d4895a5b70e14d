/*
 * Runs chat turns against the Messages API. SendAsync streams each reply, forwards text pieces
 * through TextDelta and collects tool calls. It runs those tools locally and sends their results
 * back until the model answers without a tool call. Tools that need the player raise
 * ApprovalRequested or ReviewRequested and wait on a task carried by the request object. The
 * conversation lives in one list shared across turns, and a failed turn removes everything it
 * appended. CreateClient picks the endpoint and credential anew for every turn.
 */
using System.Text;
using System.Text.Json;
using Launcher.Core.Json;
using Anthropic;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Instances;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods.Modrinth;
using Launcher.Core.Security;

namespace Launcher.Core.Ai;

/// <summary>The quick-setup assistant on Anthropic's Messages API: streamed replies, tools run here.
/// Signs in with the player's stored key, else <c>ANTHROPIC_API_KEY</c>, else the backend session through the
/// backend's relay.</summary>
public sealed class AiChatService : IAiChatService
{
    public const string AnthropicBaseUrl = "https://api.anthropic.com";

    /// <summary>The backend's relay of the Messages API, for players signed in to the backend.</summary>
    public const string BackendBaseUrl = PellaTiaApiClient.DefaultBaseUrl + "/api/ai";

    private const int MaxTokens = 4096;

    /// <summary>Tools that run only after the player's go-ahead.</summary>
    private static readonly string[] ApprovalTools = ["set_instance_memory"];

    /// <summary>
    /// Parsed once from ToolsJson when the type is first used; each raw JSON object is wrapped as a
    /// tool definition.
    /// </summary>
    private static readonly IReadOnlyList<ToolUnion> Tools = JsonSerializer
        .Deserialize<List<Dictionary<string, JsonElement>>>(ToolsJson)!
        .Select(raw => (ToolUnion)Tool.FromRawUnchecked(raw))
        .ToList();

    private readonly IAnthropicKeyStore _keys;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IModrinthClient _modrinth;
    private readonly ISystemSpecsProvider _specs;
    private readonly IInstanceStore _instances;
    private readonly HttpClient _http;
    /// <summary>
    /// The conversation sent with every request; Reset replaces it and never clears it.
    /// </summary>
    private List<MessageParam> _history = [];

    public AiChatService(IAnthropicKeyStore keys, IAccountStore accounts, ITokenStore tokens, IModrinthClient modrinth,
        ISystemSpecsProvider specs, IInstanceStore instances, HttpClient http)
    {
        _keys = keys;
        _accounts = accounts;
        _tokens = tokens;
        _modrinth = modrinth;
        _specs = specs;
        _instances = instances;
        _http = http;
    }

    public event EventHandler<string>? TextDelta;

    public event EventHandler<ModpackReviewRequest>? ReviewRequested;

    public event EventHandler<AiApprovalRequest>? ApprovalRequested;

    /// <summary>A new list, so a turn still unwinding after a reset writes into the old one.</summary>
    public void Reset() => _history = [];

    public async Task SendAsync(string text, CancellationToken ct)
    {
        var history = _history;
        // Everything from start on belongs to this turn; the catch block removes it, so a failed
        // turn leaves history as it was before the user's message.
        var start = history.Count;
        // Outside the try: when no credential exists, the AiTransportException leaves history
        // untouched because the user message is not yet added.
        var client = CreateClient();
        history.Add(new UserMessageParam(text));
        try
        {
            while (true)
            {
                // Each pass of the loop is one model response, and the loop continues only while
                // that response asks for tools.
                var reply = new StringBuilder();
                var calls = new List<(string Id, string Name, StringBuilder Json)>();
                var request = new MessageCreateParams
                {
                    Model = Model.ClaudeSonnet4_6, MaxTokens = MaxTokens, System = SystemPrompt, Tools = Tools, Messages = history.ToList(),
                };
                await foreach (var e in client.Messages.CreateStreaming(request, ct))
                {
                    // A tool-use block opens a new call; its input arrives afterwards as partial
                    // JSON deltas.
                    if (e.TryPickContentBlockStart(out var block) && block.ContentBlock.TryPickToolUse(out var use))
                    {
                        calls.Add((use.ID, use.Name, new StringBuilder()));
                    }
                    else if (e.TryPickContentBlockDelta(out var delta))
                    {
                        if (delta.Delta.TryPickText(out var piece))
                        {
                            reply.Append(piece.Text);
                            TextDelta?.Invoke(this, piece.Text);
                        }
                        else if (delta.Delta.TryPickInputJson(out var json) && calls.Count > 0)
                        {
                            // Input fragments are appended to the most recently opened call; a
                            // fragment arriving before any call is dropped.
                            calls[^1].Json.Append(json.PartialJson);
                        }
                    }
                }

                // A call that streamed no input is parsed as an empty object, because
                // JsonDocument.Parse rejects an empty string.
                var inputs = calls.Select(c => JsonDocument.Parse(c.Json.Length == 0 ? "{}" : c.Json.ToString()).RootElement).ToList();
                // The assistant message records the text, if any, followed by every tool call, so
                // the next request replays exactly what the model said.
                List<ContentBlockParam> said = reply.Length > 0 ? [new TextBlockParam(reply.ToString())] : [];
                said.AddRange(calls.Select((c, i) => (ContentBlockParam)new ToolUseBlockParam
                {
                    ID = c.Id, Name = c.Name, Input = inputs[i].Deserialize<Dictionary<string, JsonElement>>()!,
                }));
                history.Add(new AssistantMessageParam(said));
                // No tool calls means the reply is final and the turn ends.
                if (calls.Count == 0)
                {
                    return;
                }

                var results = new List<ContentBlockParam>();
                // Tools run one at a time in the order the model called them, and each result
                // carries the call's id so the model can match them.
                for (var i = 0; i < calls.Count; i++)
                {
                    var (result, failed) = await RunToolAsync(calls[i].Name, inputs[i], ct);
                    results.Add(new ToolResultBlockParam(calls[i].Id) { Content = result, IsError = failed ? true : null });
                }

                history.Add(new UserMessageParam(results));
            }
        }
        catch (Exception ex)
        {
            // A failed turn leaves no half exchange (a tool call without its result) behind.
            history.RemoveRange(start, history.Count - start);
            // Only a cancellation the caller requested propagates as is. Any other failure becomes
            // an AiTransportException with a reason, so an OperationCanceledException not caused
            // by ct maps to TimedOut.
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
            {
                throw;
            }

            throw new AiTransportException(Reason(ex), ex);
        }
    }

    private AnthropicClient CreateClient()
    {
        var key = _keys.GetKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        }

        if (!string.IsNullOrWhiteSpace(key))
        {
            return new AnthropicClient { HttpClient = _http, BaseUrl = AnthropicBaseUrl, ApiKey = key.Trim() };
        }

        // Only the default account's backend id is used; no default account, no linked id or no
        // stored token all end in NotSignedIn.
        var id = _accounts.GetDefault()?.PellaTiaAccountId;
        var token = string.IsNullOrEmpty(id) ? null : _tokens.GetPellaTiaToken(id);
        return string.IsNullOrEmpty(token)
            ? throw new AiTransportException(AiErrorReason.NotSignedIn)
            : new AnthropicClient { HttpClient = _http, BaseUrl = BackendBaseUrl, AuthToken = token };
    }

    /// <summary>
    /// API errors map by status code: 429 gives RateLimited, 401 gives NotSignedIn, 504 gives
    /// TimedOut because that arm precedes the &gt;= 500 arm, and 400 falls to BadResponse.
    /// </summary>
    private static AiErrorReason Reason(Exception ex) => ex switch
    {
        AnthropicApiException api => (int)api.StatusCode switch
        {
            429 => AiErrorReason.RateLimited,
            401 or 403 => AiErrorReason.NotSignedIn,
            408 or 504 => AiErrorReason.TimedOut,
            >= 500 => AiErrorReason.Unavailable,
            _ => AiErrorReason.BadResponse,
        },
        AnthropicSseException => AiErrorReason.Unavailable,
        AnthropicIOException or HttpRequestException => AiErrorReason.Offline,
        OperationCanceledException or TimeoutException => AiErrorReason.TimedOut,
        _ => AiErrorReason.BadResponse,
    };

    /// <summary>Runs one tool call; the text answers the model, <c>Failed</c> marks it an error.</summary>
    private async Task<(string Result, bool Failed)> RunToolAsync(string name, JsonElement input, CancellationToken ct)
    {
        // Every failure except cancellation is caught and returned as an error result, so a
        // failing tool lets the model carry on instead of ending the turn.
        try
        {
            // Approval tools wait on the request's Decision task; a false answer returns a
            // declined message that is not flagged as an error, and cancelling ct ends the wait.
            if (ApprovalTools.Contains(name))
            {
                var approval = new AiApprovalRequest(name, input);
                ApprovalRequested?.Invoke(this, approval);
                if (!await approval.Decision.WaitAsync(ct))
                {
                    return ("The player declined this action.", false);
                }
            }

            switch (name)
            {
                case "search_mods":
                    var found = await _modrinth.SearchAsync(Text(input, "query") ?? "", Text(input, "game_version"), Text(input, "loader"), 10);
                    // Falls back to the slug when a hit has no project id, so every entry gives
                    // the model an id it can use in propose_modpack.
                    return (Json(found.Hits.Select(h => new { ProjectId = h.ProjectId ?? h.Slug, h.Slug, h.Title, h.Description })), false);
                case "get_system_specs":
                    return (Json(await _specs.GetAsync(ct)), false);
                case "propose_modpack":
                    var proposal = input.Deserialize<ModpackProposal>(LauncherJson.Snake)!;
                    // Fills a missing PackId with a new GUID written as 32 hex digits, and a
                    // missing mod list with an empty one, before the review is shown.
                    var review = new ModpackReviewRequest(proposal with { PackId = proposal.PackId ?? Guid.NewGuid().ToString("N"), Mods = proposal.Mods ?? [] });
                    ReviewRequested?.Invoke(this, review);
                    // Holds the turn until the review handler completes Outcome, then reports
                    // approval, build success and the titles of the final mods.
                    var outcome = await review.Outcome.WaitAsync(ct);
                    return (Json(new { outcome.Approved, outcome.BuildSucceeded, Mods = outcome.Mods.Select(m => m.Title) }), false);
                case "set_instance_memory":
                    // A missing memory_max_mb throws from GetProperty and a non-integer throws
                    // from GetInt32; the catch turns either into an error result.
                    await _instances.UpdateAsync(Text(input, "instance_id") ?? "", new InstanceUpdate { MemoryMax = input.GetProperty("memory_max_mb").GetInt32() });
                    return ("Done.", false);
                default:
                    // An unknown name is reported to the model as an error result rather than
                    // thrown.
                    return ($"Unknown tool {name}.", true);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ($"The tool failed: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Null when the property is absent or not a JSON string, so {"query": 5} gives null.
    /// </summary>
    private static string? Text(JsonElement input, string name) =>
        input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string Json(object value) => JsonSerializer.Serialize(value, LauncherJson.Snake);

    /// <summary>
    /// The prompt refers to the tools by the names used in the RunToolAsync switch and the
    /// ToolsJson schemas, so renaming a tool means changing all three.
    /// </summary>
    private const string SystemPrompt = """
        You are the modpack assistant of a Minecraft launcher. Help the player build or improve a Minecraft instance.
        Messages start with a [Context] line naming the target (a new instance, or an existing one with its id) and may
        carry a [Preferences] line: honour it (language, music, the required mods; mention any conflicts).
        Look mods up with search_mods and use only project ids it returned; check the PC with get_system_specs when
        performance matters. When the plan is ready, call propose_modpack: the player reviews it and the launcher builds
        it, and the result tells you whether it was approved and built. Set craft_client only for the PellaTia server's
        own client. To change an existing instance's memory, call set_instance_memory. Keep replies short, in the
        player's language. End every reply with two to four short follow-up prompts the player could send, one per line,
        inside <suggestions></suggestions>.
        """;

    /// <summary>
    /// Each input_schema tells the model what to send; propose_modpack input is deserialized into
    /// ModpackProposal with LauncherJson.Snake, so these property names feed that mapping.
    /// </summary>
    private const string ToolsJson = """
        [
          {"name": "search_mods", "description": "Searches Modrinth for mods.",
           "input_schema": {"type": "object", "required": ["query"], "properties": {
             "query": {"type": "string"}, "game_version": {"type": "string"}, "loader": {"type": "string", "enum": ["fabric", "quilt", "forge", "neoforge"]}}}},
          {"name": "get_system_specs", "description": "The player's PC: total memory in MB and logical cores.",
           "input_schema": {"type": "object", "properties": {}}},
          {"name": "propose_modpack", "description": "Shows the player a modpack for review; on approval the launcher builds it.",
           "input_schema": {"type": "object", "required": ["title", "description", "target", "mods"], "properties": {
             "title": {"type": "string"}, "description": {"type": "string", "description": "Why the pack fits."},
             "target": {"type": "object", "required": ["mode", "game_version"], "properties": {
               "mode": {"type": "string", "enum": ["new_instance", "existing_instance"]}, "instance_id": {"type": "string"},
               "name": {"type": "string"}, "game_version": {"type": "string"}, "loader": {"type": "string", "enum": ["fabric", "quilt", "forge", "vanilla"]},
               "loader_version": {"type": "string"}, "memory_max_mb": {"type": "integer"}, "craft_client": {"type": "boolean"},
               "game_config": {"type": "object", "description": "Game options to set.", "properties": {
                 "gui_scale": {"type": "integer"}, "gamma": {"type": "number"}, "render_distance": {"type": "integer"},
                 "simulation_distance": {"type": "integer"}, "max_fps": {"type": "integer"}, "v_sync": {"type": "boolean"},
                 "graphics": {"type": "string", "enum": ["fast", "fancy", "fabulous"]}, "particles": {"type": "string", "enum": ["all", "decreased", "minimal"]},
                 "entity_distance_scaling": {"type": "number"}}}}},
             "mods": {"type": "array", "items": {"type": "object", "required": ["project_id", "title"], "properties": {
               "project_id": {"type": "string"}, "version_id": {"type": "string"}, "title": {"type": "string"}, "icon_url": {"type": "string"},
               "kind": {"type": "string", "enum": ["mod", "resourcepack", "shader"]}, "reason": {"type": "string"}}}}}}},
          {"name": "set_instance_memory", "description": "Sets an existing instance's maximum Java memory (asks the player first).",
           "input_schema": {"type": "object", "required": ["instance_id", "memory_max_mb"], "properties": {
             "instance_id": {"type": "string"}, "memory_max_mb": {"type": "integer"}}}}
        ]
        """;
}
