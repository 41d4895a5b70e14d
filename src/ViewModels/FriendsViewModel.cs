using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Security;

namespace Launcher.App.ViewModels;

/// <summary>
/// The friends page: the default account's friends with their presence and unread direct
/// messages, the party card, and the way into a chat or a player's profile. One instance (the
/// shell's <c>Friends</c>) kept current from the realtime socket and the DM inbox.
/// </summary>
public sealed partial class FriendsViewModel : ObservableObject
{
    private readonly IPellaTiaApiClient _api;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly ILocalizationService _loc;
    private readonly INavigationService _navigation;
    private readonly DmInboxService _inbox;
    private readonly IMicrosoftAuthService _microsoft;
    private readonly XboxSocialClient _xboxSocial;

    /// <summary>Last known presence per friend UUID; the texts are rebuilt from it when the language changes.</summary>
    private readonly Dictionary<string, FriendStatusUpdate> _presence = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The backend account the rows belong to; another one clears them before the re-list.</summary>
    private string? _listedFor;

    private int _refreshGeneration;

    /// <summary>The account the Xbox rows were loaded for; null loads them on the next call.</summary>
    private string? _xboxLoadedFor;

    /// <summary>The Xbox identity of the signed-in player, null without one.</summary>
    private XboxSocialContext? _xbox;

    private int _xboxGeneration;

    public FriendsViewModel(
        IPellaTiaApiClient api,
        IAccountStore accounts,
        ITokenStore tokens,
        ILocalizationService loc,
        INavigationService navigation,
        RealtimeSocketService socket,
        DmInboxService inbox,
        PartyViewModel party,
        IMicrosoftAuthService microsoft,
        XboxSocialClient xboxSocial)
    {
        _api = api;
        _accounts = accounts;
        _tokens = tokens;
        _loc = loc;
        _navigation = navigation;
        _inbox = inbox;
        Party = party;
        _microsoft = microsoft;
        _xboxSocial = xboxSocial;

        // The socket and the stores raise on their own threads; rows are touched on the UI thread only.
        socket.FriendStatusChanged += (_, update) => RunOnUi(() => ApplyStatus(update));
        socket.FriendRequestReceived += (_, _) => RunOnUi(() =>
        {
            Relist();
            LoadXbox(again: true);
        });
        _inbox.Changed += (_, _) => RunOnUi(ApplyUnread);
        _accounts.Changed += (_, _) => RunOnUi(() =>
        {
            Relist();
            LoadXbox();
        });
        _loc.CultureChanged += (_, _) => RunOnUi(ApplyAllPresence);
        Relist();
    }

    /// <summary>The flat people list.</summary>
    public ObservableCollection<FriendPersonViewModel> People { get; } = [];

    /// <summary>The party card.</summary>
    public PartyViewModel Party { get; }

    /// <summary>The Xbox "add player" suggestions.</summary>
    public ObservableCollection<XboxSuggestionViewModel> XboxSuggestions { get; } = [];

    /// <summary>The Xbox friend requests waiting for the signed-in player.</summary>
    public ObservableCollection<XboxIncomingRequestViewModel> XboxIncoming { get; } = [];

    /// <summary>Unread direct messages over all threads.</summary>
    [ObservableProperty]
    public partial int TotalUnread { get; set; }

    /// <summary>Re-lists the friends of the default account. Signed out clears the list; a failed
    /// fetch keeps the rows.</summary>
    private async Task RefreshAsync()
    {
        int generation = ++_refreshGeneration;
        string? accountId = _accounts.GetDefault()?.PellaTiaAccountId;
        if (accountId != _listedFor)
        {
            _listedFor = accountId;
            People.Clear();
            _presence.Clear();
        }

        string? jwt = string.IsNullOrEmpty(accountId) ? null : _tokens.GetPellaTiaToken(accountId);
        if (jwt is null) return;
        FriendsResp? resp = await _api.GetFriendsAsync(jwt);
        // A newer re-list started meanwhile wins.
        if (generation != _refreshGeneration || resp?.Friends is null) return;

        People.Clear();
        _presence.Clear();
        foreach (FriendEntry f in resp.Friends)
        {
            People.Add(new FriendPersonViewModel(f.Uuid, f.Username, f.CreatedAt)
            {
                Xuid = f.Xuid,
                IsPremium = f.IsPremium,
                IsCracked = f.IsCracked,
                CanAddOnXbox = f.Xuid is not null && _xbox is not null,
            });
            // A friend without a status counts as offline.
            _presence[f.Uuid] = new FriendStatusUpdate(f.Uuid, f.Username, f.Status ?? "offline", f.GameInfo, f.LastOnlineAt);
        }

        ApplyAllPresence();
        ApplyUnread();
    }

