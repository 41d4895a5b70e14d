/*
 * Mirrors the party service's current party and pending invites into bindable collections and
 * flags that drive a party card. Every service change or culture change triggers a full Rebuild on
 * the UI thread. Rebuild clears and refills the member and invite rows, then sets InParty and
 * HasInvites, whose change hooks raise ShowSection. The commands forward invite, accept, decline
 * and leave calls to the service and turn API failures into localized StatusText. The two
 * collections are only ever modified inside Rebuild.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Application = System.Windows.Application;

namespace Launcher.App.ViewModels;

/// <summary>One row in the inviter list: the partyId to accept/decline, display text.</summary>
public sealed record PartyInviteItem(string PartyId, string Line);

/// <summary>Whole-card backing model — always safe to construct. Data-driven via
/// <see cref="PartyService.Changed"/>.</summary>
public sealed partial class PartyViewModel : ObservableObject
{
    private readonly PartyService _party;
    private readonly ILocalizationService _loc;

    [ObservableProperty] public partial bool InParty { get; set; }
    [ObservableProperty] public partial bool HasInvites { get; set; }
    [ObservableProperty] public partial string? StatusText { get; set; }

    /// <summary>Show the expanded card only when in a party or holding at least one invite.</summary>
    public bool ShowSection => InParty || HasInvites;

    public ObservableCollection<PartyMemberItem> Members { get; } = [];
    public ObservableCollection<PartyInviteItem> InviteRows { get; } = [];

    public PartyViewModel(PartyService party, ILocalizationService loc)
    {
        _party = party;
        _loc = loc;

        // Both handlers go through RunOnUi because the collections are bound to the UI. The first
        // Rebuild runs on the constructing thread, so the card is filled before any event arrives.
        _party.Changed += (_, _) => RunOnUi(Rebuild);
        _loc.CultureChanged += (_, _) => RunOnUi(Rebuild);
        Rebuild();
    }

    private void Rebuild()
    {
        // Current is read once, so the member list and the leader id come from the same snapshot.
        PartyView? party = _party.Current;
        string? leaderId = party?.LeaderAccountId;

        Members.Clear();
        foreach (PartyMemberView member in party?.Members ?? [])
        {
            // Members without a username are skipped. A member is marked leader only when its
            // AccountId is non-null and matches the leader id ordinally, so a null id never
            // matches a null leader.
            if (string.IsNullOrEmpty(member.Username)) continue;
            bool isLeader = member.AccountId is not null
                && string.Equals(member.AccountId, leaderId, StringComparison.Ordinal);
            Members.Add(new PartyMemberItem(member.Username, isLeader));
        }

        InviteRows.Clear();
        foreach (PartyInviteInfo invite in _party.Invites)
        {
            // Invites without a party id are dropped, because Accept and Decline need it.
            if (invite.PartyId is null) continue;
            var others = (invite.Members ?? [])
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList();
            // Example: member names ["Ann", "", "Bo"] filter down to two, so the Many format gets
            // the inviter plus "Ann, Bo". With one name or none, only the inviter is shown.
            string line = others.Count > 1
                ? string.Format(_loc["Party.InviteLine.Many"], invite.FromUsername, string.Join(", ", others))
                : string.Format(_loc["Party.InviteLine"], invite.FromUsername);
            InviteRows.Add(new PartyInviteItem(invite.PartyId, line));
        }

        // The flags are set after both lists are refilled, so ShowSection is raised when the
        // collections are already current.
        InParty = party is not null;
        HasInvites = InviteRows.Count > 0;
    }

    // ShowSection depends on both flags, so raise it whenever either one changes.
    partial void OnInPartyChanged(bool value) => OnPropertyChanged(nameof(ShowSection));

    partial void OnHasInvitesChanged(bool value) => OnPropertyChanged(nameof(ShowSection));

    [RelayCommand]
    private async Task InviteFriendAsync(FriendPersonViewModel? friend)
    {
        // A null friend or an empty Uuid returns silently and leaves StatusText as it was.
        if (friend is null || friend.Uuid.Length == 0) return;
        StatusText = null;
        try
        {
            await _party.InviteAsync(friend.Uuid);
            StatusText = string.Format(_loc["Party.Invited"], friend.Username);
        }
        catch (PellaTiaApiException ex)
        {
            // 403 and 409 map to specific messages. Any other API status code, and any non-API
            // exception, fall back to the generic invite error.
            StatusText = ex.StatusCode switch
            {
                403 => _loc["Party.Error.NotFriends"],
                409 => _loc["Party.Error.Busy"],
                _ => _loc["Party.Error.Invite"],
            };
        }
        catch
        {
            StatusText = _loc["Party.Error.Invite"];
        }
    }

    [RelayCommand]
    private async Task AcceptAsync(PartyInviteItem? invite)
    {
        if (invite is null) return;
        StatusText = null;
        try
        {
            // Success sets no status. The invite row disappears only when the service raises
            // Changed and Rebuild runs.
            await _party.AcceptAsync(invite.PartyId);
        }
        catch (PellaTiaApiException)
        {
            // Stale invite / full / offline — resync to prune it from the list.
            StatusText = _loc["Party.Error.InviteGone"];
            // RefreshAsync is awaited inside the catch, so an exception it throws leaves the
            // command's task faulted.
            await _party.RefreshAsync();
        }
        catch
        {
            StatusText = _loc["Party.Error.Invite"];
        }
    }

    /// <summary>
    /// Unlike Invite and Accept, Decline and Leave catch nothing, so a failure surfaces through the
    /// command's task.
    /// </summary>
    [RelayCommand]
    private Task DeclineAsync(PartyInviteItem? invite)
        => invite is null ? Task.CompletedTask : _party.DeclineAsync(invite.PartyId);

    [RelayCommand]
    private async Task LeaveAsync()
    {
        StatusText = null;
        await _party.LeaveAsync();
    }

    // Events may arrive off the UI thread; marshal to the dispatcher when needed.
    private static void RunOnUi(Action action)
    {
        // With no current Application, or when already on the dispatcher thread, the action runs
        // inline. Invoke is synchronous, so the raising thread waits until Rebuild has finished.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) { dispatcher.Invoke(action); return; }
        action();
    }
}
