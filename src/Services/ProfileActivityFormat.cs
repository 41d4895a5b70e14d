using Launcher.Core.Authentication;
using Launcher.Core.Localization;

namespace Launcher.App.Services;

/// <summary>
/// One own-sessions row, ready for the profile's activity list: the server title, when
/// the session happened (or that it's live right now), and how long it ran — plus whether
/// it's the session in progress, so the page can render that one differently.
/// </summary>
public sealed record ProfileSessionRow(string ServerText, string WhenText, string DurationText, bool Open);

/// <summary>
/// One server-total row: title, accumulated time, and the play count + last-played meta.
/// </summary>
public sealed record ProfileServerRow(string ServerText, string TotalText, string MetaText);

/// <summary>
/// Turns the launch-history read model into display rows for the profile's Activity
/// section. Pure — every input is data, every output is a list — so the page's only job
/// is to bind the rows.
/// </summary>
public static class ProfileActivityFormat
{
    /// <summary>Maps sessions to rows. Sessions with no recorded server are dropped. The
    /// open session gets "now" in place of its end time.</summary>
    public static IReadOnlyList<ProfileSessionRow> SessionRows(
        IReadOnlyList<PlayerSessionEntry>? sessions, ILocalizationService loc)
        => SessionRows(sessions, loc, DateTimeOffset.UtcNow);

    /// <summary>
    /// Taking now as a parameter makes every "ago" text depend only on the inputs.
    /// </summary>
    public static IReadOnlyList<ProfileSessionRow> SessionRows(
        IReadOnlyList<PlayerSessionEntry>? sessions, ILocalizationService loc, DateTimeOffset now)
    {
        var rows = new List<ProfileSessionRow>();
        // Null input yields an empty list, never null.
        if (sessions is null) return rows;
        foreach (var entry in sessions)
        {
            // The display name wins over the raw server. A session with neither is dropped.
            var title = entry.ServerName ?? entry.Server ?? string.Empty;
            if (title.Length == 0) continue;
            // The open session has no meaningful end time, so it shows "now" instead of an age.
            var when = entry.Open ? loc["Profile.Session.Now"] : PresenceFormatting.AgoText(entry.EndedAt, loc, now);
            rows.Add(new ProfileSessionRow(title, when, FormatDuration(entry.DurationSec, loc), entry.Open));
        }
        return rows;
    }

    /// <summary>Maps per-server totals to rows, with a play-count + last-played meta line.</summary>
    public static IReadOnlyList<ProfileServerRow> ServerRows(
        IReadOnlyList<PlayerServerTotal>? servers, ILocalizationService loc)
        => ServerRows(servers, loc, DateTimeOffset.UtcNow);

    public static IReadOnlyList<ProfileServerRow> ServerRows(
        IReadOnlyList<PlayerServerTotal>? servers, ILocalizationService loc, DateTimeOffset now)
    {
        var rows = new List<ProfileServerRow>();
        if (servers is null) return rows;
        foreach (var entry in servers)
        {
            var title = entry.ServerName ?? entry.Server ?? string.Empty;
            // Totals of zero or less are dropped, because they would only render as "under a
            // minute".
            if (title.Length == 0 || entry.TotalSec <= 0) continue;
            var last = PresenceFormatting.AgoText(entry.LastAt, loc, now);
            // If AgoText gives an empty string, the meta shows the count alone, e.g. "3×" instead
            // of "3× · <ago>".
            var meta = last.Length > 0 ? $"{entry.Sessions}× · {last}" : $"{entry.Sessions}×";
            rows.Add(new ProfileServerRow(title, FormatDuration(entry.TotalSec, loc), meta));
        }
        return rows;
    }

    /// <summary>
    /// Compact, player-facing duration: under a minute / minutes / hours / hours and minutes.
    /// Whole-minute resolution — these are cumulative totals, not a stopwatch.
    /// </summary>
    public static string FormatDuration(long seconds, ILocalizationService loc)
    {
        // Anything under 60s, including zero or negative, gets the same text.
        if (seconds < 60) return loc["Profile.Duration.UnderMinute"];
        var hours = seconds / 3600;
        // Leftover seconds are dropped. For example, 3725s gives hours 1 and mins 2 (125s into the
        // hour).
        var mins = (seconds % 3600) / 60;
        if (hours <= 0) return string.Format(loc["Profile.Duration.Mins"], mins);
        // From 100h up, minutes are omitted to keep the text short. For example, 362100s shows as
        // 100 hours, not 100h 35m.
        if (mins <= 0 || hours >= 100) return string.Format(loc["Profile.Duration.Hours"], hours);
        return string.Format(loc["Profile.Duration.HoursMins"], hours, mins);
    }
}
