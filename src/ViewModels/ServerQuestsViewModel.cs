using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Security;

namespace Launcher.App.ViewModels;

/// <summary>
/// The server-sourced Quests tab: server quests (daily / weekly / milestone / season), claimed
/// from the site.
/// </summary>
public sealed partial class ServerQuestsViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly IPellaTiaApiClient _api;
    private readonly ITokenStore _tokens;
    private readonly Services.ISmpQuickJoinService _quickJoin;
    private int _loadEpoch;

    public ObservableCollection<QuestRowViewModel> Dailies { get; } = new();
    public ObservableCollection<QuestRowViewModel> Weeklies { get; } = new();
    public ObservableCollection<QuestRowViewModel> Milestones { get; } = new();
    public ObservableCollection<QuestRowViewModel> Seasonal { get; } = new();
    public ObservableCollection<SeasonTierViewModel> SeasonTiers { get; } = new();

    [ObservableProperty] private bool _hasSeason;
    [ObservableProperty] private string _seasonName = "";
    [ObservableProperty] private int _seasonCompleted;
    [ObservableProperty] private int _seasonTotal;
    [ObservableProperty] private int _seasonDaysLeft;
    [ObservableProperty] private bool _seasonHasClaimable;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDailies))] [NotifyPropertyChangedFor(nameof(HasQuests))] private int _dailyCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasWeeklies))] [NotifyPropertyChangedFor(nameof(HasQuests))] private int _weeklyCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMilestones))] [NotifyPropertyChangedFor(nameof(HasQuests))] private int _milestoneCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasClaimable))] private int _claimableCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasHiddenWeeklies))] private int _hiddenWeeklyCount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDailyTab))] [NotifyPropertyChangedFor(nameof(IsWeeklyTab))] [NotifyPropertyChangedFor(nameof(IsMilestoneTab))] [NotifyPropertyChangedFor(nameof(IsSeasonTab))] private QuestsTab _selectedTab;

    // Per-tab "has claimable" flags — drive the gold swatch ping on each tab. UpdateTabClaimable
    // is the only place that rescans them.
    [ObservableProperty] private bool _dailyHasClaimable;
    [ObservableProperty] private bool _weeklyHasClaimable;
    [ObservableProperty] private bool _milestoneHasClaimable;
    private bool _tabChosen;

    public ServerQuestsViewModel(IAccountStore accounts, IPellaTiaApiClient api, ITokenStore tokens, Services.ISmpQuickJoinService quickJoin)
    {
        _accounts = accounts;
        _api = api;
        _tokens = tokens;
        _quickJoin = quickJoin;
        // Switching accounts must not show the previous account's quests.
        _accounts.Changed += (_, _) => RefreshAsync().SafeFireAndForget();
    }

    private Task PlayAsync() => _quickJoin.JoinAsync();

    public bool HasClaimable => ClaimableCount > 0;
    public bool HasDailies => DailyCount > 0;
    public bool HasWeeklies => WeeklyCount > 0;
    public bool HasMilestones => MilestoneCount > 0;
    public bool HasQuests => DailyCount + WeeklyCount + MilestoneCount > 0;
    public bool HasHiddenWeeklies => HiddenWeeklyCount > 0;

    public bool IsDailyTab => SelectedTab == QuestsTab.Daily;
    public bool IsWeeklyTab => SelectedTab == QuestsTab.Weekly;
    public bool IsMilestoneTab => SelectedTab == QuestsTab.Milestone;
    public bool IsSeasonTab => SelectedTab == QuestsTab.Season;

    // Bound from the slate tab buttons; the enum name comes in as CommandParameter.
    [RelayCommand]
    private void SelectTab(string? tab)
    {
        // A null or unrecognised tab name leaves the current tab unchanged.
        if (Enum.TryParse<QuestsTab>(tab, out var t)) SelectedTab = t;
    }

    /// <summary>Raised after a successful claim so the shell refreshes.</summary>
    public event EventHandler? Changed;

    private string? Jwt()
    {
        var account = _accounts.GetDefault();
        // This returns null when there is no default account or its account id is empty. Callers
        // treat that as signed out.
        return account?.PellaTiaAccountId is { Length: > 0 } id
            ? _tokens.GetPellaTiaToken(id) : null;
    }

    public async Task RefreshAsync()
    {
        // Every load takes a new epoch, so a slower earlier load (for example one started before
        // an account switch) is dropped when it finishes after a newer one.
        var epoch = ++_loadEpoch;
        var jwt = Jwt();
        // Signed out, the spinner is cleared here: the bump above makes an older load skip it.
        if (jwt is null) { IsLoading = false; ClearAll(); return; }

        IsLoading = true;
        try
        {
            // Both requests start before either is awaited, so they run concurrently. The
            // definitions call needs no token.
            var defsTask = _api.GetQuestsAsync();
            var progTask = _api.GetQuestProgressAsync(jwt);
            var defs = await defsTask;
            var progress = await progTask;
            if (epoch != _loadEpoch) return; // a newer load superseded this one

            // Display side: collapse multi-tier/repeatable defs into one row each and rebase its
            // counter onto the tier being worked. Goal/complete/reward logic stays per-id below
            // (Claim acts on row.Id, which for a composed row is the next claimable tier's id).
            var composed = QuestComposer.Compose(defs, progress);
            Fill(Seasonal, composed.Where(q => q.Cadence == "season"));
            ApplySeason(progress?.Season);
            Fill(Dailies, composed.Where(q => q.Cadence == "daily"));
            var allWeekly = composed.Where(q => q.Cadence == "weekly").ToList();
            // Weekly quests that don't pay eggs are left out of the Weeklies tab and only counted
            // in HiddenWeeklyCount.
            Fill(Weeklies, allWeekly.Where(q => q.PaysEggs));
            Fill(Milestones, composed.Where(q => q.Cadence == "once"));

            DailyCount = Dailies.Count;
            WeeklyCount = Weeklies.Count;
            MilestoneCount = Milestones.Count;
            HiddenWeeklyCount = allWeekly.Count(q => !q.PaysEggs);
            // This counts quest rows in all four lists, seasonal ones included, but never season
            // tiers.
            ClaimableCount = AllRows().Count(q => q.IsClaimable);
            UpdateTabClaimable();
            // This is reached only after a load that got past the epoch check, so a signed-out
            // ClearAll or a superseded load doesn't use up the one-time tab choice.
            ChooseDefaultTabOnce();
        }
        finally
        {
            // Only the newest load clears the spinner. Otherwise an older load finishing first
            // would hide it while a newer request is still running.
            if (epoch == _loadEpoch) IsLoading = false;
        }
    }

    private void Fill(ObservableCollection<QuestRowViewModel> col, IEnumerable<ComposedQuest> src)
    {
        col.Clear();
        foreach (var q in src)
            col.Add(new QuestRowViewModel(q, ClaimAsync, PlayAsync));
    }

    private void ClearAll()
    {
        Dailies.Clear(); Weeklies.Clear(); Milestones.Clear();
        DailyCount = WeeklyCount = MilestoneCount = HiddenWeeklyCount = ClaimableCount = 0;
        Seasonal.Clear();
        ApplySeason(null);
        UpdateTabClaimable();
    }

    private IEnumerable<QuestRowViewModel> AllRows() =>
        Dailies.Concat(Weeklies).Concat(Milestones).Concat(Seasonal);

    /// <summary>One pass: refresh each tab's claimable flag (swatch pings). Call after any
    /// row's claimed/progress mutation so the gold stays accurate.</summary>
    private void UpdateTabClaimable()
    {
        DailyHasClaimable = Dailies.Any(q => q.IsClaimable);
        WeeklyHasClaimable = Weeklies.Any(q => q.IsClaimable);
        MilestoneHasClaimable = Milestones.Any(q => q.IsClaimable);
        SeasonHasClaimable = Seasonal.Any(q => q.IsClaimable)
            || SeasonTiers.Any(t => t.IsClaimable);
    }

    private void ApplySeason(SeasonInfo? s)
    {
        SeasonTiers.Clear();
        if (s is null) { HasSeason = false; SeasonName = ""; SeasonCompleted = SeasonTotal = SeasonDaysLeft = 0;
            // Without a season there is nothing to show on the Season tab, so the selection falls
            // back to Daily.
            if (SelectedTab == QuestsTab.Season) SelectedTab = QuestsTab.Daily; return; }
        HasSeason = true;
        SeasonName = s.Name;
        SeasonCompleted = s.Completed;
        SeasonTotal = s.Total;
        // Remaining days round up and never go below zero: 1.2 days left shows 2, and an ended
        // season shows 0.
        SeasonDaysLeft = Math.Max(0, (int)Math.Ceiling((s.EndAt - DateTimeOffset.UtcNow).TotalDays));
        // Missing tier and claimed lists are treated as empty. Tiers are shown in ascending N
        // order whatever order the server sends.
        var claimed = s.ClaimedTiers ?? new List<string>();
        foreach (var t in (s.Tiers ?? new List<SeasonTierInfo>()).OrderBy(t => t.N))
            SeasonTiers.Add(new SeasonTierViewModel(t, claimed.Contains(t.Key), s.Completed, ClaimTierAsync));
    }

    private async Task ClaimTierAsync(SeasonTierViewModel row)
    {
        var jwt = Jwt();
        // This does nothing when signed out, while a claim for this row is already in flight
        // (double clicks), or when the row isn't claimable.
        if (jwt is null || row.ClaimBusy || !row.IsClaimable) return;
        row.ClaimBusy = true;
        try
        {
            await _api.ClaimSeasonTierAsync(jwt, row.Key);
            row.ClaimedTier = true;
            // Tiers are not part of ClaimableCount, so only the per-tab flags need rescanning
            // here.
            UpdateTabClaimable();
            // Changed is raised only after the server accepts the claim, never on failure.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (PellaTiaApiException)
        {
            // A 4xx most often means "already claimed" (a stale double click) — resync so the
            // row's claimed flag reflects the server instead of staying claimable.
            await RefreshAsync();
        }
        finally { row.ClaimBusy = false; }
    }

    /// <summary>First load only: claimable-gold tab first (Daily > Weekly > Milestone), else Daily.</summary>
    private void ChooseDefaultTabOnce()
    {
        if (_tabChosen) return;
        _tabChosen = true;
        SelectedTab = DailyHasClaimable ? QuestsTab.Daily
            : WeeklyHasClaimable ? QuestsTab.Weekly
            : MilestoneHasClaimable ? QuestsTab.Milestone
            : QuestsTab.Daily;
    }

    private async Task ClaimAsync(QuestRowViewModel row)
    {
        var jwt = Jwt();
        if (jwt is null || row.ClaimBusy || !row.IsClaimable) return;
        row.ClaimBusy = true;
        try
        {
            await _api.ClaimQuestAsync(jwt, row.Id);
            row.MarkClaimed();
            // The total is recounted across all lists after the row is marked, so the claimable
            // badge drops by one.
            ClaimableCount = AllRows().Count(q => q.IsClaimable);
            UpdateTabClaimable();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (PellaTiaApiException)
        {
            // Already claimed / a 4xx most often means a stale double-click — resync so the
            // row's Claimed flag reflects the server. Never throw out of an async void click.
            await RefreshAsync();
        }
        finally { row.ClaimBusy = false; }
    }
}
