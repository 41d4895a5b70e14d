using System.Collections.ObjectModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.Security;

namespace Launcher.App.ViewModels;

/// <summary>
/// Shop surface in the rail. Lists the wardrobe catalog and lets the signed-in player
/// equip cosmetics over the user's PellaTia session JWT.
///
/// The catalog is reloaded whenever the account set changes; equip failures render an
/// inline status banner rather than a modal so the user's Friends/Profile state is
/// untouched.
/// </summary>
public sealed partial class ShopViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IPellaTiaApiClient _api;
    private readonly ILocalizationService _loc;
    private int _wardrobeLoad;

    /// <summary>Transient Shop errors shown inline.</summary>
    [ObservableProperty] private string? _statusText;

    public ShopViewModel(IAccountStore accounts, ITokenStore tokens, IPellaTiaApiClient api,
        ILocalizationService loc, Launcher.App.Services.INavigationService navigation)
    {
        _accounts = accounts; _tokens = tokens; _api = api; _loc = loc; Navigation = navigation;
        _accounts.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(IsSignedInWithPellaTia));
            // The catalog and equipped state depend on the default account, so both are reloaded
            // on every account change.
            LoadWardrobeAsync().SafeFireAndForget(nameof(LoadWardrobeAsync));
        };
        LoadWardrobeAsync().SafeFireAndForget(nameof(LoadWardrobeAsync));
    }

    // The Shop nav surface carries the Wardrobe browser inline.
    public Launcher.App.Services.INavigationService Navigation { get; }
    public ObservableCollection<WardrobeItemViewModel> WardrobeItems { get; } = [];

    /// <summary>
    /// A JWT is looked up only when the default account has a non-empty PellaTia id. Null here also
    /// makes IsSignedInWithPellaTia false.
    /// </summary>
    private string? CurrentJwt =>
        _accounts.GetDefault()?.PellaTiaAccountId is { Length: > 0 } ccId
            ? _tokens.GetPellaTiaToken(ccId)
            : null;

    private string? CurrentMcUuid
    {
        get
        {
            var account = _accounts.GetDefault();
            if (account is null) return null;
            // The linked Minecraft UUID wins, and the account's own Uuid is the fallback when none
            // is linked.
            return !string.IsNullOrEmpty(account.LinkedMcUuid) ? account.LinkedMcUuid : account.Uuid;
        }
    }

    [RelayCommand] private void GoToAccounts()
        => Navigation.NavigateTo<LoginViewModel>();

    [RelayCommand] private async Task LoadWardrobeAsync()
    {
        var load = ++_wardrobeLoad;
        IsWardrobeLoading = true;
        try
        {
            var catalog = await _api.GetWardrobeCatalogAsync();
            var mcUuid = CurrentMcUuid;
            // Without a UUID the wardrobe call is skipped and every row starts unequipped.
            var equipped = string.IsNullOrEmpty(mcUuid)
                ? null
                : (await _api.GetWardrobeAsync(mcUuid))?.Equipped;
            // Ids are matched case-insensitively, so "Cape_A" and "cape_a" count as equal.
            var equippedSet = new HashSet<string>(equipped ?? [], StringComparer.OrdinalIgnoreCase);
            // Rows are replaced only after both awaits, so a failed fetch leaves the previous rows
            // in place, and a load overtaken by a newer one (an account change) leaves them to it.
            // Only the newest load's finally clears the loading flag.
            if (load != _wardrobeLoad) return;
            WardrobeItems.Clear();
            foreach (var item in catalog)
                WardrobeItems.Add(new WardrobeItemViewModel(item, equippedSet.Contains(item.CosmeticId)));
        }
        finally { if (load == _wardrobeLoad) IsWardrobeLoading = false; }
    }

    [ObservableProperty] private bool _isWardrobeLoading;

    [RelayCommand] private async Task ToggleWardrobeEquip(WardrobeItemViewModel? item)
    {
        var jwt = CurrentJwt;
        var mcUuid = CurrentMcUuid;
        // Missing sign-in, item or UUID makes the toggle a silent no-op.
        if (jwt is null || item is null || string.IsNullOrEmpty(mcUuid)) return;
        // Any earlier error is cleared so a stale banner doesn't outlive a new attempt.
        StatusText = null;
        try
        {
            var wardrobe = await _api.ToggleWardrobeEquipAsync(jwt, item.CosmeticId, mcUuid);
            // The server's equipped list is authoritative for every row. For example, a response
            // of ["b"] leaves only "b" equipped, even if the user toggled "a". A null list
            // unequips all rows.
            var equippedSet = new HashSet<string>(wardrobe.Equipped ?? [], StringComparer.OrdinalIgnoreCase);
            foreach (var row in WardrobeItems)
                row.IsEquipped = equippedSet.Contains(row.CosmeticId);
        }
        catch (Launcher.Core.Authentication.PellaTiaApiException ex)
        {
            // The server's "error" text is shown when present, with the localized generic message
            // as the fallback. Only PellaTiaApiException is caught here.
            StatusText = ParseError(ex.Body) ?? _loc["Shop.Equip.Failed"];
        }
    }

    private static string? ParseError(string? body)
    {
        // Returns null for a blank body, for non-JSON input, for a missing "error" property, or
        // when GetString throws on a non-string value.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString(); }
        catch { /* not a JSON error envelope */ }
        return null;
    }

    public bool IsSignedInWithPellaTia => CurrentJwt is not null;
}

/// <summary>One equippable wardrobe row for the Shop surface.</summary>
public sealed partial class WardrobeItemViewModel : ObservableObject
{
    public string CosmeticId { get; }
    public string Name { get; }
    public string Type { get; }
    public string? Description { get; }
    public string? Rarity { get; }
    public string? TextureUrl { get; }

    [ObservableProperty] private bool _isEquipped;

    public WardrobeItemViewModel(CosmeticCatalogItem item, bool isEquipped)
    {
        CosmeticId = item.CosmeticId; Name = item.Name; Type = item.Type;
        Description = item.Description; Rarity = item.Rarity; TextureUrl = item.TextureUrl;
        // The backing field is set directly, so construction raises no change notification.
        _isEquipped = isEquipped;
    }
}
