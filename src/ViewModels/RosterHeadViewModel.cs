using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Controls;
using Launcher.App.Services;

namespace Launcher.App.ViewModels;

/// <summary>One earned badge: its name, icon and tier colour.</summary>
public sealed record EarnedBadgeItem(string Name, string Icon, string TierColor);

/// <summary>
/// A leaderboard row's Minecraft head. Lives as its own tiny VM so the head
/// load runs per row, on demand, rather than for every row at once.
/// </summary>
public sealed partial class RosterHeadViewModel : ObservableObject
{
    /// <summary>
    /// Nothing is loaded here; HeadAvatar starts null and stays so until a caller awaits
    /// LoadHeadAsync.
    /// </summary>
    public RosterHeadViewModel(string username, bool isFriend)
    {
        Username = username;
        IsFriend = isFriend;
    }

    /// <summary>
    /// Get-only, so a running head load and the row it fills always refer to the same player name.
    /// </summary>
    public string Username { get; }
    public bool IsFriend { get; }

    /// <summary>Resolved MC head. Observably raised so each row updates the
    /// instant its own head arrives.</summary>
    [ObservableProperty] private ImageSource? _headAvatar;

    /// <summary>Loads this row's head and stores it in <see cref="HeadAvatar"/>.</summary>
    public async Task LoadHeadAsync() =>
        HeadAvatar = await SkinAvatar.LoadHeadAsync(null, Username);
}
