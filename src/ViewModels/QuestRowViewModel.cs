using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Authentication;

namespace Launcher.App.ViewModels;

/// <summary>The tabs of the quests page; the names are the tab buttons' CommandParameter.</summary>
public enum QuestsTab
{
    Daily,
    Weekly,
    Milestone,
    Season,
}

/// <summary>One quest row: title, progress towards the goal, the reward, and claim / play.</summary>
public sealed partial class QuestRowViewModel : ObservableObject
{
    private readonly Func<QuestRowViewModel, Task> _claim;
    private readonly Func<Task> _play;

    [ObservableProperty] private bool _isClaimable;
    [ObservableProperty] private bool _isClaimed;
    [ObservableProperty] private bool _claimBusy;

    public QuestRowViewModel(ComposedQuest q, Func<QuestRowViewModel, Task> claim, Func<Task> play)
    {
        Id = q.Id; Title = q.Title; Progress = q.Progress; Goal = q.Goal;
        RewardXp = q.RewardXp; RewardEggs = q.RewardEggs;
        _isClaimable = q.IsClaimable; _isClaimed = q.IsClaimed;
        _claim = claim; _play = play;
    }

    /// <summary>The id a claim names: for a quest with tiers, the tier being worked.</summary>
    public string Id { get; }
    public string Title { get; }
    public int Progress { get; }
    public int Goal { get; }
    public string ProgressText => $"{Progress} / {Goal}";
    public int RewardXp { get; }
    public int RewardEggs { get; }
    public bool PaysEggs => RewardEggs > 0;

    /// <summary>The claim went through: the row stays as claimed until the next load.</summary>
    public void MarkClaimed()
    {
        IsClaimable = false;
        IsClaimed = true;
    }

    [RelayCommand] private Task Claim() => _claim(this);

    [RelayCommand] private Task Play() => _play();
}

/// <summary>One season tier: reached at <see cref="Threshold"/> completed quests, claimed once.</summary>
public sealed partial class SeasonTierViewModel : ObservableObject
{
    private readonly Func<SeasonTierViewModel, Task> _claim;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsClaimable))] private bool _claimedTier;
    [ObservableProperty] private bool _claimBusy;

    public SeasonTierViewModel(SeasonTierInfo tier, bool claimed, int seasonCompleted, Func<SeasonTierViewModel, Task> claim)
    {
        N = tier.N; Key = tier.Key; Threshold = tier.Threshold; Reward = tier.Reward;
        Reached = seasonCompleted >= tier.Threshold;
        _claimedTier = claimed;
        _claim = claim;
    }

    public int N { get; }
    public string Key { get; }
    public int Threshold { get; }
    public string? Reward { get; }
    public bool Reached { get; }
    public bool IsClaimable => Reached && !ClaimedTier;

    [RelayCommand] private Task Claim() => _claim(this);
}
