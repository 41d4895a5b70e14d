using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.App.Views;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.App.ViewModels;

/// <summary>
/// The PellaTia hub: the overview (news, leaderboard, quests, the server cards, the player's stats) and the
/// way to the Rankings, Shop, Stats and Quests pages and the pearl shop.
/// </summary>
public sealed partial class PellaTiaViewModel : ObservableObject
{
    /// <summary>Bronze, silver, gold, diamond: the colour of a badge's highest tier.</summary>
    private static readonly string[] TierColors = ["#CD7F32", "#C0C0C0", "#FFD700", "#7FDBFF"];

    private readonly IPlayerStatsService _stats;
    private readonly IServerStatusService _status;
    private readonly IPellaTiaApiClient _api;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly IServiceProvider _services;
    private int _statsEpoch;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasStats))] private PlayerProfileStats? _playerStats;

    public PellaTiaViewModel(
        ServerNewsViewModel news, ServerLeaderboardViewModel leaderboard, ServerQuestsViewModel quests,
        IPlayerStatsService stats, IServerStatusService status, IPellaTiaApiClient api, IAccountStore accounts,
        ITokenStore tokens, ILocalizationService loc, INavigationService navigation, IServiceProvider services)
    {
        News = news; Leaderboard = leaderboard; Quests = quests;
        _stats = stats; _status = status; _api = api; _accounts = accounts; _tokens = tokens; _loc = loc;
        _navigation = navigation; _services = services;
        // The leaderboard and the quests follow the account themselves; the stats are the hub's own.
        _accounts.Changed += (_, _) => LoadStatsAsync().SafeFireAndForget(nameof(LoadStatsAsync));
        // A claimed reward changes the level and XP.
        Quests.Changed += (_, _) => LoadStatsAsync().SafeFireAndForget(nameof(LoadStatsAsync));
        // The hub is one instance for the whole run: it loads each time it is shown.
        _navigation.PropertyChanged += (_, _) =>
        {
            if (_navigation.CurrentViewModel == this)
            {
                ReloadAsync().SafeFireAndForget(nameof(ReloadAsync));
            }
        };
    }

    public ServerNewsViewModel News { get; }
    public ServerLeaderboardViewModel Leaderboard { get; }
    public ServerQuestsViewModel Quests { get; }

    /// <summary>The server cards: one per server of the backend's status list, else the SMP's.</summary>
    public ObservableCollection<ServerSnapshotViewModel> Servers { get; } = [];

    public ObservableCollection<StatDetailRow> StatRows { get; } = [];
    public ObservableCollection<EarnedBadgeItem> EarnedBadges { get; } = [];
    public bool HasStats => PlayerStats is not null;

    /// <summary>Loads the news, the leaderboard, the quests and the player's stats.</summary>
    public Task RefreshAsync() => Task.WhenAll(News.RefreshAsync(), Leaderboard.RefreshAsync(), Quests.RefreshAsync(), LoadStatsAsync());

    /// <summary>The panels and the server cards.</summary>
    [RelayCommand]
    private Task ReloadAsync() => Task.WhenAll(RefreshAsync(), RefreshServersAsync());

    [RelayCommand] private void OpenRankings() => _navigation.NavigateTo<RankingsPageViewModel>();

    [RelayCommand] private void OpenShop() => _navigation.NavigateTo<ShopPageViewModel>();

    [RelayCommand] private void OpenStats() => _navigation.NavigateTo<StatsPageViewModel>();

    [RelayCommand] private void OpenQuests() => _navigation.NavigateTo<QuestsPageViewModel>();

    /// <summary>The pearl shop for the default account; without one it only asks to sign in.</summary>
    [RelayCommand]
    private void BuyPearls()
    {
        var dialog = _services.GetRequiredService<BuyPearlsDialog>();
        dialog.Owner = Application.Current.MainWindow;
        if (_accounts.GetDefault() is { } account)
        {
            dialog.Initialize(account);
        }

        dialog.ShowDialog();
    }

    [RelayCommand]
    private void CopyAddress(ServerSnapshotViewModel? card)
    {
        if (card is null) return;
        Clipboard.SetText(card.Address);
        card.AddressCopied = true;
    }

    private async Task LoadStatsAsync()
    {
        var epoch = ++_statsEpoch;
        var account = _accounts.GetDefault();
        var stats = account is null ? null : await _stats.GetStatsAsync(account);
        if (epoch != _statsEpoch) return; // an account switch started a newer load

        PlayerStats = stats;
        StatRows.Clear();
        EarnedBadges.Clear();
        if (stats is null) return;

        Row("Profile.Stats.Level", stats.Level.ToString(CultureInfo.CurrentCulture));
        Row("PellaTia.Stats.Xp", $"{stats.Xp:N0} / {stats.XpForNext:N0}");
        Row("PellaTia.Stats.TotalXp", stats.TotalXp.ToString("N0", CultureInfo.CurrentCulture));
        Row("PellaTia.Stats.Playtime", ProfileActivityFormat.FormatDuration(stats.PlaytimeTotalSec, _loc));
        Row("PellaTia.Stats.PlaytimeToday", ProfileActivityFormat.FormatDuration(stats.PlaytimeTodaySec, _loc));
        Row("PellaTia.Stats.PlaytimeWeek", ProfileActivityFormat.FormatDuration(stats.PlaytimeWeekSec, _loc));
        Row("PellaTia.Stats.Matches", stats.Matches.ToString(CultureInfo.CurrentCulture));
        Row("PellaTia.Stats.Wins", stats.Wins.ToString(CultureInfo.CurrentCulture));
        Row("PellaTia.Stats.Kills", stats.Kills.ToString(CultureInfo.CurrentCulture));
        Row("PellaTia.Stats.Advancements", stats.Advancements.ToString(CultureInfo.CurrentCulture));
        Row("PellaTia.Stats.Badges", $"{stats.Bronze} / {stats.Silver} / {stats.Gold} / {stats.Diamond}");
        if (!string.IsNullOrEmpty(stats.District)) Row("PellaTia.Stats.District", stats.District);
        if (stats.JoinedAt is { } joined)
        {
            Row("PellaTia.Stats.Joined", DateTimeOffset.FromUnixTimeMilliseconds(joined).LocalDateTime.ToString("d", CultureInfo.CurrentCulture));
        }

        foreach (var badge in stats.EarnedBadges)
        {
            EarnedBadges.Add(new EarnedBadgeItem(badge.Name, badge.Icon, TierColors[Math.Clamp(badge.Tier, 1, TierColors.Length) - 1]));
        }
    }

    private void Row(string key, string value) => StatRows.Add(new StatDetailRow(_loc[key], value));

    /// <summary>Pings each card's server, then lays the backend's live figures and roster over the ping.</summary>
    private async Task RefreshServersAsync()
    {
        List<ServerLiveStatus> live = [];
        var friends = new HashSet<string>();
        try
        {
            live = (await _api.GetServerStatusAsync())?.Servers?.Where(s => !string.IsNullOrEmpty(s.Address)).ToList() ?? [];
            var id = _accounts.GetDefault()?.PellaTiaAccountId;
            if (!string.IsNullOrEmpty(id) && _tokens.GetPellaTiaToken(id) is { } jwt)
            {
                foreach (var friend in (await _api.GetFriendsAsync(jwt))?.Friends ?? [])
                {
                    friends.Add(friend.Username.ToLowerInvariant());
                }
            }
        }
        catch
        {
            // Without the backend the cards still show what the ping finds.
        }

        IEnumerable<string?> ids = live.Count > 0 ? live.Select(s => s.Id) : [null];
        if (!Servers.Select(c => c.ServerId).SequenceEqual(ids))
        {
            Servers.Clear();
            foreach (var s in live)
            {
                Servers.Add(new ServerSnapshotViewModel(s.Name ?? s.Address!, s.Address!, _status, serverId: s.Id));
            }

            if (Servers.Count == 0)
            {
                var address = PellaTiaServerPolicy.HardcoreAddress;
                Servers.Add(new ServerSnapshotViewModel(PellaTiaServerPolicy.DisplayName(address)!, address, _status));
            }
        }

        await Task.WhenAll(Servers.Select(c => c.RefreshAsync()));
        foreach (var card in Servers)
        {
            var status = live.FirstOrDefault(s => s.Id == card.ServerId);
            card.ApplyLiveStatus(status);
            if (status?.Players is { } players)
            {
                card.ApplyRoster(players, friends);
            }
            else
            {
                card.ClearRoster();
            }
        }
    }
}
