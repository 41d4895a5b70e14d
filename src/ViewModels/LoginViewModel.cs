using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _loc;
    private readonly IPlayerSkinResolver _skins;
    private readonly ISkinService _skinService;
    private readonly INavigationService _navigation;
    private readonly IMicrosoftAuthService _microsoftAuth;

    public ObservableCollection<AccountListItemViewModel> Accounts { get; } = [];

    public LoginViewModel(
        IAccountStore accounts,
        IDialogService dialogs,
        ILocalizationService loc,
        IPlayerSkinResolver skins,
        ISkinService skinService,
        INavigationService navigation,
        IMicrosoftAuthService microsoftAuth)
    {
        _accounts = accounts;
        _dialogs = dialogs;
        _loc = loc;
        _skins = skins;
        _skinService = skinService;
        _navigation = navigation;
        _microsoftAuth = microsoftAuth;

        // These handlers are never unsubscribed, so the services keep this view model alive.
        _accounts.Changed += (_, _) => RefreshAccounts();
        _skinService.SkinChanged += (_, _) => RefreshAccounts();
        RefreshAccounts();
    }

    public bool HasAccounts => Accounts.Count > 0;

    [RelayCommand]
    private void SignInMojang()
    {
        _dialogs.ShowMicrosoftSignIn();
    }

    [RelayCommand]
    private void SignInOffline()
    {
        var account = _dialogs.ShowOfflineSignIn();
        if (account is null) return;

        _navigation.NavigateTo<AccountProfileViewModel>(vm => vm.Load(account));
    }

    [RelayCommand]
    private void OpenProfile(AccountListItemViewModel item)
    {
        if (item is null) return;

        var account = _accounts.GetAll().FirstOrDefault(a => a.Id == item.Id);
        if (account is null) return;
        // Opening a profile also makes that account the default, skipping the store write when it
        // already is.
        if (!account.IsDefault) _accounts.SetDefault(account.Id);

        _navigation.NavigateTo<AccountProfileViewModel>(vm => vm.Load(account));
    }

    [RelayCommand]
    private async Task Remove(AccountListItemViewModel item)
    {
        if (item is null) return;

        var account = _accounts.GetAll().FirstOrDefault(a => a.Id == item.Id);
        // The Wam confirmation text is used only for Microsoft accounts signed in through WAM; an
        // id not found in the store falls back to the generic text.
        var confirmKey = account is { AccountType: AccountType.Microsoft, AuthProvider: AuthProvider.Wam }
            ? "Login.Accounts.RemoveConfirm.Wam"
            : "Login.Accounts.RemoveConfirm";

        if (!_dialogs.Confirm(_loc[confirmKey], _loc["Login.Title"])) return;

        // Only Microsoft accounts are signed out before removal; the sign-out is awaited, so the
        // account stays in the store until it completes, and if it throws, the account is not
        // removed.
        if (account is { AccountType: AccountType.Microsoft })
            await _microsoftAuth.SignOutAsync(account);

        _accounts.Remove(item.Id);
    }

    private void RefreshAccounts()
    {
        // The list is rebuilt from scratch on every store or skin change, so items are recreated
        // rather than updated.
        Accounts.Clear();
        var all = _accounts.GetAll();
        foreach (var account in all)
        {
            // An account of type PellaTia is flagged when another Microsoft account carries the same
            // non-empty PellaTiaAccountId; accounts with an empty or null id are never flagged.
            var isShadowedByLink = account.AccountType == AccountType.PellaTia
                && !string.IsNullOrEmpty(account.PellaTiaAccountId)
                && all.Any(o =>
                    o.Id != account.Id
                    && o.AccountType == AccountType.Microsoft
                    && o.PellaTiaAccountId == account.PellaTiaAccountId);

            Accounts.Add(new AccountListItemViewModel(account, _loc, _skins, isShadowedByLink));
        }
        // HasAccounts is computed from Accounts, so it must be raised by hand after each rebuild.
        OnPropertyChanged(nameof(HasAccounts));
    }
}
