/*
 * Checks the text and summaries the app builds from presence and session data. All of it runs
 * against the English table and a fixed Now, so relative times and calendar positions never depend
 * on when the tests run. Session builds a PlayerSessionEntry that started the given number of days
 * before Now and ended the given seconds later, or stays open with no end, and has no server id or
 * kind.
 */
using System.Globalization;
using Launcher.App.Services;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;

namespace Launcher.Tests.Backend;

public class PresenceAndActivityTests
{
    private static readonly LocalizationService Loc = new(CultureInfo.GetCultureInfo("en"));

    // Wednesday 15 April 2026, noon local time: the month starts on a Wednesday.
    private static readonly DateTimeOffset Now = new(new DateTime(2026, 4, 15, 12, 0, 0, DateTimeKind.Local));

    private static PlayerSessionEntry Session(double daysAgo, long seconds, string? server = null, bool open = false) =>
        new(Now.AddDays(-daysAgo).ToUnixTimeMilliseconds(), open ? null : Now.AddDays(-daysAgo).AddSeconds(seconds).ToUnixTimeMilliseconds(),
            seconds, server, null, open, null);

    [Fact]
    public void Activity_text_names_the_server_and_the_launcher()
    {
        // The server name wins over the address. A known launcher id gets a display name, while an
        // unknown one is shown as is.
        Assert.Equal("In the launcher", PresenceFormatting.ActivityText("launcher_idle", null, Loc));
        Assert.Equal("Playing on SMP · Craft Client",
            PresenceFormatting.ActivityText("in_game", new FriendGameInfo("smp", "SMP", "smp.pellatia.net", "craft-client"), Loc));
        Assert.Equal("Playing on smp.pellatia.net · prism",
            PresenceFormatting.ActivityText("in_game", new FriendGameInfo("smp", null, "smp.pellatia.net", "prism"), Loc));
        Assert.Equal("Playing", PresenceFormatting.ActivityText("in_game", null, Loc));
    }

    [Theory]
    [InlineData(null, "Never seen online")]
    [InlineData(0.0003, "Last seen just now")]
    [InlineData(0.0416, "Last seen 59m ago")]
    [InlineData(1.9, "Last seen yesterday")]
    [InlineData(29.0, "Last seen 4w ago")]
    [InlineData(400.0, "Last seen 1y ago")]
    public void Last_seen_text_buckets_the_time_since(double? daysAgo, string expected)
    {
        // 0.0003 days is about 26 seconds, and 0.0416 days is about 59.9 minutes, just under the
        // hour bucket. 29 days shows as 4 weeks.
        long? at = daysAgo is null ? null : Now.AddDays(-daysAgo.Value).ToUnixTimeMilliseconds();

        Assert.Equal(expected, PresenceFormatting.LastSeenText(at, Loc, Now));
    }

    [Fact]
    public void Profile_rows_drop_serverless_sessions_and_empty_totals()
    {
        // The session without a server is dropped. Hub started 24 h ago and ran 3725 s, so it
        // ended about 22 h 58 min ago and shows as 22h ago, with the leftover 5 s dropped from 1 h
        // 2 min.
        var rows = ProfileActivityFormat.SessionRows(
            [Session(0, 600, "SMP", open: true), Session(1, 3725, "Hub"), Session(2, 60)], Loc, Now);
        // 362100 s is about 100.6 h and is shown as 100 h. The hub total of 0 s is dropped, and
        // lobby has no name, so it falls back to its id.
        var totals = ProfileActivityFormat.ServerRows(
            [new("smp", "SMP", 362100, 3, Now.AddHours(-2).ToUnixTimeMilliseconds()), new("hub", null, 0, 1, null), new("lobby", null, 30, 1, null)],
            Loc, Now);

        Assert.Equal([new("SMP", "now", "10 min", true), new ProfileSessionRow("Hub", "22h ago", "1 h 2 min", false)], rows);
        Assert.Equal([new("SMP", "100 h", "3× · 2h ago"), new ProfileServerRow("lobby", "< 1 min", "1×")], totals);
    }

    [Fact]
    public void Week_strip_compares_the_last_seven_days_with_the_seven_before()
    {
        // The inputs sit at the week edges: a negative duration six days back, one session at
        // eight days and one at exactly fourteen.
        var week = SessionActivitySummary.Week([Session(0, 3600), Session(6, -50), Session(8, 5400), Session(14, 9000)], Now);

        Assert.Equal(new WeekSummary(3600, 2, 1800, false), week);
    }

    [Fact]
    public void Month_calendar_aligns_days_levels_and_tooltips()
    {
        var sessions = new[] { Session(0, 5400, "SMP"), Session(0.1, 1800, "Hub"), Session(20, 7200, "SMP") };

        var cells = SessionActivitySummary.MonthCalendar(sessions, Loc, Now);
        var month = SessionActivitySummary.Month(sessions, Loc, Now);

        // Two blank cells shift 1 April onto the third column, followed by one cell for each of
        // April's 30 days.
        Assert.Equal(2 + 30, cells.Count);
        Assert.True(cells[0].IsBlank && cells[1].IsBlank);
        // Today holds 5400 s plus 1800 s, which is 2 h. The session 20 days back falls in March
        // and counts in neither the cells nor the month total.
        var today = cells[2 + 14];
        Assert.Equal((15, 4, true, "2 h"), (today.Day, today.Level, today.IsToday, today.TooltipDuration));
        Assert.StartsWith("Today · 15 ", today.TooltipWhen);
        Assert.Equal((0, "No play time"), (cells[2 + 13].Level, cells[2 + 13].TooltipDuration));
        Assert.StartsWith("Tu · 14 ", cells[2 + 13].TooltipWhen);
        Assert.True(cells[2 + 15].IsFuture);
        // The month summary gives the April total and a per-server breakdown of play time.
        Assert.Equal(new MonthSummary(7200, "SMP — 1 h 30 min · Hub — 30 min"), month);
    }
}
