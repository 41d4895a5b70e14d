/*
 * Fetches the server news feed and turns it into bindable state for a panel: an optional event
 * strip with a day countdown, plus a list of posts with relative age labels. RefreshAsync is the
 * single entry point; it stamps each call with an epoch so only the newest fetch writes, then
 * fills the event fields and rebuilds News. EventMetaText and WhenText build the time labels
 * against one UtcNow taken per refresh, so the strip and rows agree. HasFeed is derived, and its
 * change is raised whenever HasEvent or HasNews changes.
 */
namespace Launcher.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;

/// <summary>One news post row; WhenText is preformated ("Today/Yesterday/5 days ago").</summary>
public sealed record NewsRowViewModel(string WhenText, string Title, string Body);

/// <summary>Overview "Server News" panel: a pinned event strip + the latest posts.</summary>
public sealed partial class ServerNewsViewModel : ObservableObject
{
    private readonly IPellaTiaApiClient _api;
    private readonly ILocalizationService _loc;

    public ObservableCollection<NewsRowViewModel> News { get; } = new();

    [ObservableProperty] private bool _hasEvent;
    [ObservableProperty] private string _eventTitle = string.Empty;
    [ObservableProperty] private string _eventBody = string.Empty;
    [ObservableProperty] private string _eventMeta = string.Empty;

    /// <summary>Whole days until the event's expiry, for the countdown box (0 = no countdown).</summary>
    [ObservableProperty] private int _eventDaysLeft;

    [ObservableProperty] private bool _hasEventCountdown;
    [ObservableProperty] private bool _hasNews;

    /// <summary>Latest load generation — same slow-response guard as the leaderboard's.</summary>
    private int _loadEpoch;

    public ServerNewsViewModel(IPellaTiaApiClient api, ILocalizationService loc)
    {
        this._api = api;
        this._loc = loc;
    }

    /// <summary>True when the panel has anything to show — else the whole panel is hidden.</summary>
    public bool HasFeed => this.HasEvent || this.HasNews;

    /// <summary>
    /// HasFeed has no backing field, so each input must raise its notification here or the panel's
    /// visibility would not update.
    /// </summary>
    partial void OnHasEventChanged(bool value)
    {
        this.OnPropertyChanged(nameof(this.HasFeed));
    }

    partial void OnHasNewsChanged(bool value)
    {
        this.OnPropertyChanged(nameof(this.HasFeed));
    }

    /// <summary>Loads the feed; only the latest call writes the panel.</summary>
    public async Task RefreshAsync()
    {
        // The epoch is taken before the await; a call started later bumps the counter, so this one
        // sees a mismatch and drops its result.
        var epoch = ++this._loadEpoch;
        var feed = await this._api.GetNewsAsync();
        if (epoch != this._loadEpoch)
        {
            return; // a newer load owns the panel now
        }

        var now = DateTimeOffset.UtcNow;

        var ev = feed?.Event;
        if (ev is not null)
        {
            this.HasEvent = true;
            this.EventTitle = ev.Title;
            this.EventBody = ev.Body;
            this.EventMeta = this.EventMetaText(ev.ExpiresAt, now);
            if (ev.ExpiresAt is { } secs)
            {
                this.HasEventCountdown = true;
                // Rounds up and floors at 1: an expiry 2.3 days away shows 3, and one already past
                // still shows 1 rather than 0 or a negative count.
                this.EventDaysLeft =
                    Math.Max(1, (int)Math.Ceiling((DateTimeOffset.FromUnixTimeSeconds(secs) - now).TotalDays));
            }
            else
            {
                this.HasEventCountdown = false;
            }
        }
        else
        {
            this.HasEvent = false;
            this.HasEventCountdown = false;
        }

        this.News.Clear();
        // A null feed or null news list leaves News empty, so HasNews turns false.
        foreach (var item in feed?.News ?? new List<NewsItem>())
        {
            this.News.Add(new NewsRowViewModel(this.WhenText(item.CreatedAt, now), item.Title, item.Body));
        }

        this.HasNews = this.News.Count > 0;
    }

    private string EventMetaText(long? expiresAt, DateTimeOffset now)
    {
        var head = this._loc["PellaTia.News.Event"];
        if (expiresAt is not { } secs)
        {
            return head;
        }

        // Rounded up, so 0.4 days left gives 1 and uses the ends-today text; a past expiry gives 0
        // or less and lands there too.
        var days = (int)Math.Ceiling((DateTimeOffset.FromUnixTimeSeconds(secs) - now).TotalDays);
        return days <= 1
            ? $"{head} · {this._loc["PellaTia.News.EndsToday"]}"
            : $"{head} · {string.Format(this._loc["PellaTia.News.EndsInDays"], days)}";
    }

    private string WhenText(long createdAt, DateTimeOffset now)
    {
        // The cast truncates: a post 1.9 days old gives 1 (Yesterday), 0.9 days gives Today, and a
        // timestamp ahead of now also gives Today.
        var days = (int)(now - DateTimeOffset.FromUnixTimeSeconds(createdAt)).TotalDays;
        return days <= 0
            ? this._loc["PellaTia.News.Today"]
            : days == 1
                ? this._loc["PellaTia.News.Yesterday"]
                : string.Format(this._loc["PellaTia.News.DaysAgo"], days);
    }
}
