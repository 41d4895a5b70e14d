using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Authentication;
using Launcher.Core.Minecraft;

namespace Launcher.App.ViewModels;

/// <summary>One card in the online-roster head row.</summary>
/// <param name="Username">The player's name.</param>
/// <param name="IsFriend">Whether the player is one of the user's friends.</param>
public sealed record RosterEntry(string Username, bool IsFriend);

/// <summary>
/// Live bindable snapshot of one server on the launcher's MOTD card.
/// Starts in the "checking" state and fills in from a status ping —
/// MOTD, player count, version, latency and sample players — or flips to
/// the offline state when the server doesn't answer. Refreshes in place.
/// </summary>
public sealed partial class ServerSnapshotViewModel : ObservableObject
{
    private readonly IServerStatusService _status;
    private readonly string _host;
    private readonly int _port;

    public ServerSnapshotViewModel(string displayName, string host,
        IServerStatusService status, int port = 25565, string? serverId = null)
    {
        DisplayName = displayName;
        Address = host;
        _host = host;
        _port = port;
        _status = status;
        ServerId = serverId;
    }

    public string DisplayName { get; }
    /// <summary>The server-list <c>id</c> of this card's server. Null for the
    /// hardcoded fallback card.</summary>
    public string? ServerId { get; }

    [ObservableProperty]
    private string _address;

    /// <summary>True while the status ping is in flight.</summary>
    [ObservableProperty] private bool _checking = true;
    /// <summary>Transient flag the view sets when the copy button is pressed.</summary>
    [ObservableProperty] private bool _addressCopied;
    [ObservableProperty] private bool _online;
    [ObservableProperty] private bool _showOffline;
    /// <summary>True once the server has reported at least one named player.</summary>
    [ObservableProperty] private bool _hasActivity;
    [ObservableProperty] private string _motd = string.Empty;
    [ObservableProperty] private string _playersText = string.Empty;
    [ObservableProperty] private string _versionText = string.Empty;
    [ObservableProperty] private string _latencyText = string.Empty;
    [ObservableProperty] private string _activityText = string.Empty;
    [ObservableProperty] private System.Windows.Media.ImageSource? _icon;
    [ObservableProperty] private bool _hasTps;
    [ObservableProperty] private string _tpsText = string.Empty;
    [ObservableProperty] private string _tpsHealth = "good";
    [ObservableProperty] private bool _hasRoster;
    /// <summary>Online roster split — friends first.</summary>
    public ObservableCollection<RosterEntry> OnlineFriends { get; } = new();
    public ObservableCollection<RosterEntry> OnlineOthers { get; } = new();
    [ObservableProperty] private bool _hasFriendsOnline;
    [ObservableProperty] private bool _hasOthersOnline;
    /// <summary>True when the ping's player sample has names but no live
    /// roster is available — drives the sample fallback line.</summary>
    public bool ShowSample => HasActivity && !HasRoster;

    /// <summary>Head row — up to <c>MaxHeads</c> heads, friends
    /// first. Each head is filled asynchronously by
    /// <see cref="RosterHeadViewModel.LoadHeadAsync"/>.</summary>
    private const int MaxHeads = 6;
    public ObservableCollection<RosterHeadViewModel> OnlineHeads { get; } = new();
    [ObservableProperty] private bool _hasOnlineHeads;
    /// <summary>Extra players beyond the visible heads, rendered as a final "+N" badge.</summary>
    [ObservableProperty] private bool _hasOverflow;
    [ObservableProperty] private string _overflowText = string.Empty;

    /// <summary>
    /// ShowSample is computed, so it must be re-raised whenever either of its inputs changes.
    /// </summary>
    partial void OnHasActivityChanged(bool value) => OnPropertyChanged(nameof(ShowSample));

    partial void OnHasRosterChanged(bool value) => OnPropertyChanged(nameof(ShowSample));

    /// <summary>Ping the server once and fold the result into the card.</summary>
    public async Task RefreshAsync()
    {
        // These are set before the await, so the view shows the checking state while the ping is
        // in flight.
        Checking = true;
        ShowOffline = false;
        var s = await _status.PingAsync(_host, _port);
        Online = s.Online;
        if (s.Online)
        {
            Motd = s.Motd;
            PlayersText = $"{s.OnlinePlayers} / {s.MaxPlayers}";
            VersionText = s.VersionName ?? string.Empty;
            // A latency of zero or less shows no latency text.
            LatencyText = s.LatencyMs > 0 ? $"{s.LatencyMs} ms" : string.Empty;
            Icon = DecodeFavicon(s.FaviconDataUri);
            // At most the first 8 sample names are joined.
            ActivityText = s.SamplePlayers.Count > 0
                ? string.Join(", ", s.SamplePlayers.Take(8)) : string.Empty;
            HasActivity = ActivityText.Length > 0;
        }
        else
        {
            Motd = string.Empty;
            PlayersText = string.Empty;
            HasActivity = false;
            ShowOffline = true;
        }
        Checking = false;
    }

