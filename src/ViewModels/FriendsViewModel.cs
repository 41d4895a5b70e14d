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

    /// <summary>Last known presence per friend UUID; the texts are rebuilt from it when the language changes.</summary>
    private readonly Dictionary<string, FriendStatusUpdate> _presence = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The backend account the rows belong to; another one clears them before the re-list.</summary>
    private string? _listedFor;

    private int _refreshGeneration;

    public FriendsViewModel(
        IPellaTiaApiClient api,
        IAccountStore accounts,
        ITokenStore tokens,
        ILocalizationService loc,
        INavigationService navigation,
        RealtimeSocketService socket,
        DmInboxService inbox,
        PartyViewModel party)
    {
        _api = api;
        _accounts = accounts;
        _tokens = tokens;
        _loc = loc;
        _navigation = navigation;
        _inbox = inbox;
        Party = party;

        // The socket and the stores raise on their own threads; rows are touched on the UI thread only.
        socket.FriendStatusChanged += (_, update) => RunOnUi(() => ApplyStatus(update));
        socket.FriendRequestReceived += (_, _) => RunOnUi(Relist);
        _inbox.Changed += (_, _) => RunOnUi(ApplyUnread);
        _accounts.Changed += (_, _) => RunOnUi(Relist);
        _loc.CultureChanged += (_, _) => RunOnUi(ApplyAllPresence);
        Relist();
    }

    /// <summary>The flat people list.</summary>
    public ObservableCollection<FriendPersonViewModel> People { get; } = [];

    /// <summary>The party card.</summary>
    public PartyViewModel Party { get; }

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
            });
            // A friend without a status counts as offline.
            _presence[f.Uuid] = new FriendStatusUpdate(f.Uuid, f.Username, f.Status ?? "offline", f.GameInfo, f.LastOnlineAt);
        }

        ApplyAllPresence();
        ApplyUnread();
    }

    /// <summary>
    /// The Xbox "add player" suggestions. Called on every <c>Loaded</c> of the page. They need the
    /// Xbox social context of the signed-in Microsoft account and a backend member for the Xbox
    /// search; neither is there yet, so nothing is listed.
    /// </summary>
    public Task EnsureXboxSuggestionsLoadedAsync() => Task.CompletedTask;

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
