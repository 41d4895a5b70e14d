/*
 * Wraps one stored account for a list row: its fields are exposed read-only, with a localized type
 * label and a head avatar image. The constructor starts loading the avatar without waiting for it.
 * The skin resolver picks a URL for the account, and SkinAvatar builds a head image from that URL.
 * The generated HeadAvatar property then tells bindings that the image has arrived.
 */
namespace Launcher.App.ViewModels;

using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.App.Controls;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Localization;

/// <summary>
/// One row display for the account chip / management UI. The head avatar is resolved
/// asynchronously from the stored account's skin.
/// </summary>
public sealed partial class AccountListItemViewModel : ObservableObject
{
    private readonly Account _account;
    private readonly ILocalizationService _loc;
    private readonly IPlayerSkinResolver _skins;

    public AccountListItemViewModel(Account account, ILocalizationService loc, IPlayerSkinResolver skins, bool isLinkedDuplicate = false)
    {
        this._account = account;
        this._loc = loc;
        this._skins = skins;
        this.IsLinkedDuplicate = isLinkedDuplicate;
        // Not awaited, so HeadAvatar stays null until both awaits in LoadAvatarAsync finish.
        _ = this.LoadAvatarAsync();
    }

    public string Id => this._account.Id;

    public string Username => this._account.Username;

    public bool IsDefault => this._account.IsDefault;

    public string SkinUrl => this._account.SkinUrl;

    public bool IsLinkedDuplicate { get; }

    /// <summary>
    /// Only Microsoft and PellaTia accounts get their own label; any other account type shows the
    /// offline label.
    /// </summary>
    public string TypeLabel => this._account.AccountType switch
    {
        AccountType.Microsoft => this._loc["Login.Type.Microsoft"],
        AccountType.PellaTia => this._loc["Login.Type.PellaTia"],
        _ => this._loc["Login.Type.Offline"],
    };

    [ObservableProperty]
    private ImageSource? headAvatar;

    private async Task LoadAvatarAsync()
    {
        var url = await this._skins.ResolveSkinUrlAsync(this._account);
        this.HeadAvatar = await SkinAvatar.LoadHeadAsync(url, this._account.Username);
    }
}