    /// <summary>Fold in the live status bot's player count and TPS.
    /// These outrank the ping's figures.</summary>
    public void ApplyLiveStatus(ServerLiveStatus? live)
    {
        // A missing or offline live report only hides TPS. The ping's online state and player
        // count are left as they are.
        if (live is null || !live.Online)
        {
            HasTps = false;
            return;
        }
        // A live report marks the card online and finished checking, whatever the last ping said.
        Online = true;
        ShowOffline = false;
        Checking = false;
        PlayersText = $"{live.PlayerCount} / {live.MaxPlayers}";
        if (live.Tps is { } tps)
        {
            HasTps = true;
            // Invariant culture always gives a dot separator, so 19.96 shows as "TPS 20.0".
            TpsText = "TPS " + tps.ToString("0.0", CultureInfo.InvariantCulture);
            // Good from 18.0 up, ok from 15.0 up to but not including 18.0, bad below 15.0. For
            // example, 17.9 is ok.
            TpsHealth = tps >= 18.0 ? "good" : tps >= 15.0 ? "ok" : "bad";
        }
        else { HasTps = false; }
    }

    /// <summary>
    /// Fold the server's tab-list into the card — every currently-connected
    /// player, sorted by name. Friends are listed separately and first.
    /// </summary>
    public void ApplyRoster(
        IReadOnlyList<ServerRosterPlayer> players,
        IReadOnlySet<string> friendNames)
    {
        OnlineFriends.Clear();
        OnlineOthers.Clear();
        // Blank or whitespace names are dropped. Sorting ignores case, so "alex" comes before
        // "Bob".
        foreach (var p in players
                     .Where(p => !string.IsNullOrWhiteSpace(p.Username))
                     .OrderBy(p => p.Username, StringComparer.OrdinalIgnoreCase))
        {
            var name = p.Username!;
            // The friend set is probed with a lower-invariant name, so it must hold lowercase
            // names or be case-insensitive; otherwise a mixed-case entry never matches.
            if (friendNames.Contains(name.ToLowerInvariant()))
                OnlineFriends.Add(new RosterEntry(name, true));
            else
                OnlineOthers.Add(new RosterEntry(name, false));
        }

        HasFriendsOnline = OnlineFriends.Count > 0;
        HasOthersOnline = OnlineOthers.Count > 0;
        // A true value hides the sample fallback line through ShowSample.
        HasRoster = HasFriendsOnline || HasOthersOnline;

        BuildHeads();
    }

    /// <summary>
    /// Build the horizontal head row — at most <c>MaxHeads</c> cards (friends
    /// first, then everyone else by name) and a "+N" badge for the rest.
    /// Called from <see cref="ApplyRoster"/>'s already-sorted lists. Each
    /// head is loaded by its own fire-and-forget
    /// <see cref="RosterHeadViewModel.LoadHeadAsync"/> call.
    /// </summary>
    private void BuildHeads()
    {
        // Friends come first because both lists are already sorted and concatenated in this order.
        var visible = OnlineFriends.Concat(OnlineOthers).ToList();
        OnlineHeads.Clear();
        foreach (var entry in visible.Take(MaxHeads))
        {
            var head = new RosterHeadViewModel(entry.Username, entry.IsFriend);
            OnlineHeads.Add(head);
            // This is not awaited, so the row appears at once and each head fills in when its own
            // load finishes.
            TaskExtensions.SafeFireAndForget(head.LoadHeadAsync(), "LoadHeadAsync");
        }
        HasOnlineHeads = OnlineHeads.Count > 0;

        // Nine players with six heads shown leaves an overflow of 3, shown as "+3".
        var overflow = visible.Count - OnlineHeads.Count;
        HasOverflow = overflow > 0;
        OverflowText = overflow > 0 ? $"+{overflow}" : string.Empty;
    }

    /// <summary>Drop the cached roster so a vanished server's names don't linger.</summary>
    public void ClearRoster()
    {
        OnlineFriends.Clear();
        OnlineOthers.Clear();
        OnlineHeads.Clear();
        HasFriendsOnline = false;
        HasOthersOnline = false;
        HasRoster = false;
        HasOnlineHeads = false;
        HasOverflow = false;
    }

    /// <summary>Decode a "data:image/png;base64,..." favicon into a frozen icon.</summary>
    private static ImageSource? DecodeFavicon(string? dataUri)
    {
        if (string.IsNullOrEmpty(dataUri)) return null;
        var comma = dataUri.IndexOf("base64,", StringComparison.Ordinal);
        // Without the base64 marker the card shows no icon instead of throwing.
        if (comma < 0) return null;
        try
        {
            var bytes = Convert.FromBase64String(dataUri[(comma + "base64,".Length)..]);
            var img = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            img.BeginInit();
            // OnLoad makes EndInit read the whole stream at once, so the bitmap stays valid after
            // the using block disposes the MemoryStream.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            // A frozen bitmap is read-only and can be used from threads other than the one that
            // decoded it.
            img.Freeze();
            return img;
        }
        catch
        {
            // Malformed base64 or undecodable image data leaves the card without an icon rather
            // than failing the refresh.
            return null;
        }
    }
}
