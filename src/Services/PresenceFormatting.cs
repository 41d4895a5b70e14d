using Launcher.Core.Authentication;
using Launcher.Core.Localization;

namespace Launcher.App.Services;

/// <summary>
/// Renders presence labels — activity text, "last seen" text and "ago" text — shared by the
/// Friends hub row and the friend profile page. Locale strings live under
/// <c>Friends.Activity.*</c>/<c>Friends.LastSeen.*</c> and <c>Profile.Ago.*</c>.
/// </summary>
public static class PresenceFormatting
{
    /// <summary>
    /// Activity text for a friend: "In launcher" for <c>launcher_idle</c>, otherwise "Playing on X"
    /// (when a server is known) or "Playing" (fallback), plus a " · Craft Client"/" · Legacy"/" · {launcher}"
    /// suffix when the current game info names a launcher.
    /// </summary>
    public static string ActivityText(string? status, FriendGameInfo? gameInfo, ILocalizationService loc)
    {
        string baseText;
        if (status == "launcher_idle")
        {
            baseText = loc["Friends.Activity.InLauncher"];
        }
        else
        {
            var server = ServerLabel(gameInfo);
            baseText = server is not null
                ? string.Format(loc["Friends.Activity.PlayingOn"], server)
                : loc["Friends.Activity.Playing"];
        }

        var launcher = LauncherLabel(gameInfo?.Launcher, loc);
        return launcher is null ? baseText : $"{baseText} · {launcher}";
    }

    /// <summary>
    /// Display name is preferred, then address, then the plain server field. Null when none is set,
    /// which selects the plain "Playing" text.
    /// </summary>
    private static string? ServerLabel(FriendGameInfo? info) => info?.ServerName ?? info?.ServerAddress ?? info?.Server;

    /// <summary>
    /// Known ids map to localized names, and any other non-empty id is shown as sent.
    /// </summary>
    private static string? LauncherLabel(string? launcher, ILocalizationService loc) => launcher switch
    {
        null or "" => null,
        "craft-client" => loc["Friends.Launcher.CraftClient"],
        "legacy" => loc["Friends.Launcher.Legacy"],
        _ => launcher,
    };

    /// <summary>"Seen never" / "Seen a few seconds ago" / "Seen 3h ago" / "Seen yesterday" / "Seen 5d ago" / …</summary>
    public static string LastSeenText(long? lastOnlineAtMs, ILocalizationService loc) =>
        LastSeenText(lastOnlineAtMs, loc, DateTimeOffset.UtcNow);

    public static string LastSeenText(long? lastOnlineAtMs, ILocalizationService loc, DateTimeOffset now)
    {
        // Zero or negative timestamps count as never seen, the same as null.
        if (lastOnlineAtMs is null or <= 0) return loc["Friends.LastSeen.Never"];
        var (key, n) = Bucket(Since(lastOnlineAtMs.Value, now));
        return string.Format(loc["Friends.LastSeen." + key], n);
    }

    /// <summary>"a few seconds ago" / "5m" / "3h" / "yesterday" / "5d" / "3w" / "2mo" / "1y" — returns "" for a null or non-positive timestamp.</summary>
    public static string AgoText(long? atMs, ILocalizationService loc, DateTimeOffset now)
    {
        // Unlike LastSeenText, there is no "never" text, so the caller gets an empty string.
        if (atMs is null or <= 0) return string.Empty;
        var (key, n) = Bucket(Since(atMs.Value, now));
        return string.Format(loc["Profile.Ago." + key], n);
    }

    private static TimeSpan Since(long ms, DateTimeOffset now)
    {
        var diff = now - DateTimeOffset.FromUnixTimeMilliseconds(ms);
        // A timestamp ahead of now clamps to zero and renders as JustNow instead of a negative
        // count.
        return diff < TimeSpan.Zero ? TimeSpan.Zero : diff;
    }

    /// <summary>
    /// Returned keys are appended to the locale prefixes, so each needs an entry under both
    /// Friends.LastSeen and Profile.Ago.
    /// </summary>
    private static (string Key, long N) Bucket(TimeSpan diff)
    {
        // JustNow and Yesterday pass 0, which string.Format ignores when the text has no
        // placeholder.
        if (diff.TotalMinutes < 1) return ("JustNow", 0);
        if (diff.TotalHours < 1) return ("Minutes", (long)diff.TotalMinutes);
        // Counts truncate: 59.9 minutes gives 59m, and 1.9 days still reads Yesterday.
        if (diff.TotalDays < 1) return ("Hours", (long)diff.TotalHours);
        if (diff.TotalDays < 2) return ("Yesterday", 0);
        if (diff.TotalDays < 7) return ("Days", (long)diff.TotalDays);
        // Weeks and months use fixed 7 and 30 day lengths: 29 days gives 4 weeks, 364 days gives
        // 12 months, 400 days gives 1 year.
        if (diff.TotalDays < 30) return ("Weeks", (long)(diff.TotalDays / 7));
        if (diff.TotalDays < 365) return ("Months", (long)(diff.TotalDays / 30));
        return ("Years", (long)(diff.TotalDays / 365));
    }
}
