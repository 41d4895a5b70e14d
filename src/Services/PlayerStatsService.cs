/*
 * Builds the Profile page's stats and badges for one account by fetching four remote sources at
 * once and merging them. GetStatsAsync needs a linked account id and a stored token for it. Safe
 * wraps each fetch so that a failing source becomes null instead of an exception. Leveling data
 * wins over profile extras, missing numbers fall back to zero, and ExtractEarnedBadges flattens
 * the catalog into a sorted list.
 */
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Security;

namespace Launcher.App.Services;

/// <summary>
/// Joins public leveling + stats + profile + badge catalog into <see cref="PlayerProfileStats"/>
/// for the Profile page's stats + badges section. Read-only — nothing is written back to the
/// PellaTia website. When neither a leveling profile nor profile extras can be fetched, the
/// result is <c>null</c>.
/// </summary>
public sealed class PlayerStatsService(IPellaTiaApiClient api, ITokenStore tokens) : IPlayerStatsService
{
    public async Task<PlayerProfileStats?> GetStatsAsync(Account account, CancellationToken ct = default)
    {
        // Without a linked account id or a stored token for it, no fetch starts and the result is
        // null.
        if (string.IsNullOrEmpty(account.PellaTiaAccountId)) return null;
        var cct = tokens.GetPellaTiaToken(account.PellaTiaAccountId);
        if (string.IsNullOrEmpty(cct)) return null;

        // Independent fetches — run in parallel, swallow individual failures.
        var levelingTask = Safe(api.GetLevelingProfileAsync(account.Username, ct));
        var extrasTask = Safe(api.GetProfileExtrasAsync(cct, ct));
        var statsTask = Safe(api.GetPlayerStatsAsync(cct, ct));
        var badgesTask = Safe(api.GetBadgesCatalogAsync(cct, ct));
        // Safe turns every failure into null, so WhenAll does not throw and the Result reads below
        // do not block.
        await Task.WhenAll(levelingTask, extrasTask, statsTask, badgesTask).ConfigureAwait(false);

        var leveling = levelingTask.Result;
        var extras = extrasTask.Result;
        var stats = statsTask.Result;
        // Stats and the badge catalog alone are not enough; without leveling or extras, what they
        // fetched is discarded.
        if (leveling is null && extras is null) return null; // no public profile published

        var badges = extras?.Badges ?? new PellaTiaBadges(0, 0, 0, 0);
        var earnedBadges = ExtractEarnedBadges(badgesTask.Result);

        // TotalXp and Advancements come only from leveling, so they are 0 when only extras
        // arrived.
        return new PlayerProfileStats(
            Level: leveling?.Level ?? extras?.Level ?? 0,
            Xp: leveling?.Xp ?? extras?.Xp ?? 0L,
            XpForNext: leveling?.XpForLevel ?? extras?.XpForNext ?? 0L,
            TotalXp: leveling?.TotalXp ?? 0L,
            PlaytimeTotalSec: leveling?.PlaytimeSec ?? extras?.PlaytimeTotalSec ?? 0L,
            PlaytimeTodaySec: extras?.PlaytimeTodaySec ?? 0L,
            PlaytimeWeekSec: extras?.PlaytimeWeekSec ?? 0L,
            Bronze: badges.Bronze,
            Silver: badges.Silver,
            Gold: badges.Gold,
            Diamond: badges.Diamond,
            Matches: stats?.Matches ?? 0,
            Wins: stats?.Wins ?? 0,
            Kills: stats?.Kills ?? 0,
            Advancements: leveling?.Advancements ?? 0,
            District: extras?.District,
            JoinedAt: extras?.JoinedAt,
            EarnedBadges: earnedBadges);
    }

    private static IReadOnlyList<EarnedBadge> ExtractEarnedBadges(PellaTiaBadgesCatalog? catalog)
    {
        if (catalog?.Categories is null) return Array.Empty<EarnedBadge>();
        var list = new List<EarnedBadge>();
        foreach (var category in catalog.Categories.Values)
        {
            if (category?.Badges is null) continue;
            foreach (var badge in category.Badges)
            {
                // Badges at tier 0 or below are unearned and left out.
                if (badge.HighestTier <= 0) continue;
                list.Add(new EarnedBadge(badge.Name, badge.HighestTier, category.Icon ?? string.Empty));
            }
        }
        // Highest tier first, ties by name: (2 "B"), (3 "C"), (2 "A") order as C, A, B.
        return list.OrderByDescending(b => b.Tier).ThenBy(b => b.Name).ToList();
    }

    /// <summary>
    /// Any exception, cancellation included, yields null, so one failing source cannot fail the
    /// whole page.
    /// </summary>
    private static async Task<T?> Safe<T>(Task<T?> task) where T : class
    {
        try
        { return await task.ConfigureAwait(false); }
        catch { return null; }
    }
}
