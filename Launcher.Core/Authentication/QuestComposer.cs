namespace Launcher.Core.Authentication;

/// <summary>One quest row: the tier being worked of a quest, its counter rebased onto that tier.
/// <see cref="Id"/> is the id of that tier, the one a claim names.</summary>
public sealed record ComposedQuest(
    string Id, string Title, string Cadence, int Progress, int Goal, int RewardXp, int RewardEggs,
    bool IsClaimable, bool IsClaimed)
{
    public bool PaysEggs => RewardEggs > 0;
}

/// <summary>Folds the quest definitions and the player's progress into one row per quest.</summary>
public static class QuestComposer
{
    /// <summary>The tiers of a quest (one <see cref="QuestDef.Group"/>, else one id) become one row: the
    /// lowest unclaimed tier (the last tier once all are claimed), its progress counted from the goal of
    /// the tier before it.</summary>
    public static IReadOnlyList<ComposedQuest> Compose(QuestDefs defs, QuestProgress? progress)
    {
        var claimed = new HashSet<string>(progress?.Claimed ?? []);
        var rows = new List<ComposedQuest>();
        foreach (var quest in (defs.Quests ?? []).GroupBy(q => q.Group ?? q.Id))
        {
            var tiers = quest.OrderBy(t => t.Goal).ToList();
            var counter = progress?.Counters?.GetValueOrDefault(quest.Key) ?? 0;
            var next = tiers.FindIndex(t => !claimed.Contains(t.Id));
            var index = next < 0 ? tiers.Count - 1 : next;
            var tier = tiers[index];
            var floor = index > 0 ? tiers[index - 1].Goal : 0;
            rows.Add(new ComposedQuest(
                tier.Id, tier.Title, tier.Cadence, Math.Clamp(counter - floor, 0, tier.Goal - floor), tier.Goal - floor,
                tier.RewardXp, tier.RewardEggs, next >= 0 && counter >= tier.Goal, next < 0));
        }

        return rows;
    }
}
