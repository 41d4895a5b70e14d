namespace Launcher.App.Services;

/// <summary>
/// Stats + badges shown on the Profile page: leveling, playtime, badge tier counts, match results
/// and the list of earned badges.
/// </summary>
public sealed record PlayerProfileStats(
    int Level,
    long Xp,
    long XpForNext,
    long TotalXp,
    long PlaytimeTotalSec,
    long PlaytimeTodaySec,
    long PlaytimeWeekSec,
    int Bronze,
    int Silver,
    int Gold,
    int Diamond,
    int Matches,
    int Wins,
    int Kills,
    int Advancements,
    string? District,
    long? JoinedAt,
    IReadOnlyList<EarnedBadge> EarnedBadges);

/// <summary>A badge the player has reached at least one tier of.</summary>
public sealed record EarnedBadge(string Name, int Tier, string Icon);
