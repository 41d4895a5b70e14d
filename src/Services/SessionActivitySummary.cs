using Launcher.Core.Authentication;
using Launcher.Core.Localization;

namespace Launcher.App.Services;

/// <summary>"Last 7 days" strip facts from the session list. Derived presentation state
/// only.</summary>
public sealed record WeekSummary(long ThisWeekSec, int ThisWeekSessions, long DeltaSec, bool DeltaUp);

/// <summary>One activity-calendar cell.</summary>
// init-only, not mutable: a mutable element type in an IReadOnlyList would let a
// consumer corrupt the collection behind the interface's back.
public sealed record CalendarCell(
    int Day,
    int Level,
    bool IsToday,
    bool IsFuture,
    bool IsBlank,
    string? TooltipDuration,
    string? TooltipWhen);

/// <summary>Presentation-only rollups over the session list.</summary>
public static class SessionActivitySummary
{
    /// <summary>Last 7 days (today inclusive) vs the 7 before; DeltaUp is true when this week
    /// is at least the previous one. Day bucketing is local-date, matching the
    /// calendar grid.</summary>
    public static WeekSummary Week(IReadOnlyList<PlayerSessionEntry> sessions, DateTimeOffset nowLocal)
    {
        var today = nowLocal.Date;
        long thisWeek = 0, prevWeek = 0;
        int thisWeekSessions = 0;
        // A null session list is treated as empty.
        foreach (var session in sessions ?? [])
        {
            var day = DateTimeOffset.FromUnixTimeMilliseconds(session.StartedAt).ToLocalTime().Date;
            // This counts whole local days back from today: 0 is today and 6 is six days ago.
            // Future-dated sessions (negative) and sessions 14 or more days back are ignored.
            var ago = (today - day).Days;
            if (ago is >= 0 and < 7)
            {
                // Negative durations are clamped to 0, but the session still counts.
                thisWeek += Math.Max(0, session.DurationSec);
                thisWeekSessions++;
            }
            else if (ago is >= 7 and < 14)
            {
                prevWeek += Math.Max(0, session.DurationSec);
            }
        }

        var delta = thisWeek - prevWeek;
        // The delta is stored as a magnitude plus a direction, and equal weeks count as up. For
        // example, 3600 s this week against 5400 s the week before gives DeltaSec 1800 and DeltaUp
        // false.
        return new WeekSummary(thisWeek, thisWeekSessions, Math.Abs(delta), delta >= 0);
    }

    /// <summary>Day-of-month cells for the current local month (grid-aligned: leading blanks so
    /// day 1 lands in its weekday column; days past today are marked future). Levels are
    /// time-on-server tiers (0 = empty, 1 &lt;30m, 2 &lt;1h, 3 &lt;2h, 4 2h+).</summary>
    public static IReadOnlyList<CalendarCell> MonthCalendar(IReadOnlyList<PlayerSessionEntry> sessions, ILocalizationService loc, DateTimeOffset nowLocal)
    {
        var today = nowLocal.Date;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        int daysInMonth = DateTime.DaysInMonth(today.Year, today.Month);
        // The array is indexed by day of month with slot 0 unused, so byDay[31] is valid in a
        // 31-day month.
        var byDay = new int[daysInMonth + 1];
        foreach (var session in sessions ?? [])
        {
            var local = DateTimeOffset.FromUnixTimeMilliseconds(session.StartedAt).ToLocalTime().Date;
            if (local.Year != today.Year || local.Month != today.Month)
            {
                continue;
            }

            // Integer division per session drops leftover seconds: a 90 s session adds 1 minute,
            // and two 59 s sessions add 0.
            byDay[local.Day] += (int)Math.Max(0, session.DurationSec / 60);
        }

        var monthName = monthStart.ToString("MMM", System.Globalization.CultureInfo.CurrentUICulture);
        // Day names are Monday-first; DayOfWeek is Sun=0 … Sat=6.
        var weekDays = loc["Profile.Cal.Days"].Split('|');
        var cells = new List<CalendarCell>();
        // This shifts Sunday-first DayOfWeek to a Monday-first column, so Sunday 0 becomes 6 and
        // Monday 1 becomes 0. A month starting on a Wednesday gets 2 leading blanks.
        int leading = ((int)monthStart.DayOfWeek + 6) % 7;
        for (int i = 0; i < leading; i++)
        {
            cells.Add(new CalendarCell(0, 0, false, false, true, null, null));
        }

        for (int day = 1; day <= daysInMonth; day++)
        {
            if (day > today.Day)
            {
                cells.Add(new CalendarCell(day, 0, false, true, false, null, null));
                continue;
            }

            int minutes = byDay[day];
            var tooltipDuration = minutes <= 0 ? loc["Profile.Cal.None"] : ProfileActivityFormat.FormatDuration(minutes * 60L, loc);
            var cellDate = new DateTime(today.Year, today.Month, day);
            // The extra modulo keeps the index in range if the localized list has fewer than seven
            // names.
            var weekday = weekDays[((int)cellDate.DayOfWeek + 6) % 7 % weekDays.Length];
            var tooltipWhen = day == today.Day ? loc["Profile.Cal.Today"] : weekday;
            var tooltip = $"{tooltipWhen} · {day} {monthName}";
            cells.Add(new CalendarCell(day, Level(minutes), day == today.Day, false, false, tooltipDuration, tooltip));
        }

        return cells;
    }

    /// <summary>time-on-server tier for a day's minutes (0 empty, 1 &lt;30m, 2 &lt;1h,
    /// 3 &lt;2h, 4 2h+).</summary>
    public static int Level(int minutes) => minutes switch
    {
        <= 0 => 0,
        < 30 => 1,
        < 60 => 2,
        < 120 => 3,
        _ => 4,
    };

    /// <summary>This month's total + the servers with time.</summary>
    public static MonthSummary Month(IReadOnlyList<PlayerSessionEntry> sessions, ILocalizationService loc, DateTimeOffset nowLocal)
    {
        var today = nowLocal.Date;
        long total = 0;
        var byServer = new Dictionary<string, long>();
        foreach (var session in sessions ?? [])
        {
            var local = DateTimeOffset.FromUnixTimeMilliseconds(session.StartedAt).ToLocalTime().Date;
            if (local.Year != today.Year || local.Month != today.Month)
            {
                continue;
            }

            var seconds = Math.Max(0, session.DurationSec);
            total += seconds;
            // The display name is preferred over the raw server. A session with neither still adds
            // to the total but not to the breakdown.
            var server = session.ServerName ?? session.Server;
            if (!string.IsNullOrEmpty(server))
            {
                byServer[server] = byServer.GetValueOrDefault(server) + seconds;
            }
        }

        // This is null rather than an empty string when no session named a server, and otherwise
        // lists servers with the most time first.
        var top = byServer.Count == 0
            ? null
            : string.Join(" · ", byServer.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " — " + ProfileActivityFormat.FormatDuration(kv.Value, loc)));
        return new MonthSummary(total, top);
    }
}
