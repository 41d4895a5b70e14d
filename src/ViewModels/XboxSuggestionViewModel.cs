using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.App.Controls;

namespace Launcher.App.ViewModels;

// One "Add player" Xbox-search result, relationship ∈ none|pending_out|pending_in|friends.
// Drives the suggestion list + the per-row actions.
public sealed partial class XboxSuggestionViewModel : ObservableObject
{
    /// <summary>
    /// Cleared by MarkDone; the constructor sets it only for "none" and "pending_in", where a send
    /// or accept is possible.
    /// </summary>
    [ObservableProperty]
    private bool _canAct;

    /// <summary>
    /// Null for "none" and "pending_in", and for any relationship string the constructor does not
    /// recognise.
    /// </summary>
    [ObservableProperty]
    private string? _stateText;

    [ObservableProperty] private ImageSource? _headAvatar;

    public string Xuid { get; }
    public string Uuid { get; }
    public string Username { get; }
    public string? Gamertag { get; }
    public bool IsPremium { get; }
    // The other player already sent a request to us.
    public bool IsPendingIn { get; }

    /// <summary>
    /// Relationship values are matched exactly and case-sensitively, so an unexpected spelling
    /// leaves the row with no action and no state label.
    /// </summary>
    public XboxSuggestionViewModel(string xuid, string uuid, string username, string? gamertag,
        bool isPremium, string relationship, string? pendingOutLabel = null, string? friendsLabel = null)
    {
        Xuid = xuid;
        Uuid = uuid;
        Username = username;
        Gamertag = gamertag;
        IsPremium = isPremium;
        IsPendingIn = relationship == "pending_in";
        CanAct = relationship is "none" or "pending_in"; // only these allow an action (send / accept)
        StateText = relationship switch { "pending_out" => pendingOutLabel, "friends" => friendsLabel, _ => null };
        // Server's cached face for this row.
        TaskExtensions.SafeFireAndForget(LoadAvatarAsync(), nameof(LoadAvatarAsync));
    }

    /// <summary>
    /// Called after a send or accept; disables further actions so the row cannot fire the same
    /// request twice.
    /// </summary>
    public void MarkDone(string stateText)
    {
        CanAct = false;
        StateText = stateText;
    }

    /// <summary>
    /// Runs fire-and-forget from the constructor, so HeadAvatar may be set after the row is already
    /// displayed.
    /// </summary>
    private async Task LoadAvatarAsync()
    {
        HeadAvatar = await SkinAvatar.LoadHeadAsync(null, Username);
    }
}
