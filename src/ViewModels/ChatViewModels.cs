using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Ai;
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

/// <summary>
/// One row in the chat transcript.
/// </summary>
public abstract partial class ChatMessageViewModel : ObservableObject;

/// <summary>The local user's own message. Immutable once sent.</summary>
public sealed class UserMessageViewModel(string text) : ChatMessageViewModel
{
    public string Text { get; } = text;
}

/// <summary>
/// The assistant's reply. Text streams in via <see cref="Append"/>.
/// </summary>
public sealed partial class AssistantMessageViewModel : ChatMessageViewModel
{
    /// <summary>The reply text, streamed token-by-token.</summary>
    [ObservableProperty]
    private string _text = "";

    public void Append(string delta) => Text += delta;
}

/// <summary>
/// A proposal or tool action awaiting the user's approval. It is built either from a
/// <see cref="ModpackProposal"/> or from an <see cref="AiApprovalRequest"/>.
/// </summary>
public sealed partial class ApprovalCardViewModel : ChatMessageViewModel
{
    /// <summary>
    /// Exactly one of _request and _proposal is set, depending on which constructor built the card.
    /// </summary>
    private readonly AiApprovalRequest? _request;
    private readonly ModpackProposal? _proposal;
    private readonly Action<ModpackProposal>? _onApproveProposal;
    private readonly ILocalizationService _loc;

    /// <summary>Has the user already approved or denied this card?</summary>
    [ObservableProperty]
    private bool _decided;

    /// <summary>The label shown once decided ("Approved"/"Denied"), care of <see cref="ILocalizationService"/>.</summary>
    [ObservableProperty]
    private string _decisionLabel;

    public ApprovalCardViewModel(ModpackProposal proposal, ILocalizationService loc, Action<ModpackProposal>? onApprove = null)
    {
        _loc = loc;
        _proposal = proposal;
        _onApproveProposal = onApprove;
        Title = proposal.Title;
        Detail = proposal.Rationale;
        TargetLine = BuildTargetLine(proposal.Target);
        // A blank reason shows the title alone instead of a dangling dash.
        ModLines = proposal.Mods.Select(m => string.IsNullOrWhiteSpace(m.Reason) ? m.Title : $"{m.Title} — {m.Reason}").ToList();
        IsActionable = onApprove is not null;
    }

    public ApprovalCardViewModel(AiApprovalRequest request, ILocalizationService loc)
    {
        _loc = loc;
        _request = request;
        Title = _loc["QuickSetup.Card.ActionTitle"];
        Detail = ToolCallSummary.Describe(request.ToolName, request.Input);
        // Tool actions have no target, so TargetLine stays null.
        ModLines = new List<string>();
        IsActionable = true;
    }

    /// <summary>Card title (proposal title, or "Action required").</summary>
    public string Title { get; }

    /// <summary>The one-line detail shown under the title (proposal rationale, or a tool-call summary).</summary>
    public string Detail { get; }

    /// <summary>"Name · Version · Loader" meta line, or null when the card has no proposal target.</summary>
    public string? TargetLine { get; }

    /// <summary>Planned mod lines, or empty for a tool action.</summary>
    public IReadOnlyList<string> ModLines { get; }

    /// <summary>False for a proposal card built without an approve callback.</summary>
    public bool IsActionable { get; }

    [RelayCommand]
    private void Approve()
    {
        // Null for proposal cards, so only tool-action cards answer a request here.
        _request?.Approve();
        // A proposal card with no callback still ends up marked Approved.
        if (_proposal is not null) _onApproveProposal?.Invoke(_proposal);
        Decided = true;
        DecisionLabel = _loc["QuickSetup.Card.Approved"];
    }

    [RelayCommand]
    private void Deny()
    {
        _request?.Deny();
        Decided = true;
        DecisionLabel = _loc["QuickSetup.Card.Denied"];
    }

    private static string BuildTargetLine(ProposalTarget target)
    {
        // Null, empty or any casing of "vanilla" shows as "Vanilla"; otherwise only the first
        // letter is upper-cased, e.g. "fabric" becomes "Fabric".
        var loader = string.IsNullOrEmpty(target.Loader) || string.Equals(target.Loader, "vanilla", StringComparison.OrdinalIgnoreCase)
            ? "Vanilla"
            : char.ToUpperInvariant(target.Loader[0]) + target.Loader[1..];
        // Mode is compared case-sensitively; any other mode uses Name.
        var name = target.Mode == "existing_instance" ? target.InstanceId ?? "instance" : target.Name ?? "new instance";
        var line = $"{name} · {target.GameVersion} · {loader}";
        // Example: "My Pack · 1.20.1 · Fabric · 4096 MB", or without the last part when no memory
        // limit is set.
        return target.MemoryMaxMb is { } mb ? $"{line} · {mb} MB" : line;
    }
}

/// <summary>
/// Play/Launch card for an instance. <c>CanExecute</c> is disabled while <see cref="IsLaunching"/>,
/// so the card can't launch twice concurrently.
/// </summary>
public sealed partial class LaunchCardViewModel : ChatMessageViewModel
{
    private readonly Func<Task> _launch;

    /// <summary>True while the game is launching; drives <see cref="PlayCommand"/>'s <c>CanExecute</c>.</summary>
    [ObservableProperty]
    private bool _isLaunching;

    public LaunchCardViewModel(string instanceName, Func<Task> launch)
    {
        InstanceName = instanceName;
        _launch = launch;
    }

    public string InstanceName { get; }

    private bool CanPlay() => !IsLaunching;

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task Play()
    {
        // Set before the first await so the command disables at once, before the launch starts.
        IsLaunching = true;
        try
        {
            await _launch();
        }
        finally
        {
            // Runs whether the launch completes or throws, so a failed launch leaves the card
            // playable again.
            IsLaunching = false;
        }
    }

    /// <summary>
    /// Without this the Play button would keep the enabled state it had before the flag changed.
    /// </summary>
    partial void OnIsLaunchingChanged(bool value) => PlayCommand.NotifyCanExecuteChanged();
}
