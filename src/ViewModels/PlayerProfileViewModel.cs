/*
 * Fills a player-profile page for one target at a time. Load resets every property and list
 * synchronously, then starts the avatar and profile fetches without awaiting them, tagging both
 * with a freshly incremented epoch. Each continuation writes only while its epoch is still
 * current, so switching targets quickly cannot mix data from two players. The profile fetch needs
 * a token for the default account's linked id. It maps status, presence text, counts and mutual
 * friends, then fills the session and server rows. Finally it raises the Has* flags, which depend
 * on collection counts that do not notify on their own.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Controls;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Security;
using WpfImageSource = System.Windows.Media.ImageSource;

namespace Launcher.App.ViewModels;

/// <summary>
/// Player-profile page: avatar, status, activity (recent sessions across servers,
/// per-server totals) and mutual friends.
///
/// A single instance is re-bound on each <see cref="Load"/>.
/// </summary>
public sealed partial class PlayerProfileViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IPellaTiaApiClient _api;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;

    // Mutual-friend sample from the API; MutualMoreText holds "+N" when the sample
    // is shorter than the total count.
    public ObservableCollection<string> MutualFriends { get; } = [];
    public ObservableCollection<ProfileSessionRow> RecentSessions { get; } = [];
    public ObservableCollection<ProfileServerRow> ServerTotals { get; } = [];

    [ObservableProperty] public partial string Username { get; set; } = string.Empty;
    [ObservableProperty] public partial WpfImageSource? BodyAvatar { get; set; }
    [ObservableProperty] public partial bool IsPremium { get; set; }
    [ObservableProperty] public partial bool IsOnline { get; set; }
    [ObservableProperty] public partial string? ActivityText { get; set; }
    [ObservableProperty] public partial string? LastSeenText { get; set; }
    [ObservableProperty] public partial string? FriendsCountText { get; set; }
    [ObservableProperty] public partial string? MutualMoreText { get; set; }
    [ObservableProperty] public partial string? MutualCountText { get; set; }
    [ObservableProperty] public partial bool IsLoading { get; set; }
    [ObservableProperty] public partial string? LoadError { get; set; }

    // Drops out-of-order continuations: each Load increments and captures its own token.
    private int _loadEpoch;

    public PlayerProfileViewModel(
        IAccountStore accounts,
        ITokenStore tokens,
        IPellaTiaApiClient api,
        ILocalizationService loc,
        INavigationService navigation)
    {
        _accounts = accounts;
        _tokens = tokens;
        _api = api;
        _loc = loc;
        _navigation = navigation;
    }

    /// <summary>
    /// These are computed from collection counts, so bindings see new values only when
    /// NotifyListFlags raises them.
    /// </summary>
    public bool HasMutualFriends => MutualFriends.Count > 0;
    public bool HasRecentSessions => RecentSessions.Count > 0;
    public bool HasServerTotals => ServerTotals.Count > 0;
    /// <summary>
    /// This is true whenever both activity lists are empty, including while loading and after a
    /// failed load.
    /// </summary>
    public bool HasNoActivity => !HasRecentSessions && !HasServerTotals;

    /// <summary>
    /// Resets the view to a fresh shell for the new target — name + empty sections —
    /// then loads avatar + profile in parallel. Stale async continuations for the
    /// previous target are dropped by the epoch check.
    /// </summary>
    public void Load(string uuid, string username)
    {
        // The increment comes first, so every in-flight task from an earlier Load now sees a
        // mismatch. Example: Load A takes epoch 1 and Load B takes epoch 2; when A's profile
        // arrives, 1 != 2 and it returns without writing.
        int epoch = ++_loadEpoch;

        Username = username;
        BodyAvatar = null;
        IsPremium = false;
        IsOnline = false;
        ActivityText = null;
        LastSeenText = null;
        FriendsCountText = null;
        MutualFriends.Clear();
        MutualMoreText = null;
        MutualCountText = null;
        RecentSessions.Clear();
        ServerTotals.Clear();
        LoadError = null;
        // The flags are raised explicitly because clearing the collections does not notify the
        // computed Has* properties.
        NotifyListFlags();

        // Neither task is awaited, so Load returns right after the reset and the two fetches run
        // concurrently.
        LoadAvatarAsync(epoch, username).SafeFireAndForget(nameof(LoadAvatarAsync));
        LoadProfileAsync(epoch, uuid).SafeFireAndForget(nameof(LoadProfileAsync));
    }

    private async Task LoadAvatarAsync(int epoch, string username)
    {
        // No skin URL is passed; the avatar is resolved from the username.
        var body = await SkinAvatar.LoadBodyAsync(skinUrlRaw: null, username);
        // A result from a superseded Load is discarded rather than overwriting a newer avatar.
        if (epoch == _loadEpoch) BodyAvatar = body;
    }

    private async Task LoadProfileAsync(int epoch, string uuid)
    {
        // A token is found only when there is a default account that has a non-empty linked id.
        string? linkedId = _accounts.GetDefault()?.PellaTiaAccountId;
        string? cctoken = string.IsNullOrEmpty(linkedId) ? null : _tokens.GetPellaTiaToken(linkedId);
        if (cctoken is null)
        {
            LoadError = _loc["PlayerProfile.LoadFailed"];
            // An earlier load still fetching no longer owns IsLoading, so it is cleared here.
            IsLoading = false;
            return;
        }

        // IsLoading is raised only after a token exists, so the no-token path never shows a
        // spinner.
        IsLoading = true;
        try
        {
            PlayerProfileResponse? profile = null;
            // Any exception leaves profile null, so network and server errors take the same
            // LoadError path as an absent profile.
            try { profile = await _api.GetPlayerProfileAsync(cctoken, uuid); }
            catch { /* soft-fail: treated as a missing profile below */ }

            // This check follows the method's only await, so everything below it writes for the
            // current target only. On this early return, the finally block leaves IsLoading
            // untouched.
            if (epoch != _loadEpoch) return;

            if (profile is null)
            {
                LoadError = _loc["PlayerProfile.LoadFailed"];
                return;
            }

            // The server's username replaces the one passed to Load only when it is non-empty.
            if (!string.IsNullOrEmpty(profile.Username)) Username = profile.Username;
            IsPremium = profile.IsPremium;
            // A null status counts as offline; any status string other than "offline" counts as
            // online.
            IsOnline = profile.Status is not null && profile.Status != "offline";
            // Hide the activity row entirely when offline — "Last seen X" in the subtitle
            // is the source of truth for offline state.
            ActivityText = IsOnline
                ? PresenceFormatting.ActivityText(profile.Status, profile.GameInfo, _loc)
                : null;
            LastSeenText = IsOnline
                ? null
                : PresenceFormatting.LastSeenText(profile.LastOnlineAt, _loc);
            // "N0" uses the current culture's group separator with no decimals. For example, 1234
            // becomes "1,234" under en-US.
            FriendsCountText = profile.FriendsCount.ToString("N0");

            MutualFriends? mutual = profile.Mutual;
            if (mutual is not null)
            {
                MutualCountText = mutual.Count.ToString("N0");
                foreach (var s in mutual.Sample ?? [])
                {
                    if (!string.IsNullOrEmpty(s.Username)) MutualFriends.Add(s.Username);
                }

                // Example: with a Count of 12 and 3 non-empty sample names, this gives "+9". Blank
                // sample names shrink MutualFriends and raise N. An empty sample shows no "+N"
                // text even though MutualCountText still shows the total.
                if (mutual.Count > MutualFriends.Count && MutualFriends.Count > 0)
                {
                    MutualMoreText = $"+{mutual.Count - MutualFriends.Count}";
                }
            }

            // Rows are added one at a time, and the list flags are raised once after both lists
            // are filled.
            foreach (var row in ProfileActivityFormat.SessionRows(profile.RecentSessions, _loc)) RecentSessions.Add(row);
            foreach (var row in ProfileActivityFormat.ServerRows(profile.Servers, _loc)) ServerTotals.Add(row);
            NotifyListFlags();
        }
        finally
        {
            // Only the latest Load owns IsLoading — otherwise a slow earlier request can
            // reset it while a newer profile is still fetching.
            if (epoch == _loadEpoch) IsLoading = false;
        }
    }

    private void NotifyListFlags()
    {
        OnPropertyChanged(nameof(HasMutualFriends));
        OnPropertyChanged(nameof(HasRecentSessions));
        OnPropertyChanged(nameof(HasServerTotals));
        OnPropertyChanged(nameof(HasNoActivity));
    }

    /// <summary>
    /// Navigation changes nothing here; the next Load performs the reset.
    /// </summary>
    [RelayCommand]
    private void Back() => _navigation.NavigateTo<FriendsViewModel>();
}
