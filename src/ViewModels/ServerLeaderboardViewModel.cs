namespace Launcher.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Security;

/// <summary>One Top-10 row; Rank is the bound place indicator.</summary>
public sealed record LeaderboardRowViewModel(int Rank, string Name, string ValueText, bool IsYou);

/// <summary>Overview "Server Leaderboard" panel: metric tabs + a Top 10 plus,
/// when the player is outside it, their own row pinned beneath.</summary>
public sealed partial class ServerLeaderboardViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly IPellaTiaApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly ILocalizationService _loc;

    public ObservableCollection<LeaderboardRowViewModel> Entries { get; } = new();

    [ObservableProperty] private bool _hasEntries;
    [ObservableProperty] private bool _isLoading;

    /// <summary>"level" | "playtime" | "br" — drives the chip highlight and page swap.</summary>
    [ObservableProperty] private string _selectedMetric = "level";

    // The 11th row: own rank/value; hidden when not logged in or the
    // player is already inside the Top 10 (that row carries the highlight).
    [ObservableProperty] private bool _showYouRow;
    [ObservableProperty] private int _youRank;
    [ObservableProperty] private string _youRankText = string.Empty;
    [ObservableProperty] private string _youValueText = string.Empty;

    /// <summary>Latest load generation. A slow earlier fetch (metric tabs,
    /// account-change refreshes) can complete AFTER a newer one, so each
    /// load re-checks its epoch before writing — else a stale response
    /// paints the wrong metric's podium.</summary>
    private int _loadEpoch;

    public ServerLeaderboardViewModel(
        IAccountStore accounts,
        IPellaTiaApiClient api,
        ITokenStore tokens,
        ILocalizationService loc)
    {
        this._accounts = accounts;
        this._api = api;
        this._tokens = tokens;
        this._loc = loc;
        // An account switch changes both the token and the own-name match, so the panel reloads on
        // every store change.
        this._accounts.Changed += (_, _) => TaskExtensions.SafeFireAndForget(this.RefreshAsync(), "RefreshAsync");
    }

    /// <summary>True when the player's own rank is known (> 0).</summary>
    public bool HasYouRank => this.YouRank > 0;

    /// <summary>True for the Level page.</summary>
    public bool IsLevel => this.SelectedMetric == "level";

    /// <summary>True for the Playtime page.</summary>
    public bool IsPlaytime => this.SelectedMetric == "playtime";

    /// <summary>True for the "br" page.</summary>
    public bool IsBr => this.SelectedMetric == "br";

    partial void OnSelectedMetricChanged(string value)
    {
        // These page flags are computed from SelectedMetric, so bindings only see them change
        // through these explicit notifications.
        this.OnPropertyChanged(nameof(this.IsLevel));
        this.OnPropertyChanged(nameof(this.IsPlaytime));
        this.OnPropertyChanged(nameof(this.IsBr));
    }

    partial void OnYouRankChanged(int value)
    {
        // HasYouRank is computed from YouRank and needs its own notification.
        this.OnPropertyChanged(nameof(this.HasYouRank));
    }

    private string? Jwt()
    {
        var id = this._accounts.GetDefault()?.PellaTiaAccountId;
        return string.IsNullOrEmpty(id) ? null : this._tokens.GetPellaTiaToken(id);
    }

    [RelayCommand]
    private Task SelectMetric(string? metric)
    {
        // An empty or already-selected metric returns without reloading.
        if (string.IsNullOrEmpty(metric) || metric == this.SelectedMetric)
        {
            return Task.CompletedTask;
        }

        this.SelectedMetric = metric;
        return this.RefreshAsync();
    }

    /// <summary>
    /// Reloads the leaderboard. Already-logged-in check only —
    /// no CC player-record lookup: not logged in → cleared empty state.
    /// </summary>
    public async Task RefreshAsync()
    {
        // The epoch is bumped before any await, even on the logged-out path, so an in-flight fetch
        // for a previous account or metric is dropped when it lands.
        var epoch = ++this._loadEpoch;

        var jwt = this.Jwt();
        if (jwt is null)
        {
            this.Entries.Clear();
            this.HasEntries = false;
            this.ShowYouRow = false;
            this.IsLoading = false;
            return;
        }

        this.IsLoading = true;
        try
        {
            // The metric is captured before the await so the rows are formatted for the metric
            // that was requested.
            var metric = this.SelectedMetric;
            var response = await this._api.GetLeaderboardAsync(jwt, metric);
            if (epoch != this._loadEpoch)
            {
                return; // a newer load owns the panel now
            }

            this.Entries.Clear();
            var own = (this._accounts.GetDefault()?.Username ?? string.Empty).ToLowerInvariant();
            var inTop10 = false;
            foreach (var entry in response?.Entries ?? new List<LeaderboardEntry>())
            {
                // The name match is case-insensitive. A match here keeps the pinned row hidden,
                // because the in-list row already carries the highlight.
                var isYou = entry.Name.ToLowerInvariant() == own;
                inTop10 |= isYou;
                this.Entries.Add(
                    new LeaderboardRowViewModel(entry.Rank, entry.Name, this.FormatValue(metric, entry.Value), isYou));
            }

            this.HasEntries = this.Entries.Count > 0;

            // YouRank is set even when the row stays hidden, so HasYouRank can be true while the
            // player is inside the Top 10. It is 0 when the response has no own entry.
            this.YouRank = response?.You?.Rank ?? 0;
            var you = response?.You;
            if (you is not null && !inTop10)
            {
                this.ShowYouRow = true;
                this.YouRankText = $"#{you.Rank}";
                this.YouValueText = this.FormatValue(metric, you.Value);
            }
            else
            {
                this.ShowYouRow = false;
            }
        }
        finally
        {
            // Only the newest load clears the spinner. A stale load finishing must not hide the
            // indicator while a newer fetch is still running.
            if (epoch == this._loadEpoch)
            {
                this.IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Playtime arrives in seconds and is truncated to whole hours, so 7199 shows as "1 h". "br"
    /// uses invariant grouping, so 1234567 shows as "1,234,567".
    /// </summary>
    private string FormatValue(string metric, long value) => metric switch
    {
        "playtime" => $"{value / 3600} h",
        "br" => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture),
        _ => $"{this._loc["Profile.Stats.Level"]} {value}",
    };
}
