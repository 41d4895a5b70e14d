using System.Text.Json;

namespace Launcher.Core.Ai;

/// <summary>The quick-setup assistant: one conversation, streamed, with tools. Events are raised on the
/// context <see cref="SendAsync"/> was called on.</summary>
public interface IAiChatService
{
    /// <summary>A piece of the assistant's reply text.</summary>
    event EventHandler<string>? TextDelta;

    /// <summary>The assistant proposes a modpack; its tool call waits for <see cref="ModpackReviewRequest.Complete"/>.</summary>
    event EventHandler<ModpackReviewRequest>? ReviewRequested;

    /// <summary>A tool needs the player's go-ahead; it waits for Approve or Deny.</summary>
    event EventHandler<AiApprovalRequest>? ApprovalRequested;

    /// <summary>Sends the player's message and runs the turn (tool calls included) to its end.</summary>
    /// <exception cref="AiTransportException">The service could not be reached or answered with an error.</exception>
    Task SendAsync(string text, CancellationToken ct);

    /// <summary>Forgets the conversation.</summary>
    void Reset();
}

/// <summary>A proposal waiting for the player's review.</summary>
public sealed class ModpackReviewRequest(ModpackProposal proposal)
{
    private readonly TaskCompletionSource<ModpackReviewOutcome> _outcome = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public ModpackProposal Proposal { get; } = proposal;

    public Task<ModpackReviewOutcome> Outcome => _outcome.Task;

    /// <summary>Answers the waiting tool call; later calls are ignored.</summary>
    public void Complete(ModpackReviewOutcome outcome) => _outcome.TrySetResult(outcome);
}

/// <summary>What the player made of a proposal: approved with the reviewed mods, and whether the build landed.</summary>
public sealed record ModpackReviewOutcome(bool Approved, IReadOnlyList<ProposedMod> Mods)
{
    public static ModpackReviewOutcome Declined { get; } = new(false, []);

    public bool BuildSucceeded { get; init; }
}

/// <summary>A tool call waiting for the player's go-ahead.</summary>
public sealed class AiApprovalRequest(string toolName, JsonElement input)
{
    private readonly TaskCompletionSource<bool> _decision = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string ToolName { get; } = toolName;

    public JsonElement Input { get; } = input;

    public Task<bool> Decision => _decision.Task;

    public void Approve() => _decision.TrySetResult(true);

    public void Deny() => _decision.TrySetResult(false);
}

public enum AiErrorReason
{
    RateLimited,
    NotSignedIn,
    Unavailable,
    TimedOut,
    Offline,
    BadResponse,
}

/// <summary>The assistant's service failed; <see cref="Reason"/> says how.</summary>
public sealed class AiTransportException(AiErrorReason reason, Exception? inner = null)
    : Exception($"AI service: {reason}", inner)
{
    public AiErrorReason Reason { get; } = reason;
}
