using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;

namespace Launcher.App.ViewModels;

/// <summary>MainWindow DataContext — the navigation shell.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;
    private readonly IAccountStore _accounts;
    private readonly IInstanceStore _instances;
    private readonly IPlayerSkinResolver _skins;
    private readonly ISkinService _skinService;
    private readonly IDialogService _dialogs;
    private readonly ISmpQuickJoinService _quickJoin;
    private readonly PartyService? _party;
    private readonly LauncherSettings _settings;

    // Worlds Phase 4 internal rollout: the Worlds nav tile shows when the setting is on,
    // or set CC_WORLDS_PHASE4_ENABLED=1 to QA it.
    public bool WorldsEnabled => _settings.WorldsEnabled ||
        Environment.GetEnvironmentVariable("CC_WORLDS_PHASE4_ENABLED") == "1";

    [RelayCommand]
    private void NavigateWorlds()
    {
        Navigation.NavigateTo<WorldsViewModel>(viewModel => viewModel.LoadAsync());
    }

    [RelayCommand]
    private Task JoinSmpAsync() => _quickJoin.JoinAsync();

    /// <summary>
    /// Acts on a party member's push to join a server, and only after the user confirms the prompt.
    /// </summary>
    private void OnPartyJoinRequested(PartyJoinPush push)
    {
        // A push with no address has nothing to join, so it is dropped without any prompt.
        if (string.IsNullOrEmpty(push.Address)) return;

        // The server name is preferred for the prompt text; the raw address is used when no name
        // was sent.
        var target = string.IsNullOrEmpty(push.ServerName) ? push.Address : push.ServerName;
        var prompt = string.Format(_loc["Party.JoinPrompt"], push.FromUsername ?? "", target);
        if (!_dialogs.Confirm(prompt, _loc["Party.Title"])) return;

        // Only addresses the policy reports as hardcore are joined automatically, through the
        // quick-join service, which is not given push.Address. All other addresses get a
        // manual-join notice instead.
        if (PellaTiaServerPolicy.IsHardcore(push.Address))
        {
            // The announce suppression is set before the join is started. It is skipped when no
            // party service was injected.
            _party?.SuppressNextAnnounce(push.Address);
            _quickJoin.JoinAsync().SafeFireAndForget(nameof(ISmpQuickJoinService.JoinAsync));
            return;
        }

        _dialogs.Alert(string.Format(_loc["Party.JoinManual"], push.Address), _loc["Party.Title"]);
    }

    public INavigationService Navigation { get; }
    public ObservableCollection<AccountListItemViewModel> Accounts { get; } = [];
    public ObservableCollection<AccountListItemViewModel> OtherAccounts { get; } = [];
    public FriendsViewModel Friends { get; }
    public UpdateBannerViewModel UpdateBanner { get; }

    public ShellViewModel(
        INavigationService navigation,
        ILocalizationService loc,
        IAccountStore accounts,
        IInstanceStore instances,
        IPlayerSkinResolver skins,
        ISkinService skinService,
        FriendsViewModel friends,
        IDialogService dialogs,
        UpdateBannerViewModel updateBanner,
        ISmpQuickJoinService quickJoin,
        LauncherSettings settings,
        PartyService? party = null)
    {
        Navigation = navigation;
        _loc = loc;
        _accounts = accounts;
        _instances = instances;
        _skins = skins;
        _skinService = skinService;
        Friends = friends;
        _dialogs = dialogs;
        UpdateBanner = updateBanner;
        _quickJoin = quickJoin;
        _settings = settings;
        _party = party;
        if (party is not null)
        {
            // The handler opens dialogs, so the push is marshalled onto the UI dispatcher. If
            // Application.Current is null, the push is dropped.
            party.JoinServerRequested += (_, push) =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => OnPartyJoinRequested(push)));
        }

        // These properties are computed from localized strings, so they must be re-raised when the
        // culture changes.
        _loc.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(AccountButtonText));
            // Keep the reauth banner copy live across the picker menu.
            OnPropertyChanged(nameof(ReauthPrompt));
        };
        // A change to the default account affects the button text, the join address and the
        // account list, so all three are refreshed.
        _accounts.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(AccountButtonText));
            OnPropertyChanged(nameof(JoinAddress));
            RefreshAccounts();
        };
        // Skin changes rebuild the list items so their avatars resolve again.
        _skinService.SkinChanged += (_, _) => RefreshAccounts();
        RefreshAccounts();

        // Not awaited: the constructor returns before the instance list has loaded.
        _ = NavigateToStartupViewAsync();
    }

    private async Task NavigateToStartupViewAsync()
    {
        if (_accounts.GetDefault() is null)
        {
            Navigation.NavigateTo<LoginViewModel>();
            return;
        }

        // Any instance other than the unplayed seeded default counts as history. An empty list
        // gives false.
        var withHistory = (await _instances.ListAsync()).Any(i => !DefaultInstanceSeeder.IsUnplayedDefault(i));
        Navigation.NavigateTo<HomeViewModel>(h => h.ShowStartup(withHistory));
    }

    public string AccountButtonText => _accounts.GetDefault()?.Username ?? _loc["Account.SignIn"];

    public string JoinAddress => PellaTiaServerPolicy.JoinAddressFor(_accounts.GetDefault()?.AccountType);

    /// <summary>
    /// Only Microsoft accounts are considered. The first one in store order drives both the banner
    /// and its username.
    /// </summary>
    private Account? FirstReauthAccount() =>
        _accounts.GetAll().FirstOrDefault(a => a is not null && a.AccountType == AccountType.Microsoft && a.NeedsReauth);

    public bool NeedsReauth => FirstReauthAccount() is not null;

    public string ReauthPrompt =>
        string.Format(_loc["Auth.Reauth.Banner"], FirstReauthAccount()?.Username ?? string.Empty);

    [RelayCommand] private void Reauth() => _dialogs.ShowMicrosoftSignIn();

    [RelayCommand] private void NavigateLogin() => Navigation.NavigateTo<LoginViewModel>();

    [RelayCommand] private void NavigatePellaTia() => Navigation.NavigateTo<PellaTiaViewModel>();

    [RelayCommand] private void NavigateHome()
        => Navigation.NavigateTo<HomeViewModel>(h => h.ShowLibrary());
    [RelayCommand] private void NavigateFriends() => Navigation.NavigateTo<FriendsViewModel>();

    [RelayCommand] private void SignIn() => Navigation.NavigateTo<LoginViewModel>();

    public bool HasAccounts => Accounts.Count > 0;

    public AccountListItemViewModel? ActiveAccount => Accounts.FirstOrDefault(a => a.IsDefault);

    /// <summary>
    /// Both lists are rebuilt from scratch. OtherAccounts holds the same item instances as
    /// Accounts, minus the default.
    /// </summary>
    private void RefreshAccounts()
    {
        Accounts.Clear();
        OtherAccounts.Clear();
        foreach (var account in _accounts.GetAll())
        {
            var item = new AccountListItemViewModel(account, _loc, _skins);
            Accounts.Add(item);
            if (!item.IsDefault) OtherAccounts.Add(item);
        }
        // These properties are computed from the collections or the store and raise nothing
        // themselves, so every rebuild re-raises them.
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(ActiveAccount));
        // When the default account flipped between stale-Microsoft and PellaTia,
        // re-evaluate the reason-banner so it appears or disappears on the next paint.
        OnPropertyChanged(nameof(NeedsReauth));
        OnPropertyChanged(nameof(ReauthPrompt));
    }

    [RelayCommand]
    private void SwitchAccount(AccountListItemViewModel? item)
    {
        // Null or already-default items are a no-op, so no redundant SetDefault or re-navigation
        // happens.
        if (item is null || item.IsDefault) return;
        _accounts.SetDefault(item.Id);

        // If the user is already browsing someone's AccountProfileView (via the
        // self-pencil or a friend card), re-bind that view to the new active
        // account so the surface doesn't lag behind the top-right switcher's
        // promise. Only re-navigates when the profile view is the current page
        // — otherwise the click landed somewhere else and we shouldn't yank them.
        if (Navigation.CurrentViewModel is AccountProfileViewModel)
        {
            // The account is re-read after SetDefault so the profile loads the stored record
            // rather than the list item's snapshot.
            var refreshed = _accounts.GetAll().FirstOrDefault(a => a.Id == item.Id);
            if (refreshed is not null)
                Navigation.NavigateTo<AccountProfileViewModel>(vm => vm.Load(refreshed));
        }
    }

    /// <summary>
    /// Click on the top-right account button. If there's a valid default account,
    /// jump straight to its profile. Falls back to the login page when there's no
    /// default (first run, or every account was signed out).
    /// </summary>
    [RelayCommand]
    private void OpenActiveProfile()
    {
        var current = _accounts.GetDefault();
        if (current is not null)
            Navigation.NavigateTo<AccountProfileViewModel>(vm => vm.Load(current));
        else
            Navigation.NavigateTo<LoginViewModel>();
    }

    [RelayCommand] private void OpenSettings() => Navigation.NavigateTo<SettingsViewModel>();
}