    /// <summary>
    /// The Xbox "add player" suggestions and incoming Xbox friend requests of the default account,
    /// through the Xbox identity of its (linked) Microsoft account. Called on every <c>Loaded</c> of
    /// the page: loads once per signed-in account, again after a failure or a new friend request.
    /// </summary>
    public async Task EnsureXboxSuggestionsLoadedAsync()
    {
        Account? account = _accounts.GetDefault();
        if (account?.Id == _xboxLoadedFor) return;
        int generation = ++_xboxGeneration;
        _xboxLoadedFor = account?.Id;
        XboxSuggestions.Clear();
        XboxIncoming.Clear();
        SetXbox(null);
        if (account is null || Jwt() is not { } jwt) return;
        try
        {
            XboxSocialContext? xbox = await _microsoft.GetXboxSocialContextAsync(account.LinkedMicrosoftAccountId ?? account.Id);
            XboxSuggestionsResp? resp = xbox is null ? null : await _api.GetXboxSuggestionsAsync(jwt, xbox.AuthHeader);
            if (generation != _xboxGeneration || resp is null) return;
            foreach (XboxSuggestion s in resp.Suggestions ?? [])
            {
                XboxSuggestions.Add(new XboxSuggestionViewModel(s.Xuid, s.Uuid, s.Username, s.Gamertag, s.IsPremium,
                    s.Relationship, _loc["Friends.Xbox.PendingOut"], _loc["Friends.Xbox.Friends"]));
            }

            foreach (XboxIncomingRequest r in resp.Incoming ?? [])
            {
                XboxIncoming.Add(new XboxIncomingRequestViewModel(r.Xuid, r.DisplayName));
            }

            SetXbox(xbox);
        }
        catch when (generation == _xboxGeneration)
        {
            _xboxLoadedFor = null;
            throw;
        }
    }

    /// <summary>Sends a friend request to a suggestion, or accepts the one it sent.</summary>
    [RelayCommand]
    private async Task XboxSuggestionActAsync(XboxSuggestionViewModel? row)
    {
        if (row is not { CanAct: true } || Jwt() is not { } jwt) return;
        try
        {
            if (row.IsPendingIn)
            {
                await _api.AcceptFriendRequestAsync(jwt, row.Uuid);
                row.MarkDone(_loc["Friends.Xbox.Friends"]);
                Relist();
            }
            else
            {
                await _api.SendFriendRequestAsync(jwt, row.Uuid);
                row.MarkDone(_loc["Friends.Xbox.PendingOut"]);
            }
        }
        catch
        {
            Party.StatusText = _loc["Friends.Error"];
        }
    }

    /// <summary>Accepts an Xbox friend request by adding its sender on Xbox.</summary>
    [RelayCommand]
    private async Task AcceptXboxRequestAsync(XboxIncomingRequestViewModel? request)
    {
        if (request is null || _xbox is null) return;
        try
        {
            await _xboxSocial.AddFriendAsync(_xbox.AuthHeader, request.Xuid);
            XboxIncoming.Remove(request);
        }
        catch
        {
            Party.StatusText = _loc["Friends.Error"];
        }
    }

    [RelayCommand]
    private async Task AddOnXboxAsync(FriendPersonViewModel? friend)
    {
        if (friend?.Xuid is null || _xbox is null) return;
        try
        {
            await _xboxSocial.AddFriendAsync(_xbox.AuthHeader, friend.Xuid);
            friend.CanAddOnXbox = false;
        }
        catch
        {
            Party.StatusText = _loc["Friends.Error"];
        }
    }

    [RelayCommand]
    private void OpenChat(FriendPersonViewModel? friend)
    {
        if (friend is null) return;
        _navigation.NavigateTo<ConversationViewModel>(vm => vm.Load(friend.Uuid, friend.Username));
    }

    [RelayCommand]
    private void OpenProfile(FriendPersonViewModel? friend)
    {
        if (friend is null) return;
        _navigation.NavigateTo<PlayerProfileViewModel>(vm => vm.Load(friend.Uuid, friend.Username));
    }

    private void Relist() => RefreshAsync().SafeFireAndForget(nameof(RefreshAsync));

    /// <summary>Keeps the Xbox rows of a page that has loaded them current: for another default account, or
    /// <paramref name="again"/> for the same one.</summary>
    private void LoadXbox(bool again = false)
    {
        if (_xboxLoadedFor is null) return;
        if (again) _xboxLoadedFor = null;
        EnsureXboxSuggestionsLoadedAsync().SafeFireAndForget(nameof(EnsureXboxSuggestionsLoadedAsync));
    }

    private string? Jwt() => _accounts.GetDefault()?.PellaTiaAccountId is { } id ? _tokens.GetPellaTiaToken(id) : null;

    /// <summary>Keeps the Xbox identity; friends with a known Xbox user id can be added on Xbox while there is one.</summary>
    private void SetXbox(XboxSocialContext? xbox)
    {
        _xbox = xbox;
        foreach (FriendPersonViewModel row in People)
        {
            row.CanAddOnXbox = row.Xuid is not null && xbox is not null;
        }
    }

    /// <summary>A friend's status pushed over the socket; updates only that friend's row.</summary>
    private void ApplyStatus(FriendStatusUpdate update)
    {
        FriendPersonViewModel? row = People.FirstOrDefault(
            p => string.Equals(p.Uuid, update.Uuid, StringComparison.OrdinalIgnoreCase));
        if (row is null) return;
        _presence[row.Uuid] = update;
        row.ApplyPresence(update.Status, update.GameInfo, update.LastOnlineAt, _loc);
    }

    private void ApplyAllPresence()
    {
        foreach (FriendPersonViewModel row in People)
        {
            if (_presence.TryGetValue(row.Uuid, out FriendStatusUpdate? p))
            {
                row.ApplyPresence(p.Status, p.GameInfo, p.LastOnlineAt, _loc);
            }
        }
    }

    private void ApplyUnread()
    {
        foreach (FriendPersonViewModel row in People)
        {
            row.UnreadDms = _inbox.UnreadFor(row.Username);
        }

        TotalUnread = _inbox.TotalUnread;
    }

    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Invoke(action);
        else action();
    }
}
