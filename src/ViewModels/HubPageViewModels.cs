/*
 * Four page view models each wrap a shared child view model and offer a Back command that returns
 * to PellaTiaViewModel through INavigationService. Only the rankings page starts work on
 * construction: it kicks off a leaderboard refresh without awaiting it, so the page appears before
 * the data arrives. The stats page wraps the PellaTiaViewModel itself instead of a separate child.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;

namespace Launcher.App.ViewModels;

public sealed partial class RankingsPageViewModel : ObservableObject
{
    private readonly INavigationService _navigation;

    public ServerLeaderboardViewModel Leaderboard { get; }

    public RankingsPageViewModel(ServerLeaderboardViewModel leaderboard, INavigationService navigation)
    {
        Leaderboard = leaderboard;
        _navigation = navigation;
        // The refresh is not awaited, because a constructor cannot await; the method name is
        // passed along with the task.
        Leaderboard.RefreshAsync().SafeFireAndForget(nameof(Leaderboard.RefreshAsync));
    }

    /// <summary>
    /// The toolkit generates a BackCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private void Back() => _navigation.NavigateTo<PellaTiaViewModel>();
}

public sealed partial class ShopPageViewModel : ObservableObject
{
    private readonly INavigationService _navigation;

    public ShopViewModel Shop { get; }

    public ShopPageViewModel(ShopViewModel shop, INavigationService navigation)
    {
        Shop = shop;
        _navigation = navigation;
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<PellaTiaViewModel>();
}

public sealed partial class StatsPageViewModel : ObservableObject
{
    private readonly INavigationService _navigation;

    /// <summary>
    /// This is the PellaTiaViewModel itself, the same type Back navigates to.
    /// </summary>
    public PellaTiaViewModel Owner { get; }

    public StatsPageViewModel(PellaTiaViewModel owner, INavigationService navigation)
    {
        Owner = owner;
        _navigation = navigation;
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<PellaTiaViewModel>();
}

public sealed partial class QuestsPageViewModel : ObservableObject
{
    private readonly INavigationService _navigation;

    public ServerQuestsViewModel Quests { get; }

    public QuestsPageViewModel(ServerQuestsViewModel quests, INavigationService navigation)
    {
        Quests = quests;
        _navigation = navigation;
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateTo<PellaTiaViewModel>();
}
