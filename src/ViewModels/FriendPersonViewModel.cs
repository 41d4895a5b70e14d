using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.App.Controls;
using Launcher.App.Services;             // PresenceFormatting
using Launcher.Core.Authentication;       // FriendGameInfo
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

// One row of the flat People list: an embedded friend plus its presence. Online rows show an
// activity line; offline rows show "Last seen <when>".
public sealed partial class FriendPersonViewModel : ObservableObject
{
    /// <summary>
    /// Set only through ApplyPresence, together with ActivityText and LastSeenText, so exactly one
    /// of those two is non-null after a call.
    /// </summary>
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private string? _activityText;
    [ObservableProperty] private string? _lastSeenText;
    [ObservableProperty] private bool _isPremium;
    [ObservableProperty] private bool _isCracked;
    [ObservableProperty] private bool _canAddOnXbox;
    // Unread direct messages from this friend; unread chats glow so they're not missed.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnreadDms))]
    private int _unreadDms;
    [ObservableProperty] private ImageSource? _headAvatar;   // the friend's cached Minecraft face (null → the person glyph)

    /// <summary>
    /// Recomputed whenever UnreadDms changes through NotifyPropertyChangedFor; a zero or negative
    /// count shows no glow.
    /// </summary>
    public bool HasUnreadDms => UnreadDms > 0;

    public string Uuid { get; }
    public string Username { get; }
    public string? CreatedAt { get; } // ISO-8601 UTC — drives the "Member since" label
    // Xbox user id, when known.
    public string? Xuid { get; init; }

    // "Mar 12" once the account timestamp is known.
    public string? CreatedAtText =>
        CreatedAt is not null && DateTimeOffset.TryParse(CreatedAt, out var t)
            ? t.ToLocalTime().ToString("MMM d")
            : null;

    public FriendPersonViewModel(string uuid, string username, string? createdAt = null)
    {
        Uuid = uuid;
        Username = username;
        CreatedAt = createdAt;
        // Load this friend's cached head in the background.
        TaskExtensions.SafeFireAndForget(LoadAvatarAsync(), nameof(LoadAvatarAsync));
    }

    // Online (any status but "offline") → activity text; offline → "Last seen <relative>".
    public void ApplyPresence(string status, FriendGameInfo? gameInfo, long? lastOnlineAt, ILocalizationService loc)
    {
        // A null status counts as offline, as does the exact string "offline"; any other value,
        // including unknown ones, is treated as online.
        IsOnline = status is not null && status != "offline";
        ActivityText = IsOnline ? PresenceFormatting.ActivityText(status, gameInfo, loc) : null;
        LastSeenText = IsOnline ? null : PresenceFormatting.LastSeenText(lastOnlineAt, loc);
    }

    /// <summary>
    /// Fire-and-forget from the constructor; until it completes HeadAvatar stays null and the view
    /// shows the person glyph.
    /// </summary>
    private async Task LoadAvatarAsync()
    {
        HeadAvatar = await SkinAvatar.LoadHeadAsync(null, Username);
    }
}
