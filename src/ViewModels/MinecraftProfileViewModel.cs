/*
 * Runs a WPF profile page for one Minecraft account at a time, covering skin, capes, name, license
 * and gift codes. Load swaps in an account, resets the per-account state and starts background
 * loads. RefreshAsync fetches the live profile, and ApplyProfile pushes it into the arm toggle,
 * the textures and the cape list before ownership, name-change info and the skin library are
 * loaded. Most async flows capture _account before awaiting and compare it by reference
 * afterwards, dropping their result when another account was loaded meanwhile. Every skin write
 * ends in ApplySkinBytesAsync, and library hover previews swap SkinTexture temporarily and restore
 * it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Controls;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.MinecraftServices;

namespace Launcher.App.ViewModels;

public sealed partial class MinecraftProfileViewModel : ObservableObject
{
    /// <summary>
    /// Reads (profile, ownership, name-change info, name and gift-code checks) go through this
    /// client, while skin, cape and name writes go through _profile.
    /// </summary>
    private readonly IMinecraftServicesClient _services;
    private readonly IMinecraftProfileService _profile;
    /// <summary>
    /// The library is listed and read without an account argument, so this store instance serves
    /// whichever account is currently loaded.
    /// </summary>
    private readonly ISkinLibraryStore _library;
    private readonly IAccountStore _accounts;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _loc;
    private readonly Action<string> _openUrl;
    private readonly Action<string> _copyToClipboard;
    /// <summary>
    /// The account on screen; replaced only by Load, which is what the reference checks throughout
    /// compare against.
    /// </summary>
    private Account? _account;
    /// <summary>
    /// Used by the arm toggle and library seeding; SkinFromUrl downloads through its own HttpClient
    /// instead.
    /// </summary>
    private readonly Func<string, Task<byte[]>> _downloadBytes;

    // Optional on purpose: existing constructions — and the test seam — stay valid without them.
    public MinecraftProfileViewModel(
        IMinecraftServicesClient services,
        IMinecraftProfileService profile,
        ISkinLibraryStore library,
        IAccountStore accounts,
        IDialogService dialogs,
        ILocalizationService loc,
        Action<string>? openUrl = null,
        Action<string>? copyToClipboard = null,
        Func<string, Task<byte[]>>? downloadBytes = null)
    {
        _services = services;
        _profile = profile;
        _library = library;
        _accounts = accounts;
        _dialogs = dialogs;
        _loc = loc;
        _openUrl = openUrl ?? (static url => Services.SafeBrowser.OpenHttpUrl(url));
        _copyToClipboard = copyToClipboard ?? (static text => Clipboard.SetDataObject(text));
        // Each default download creates and disposes its own HttpClient with a 15-second timeout;
        // timeouts and HTTP errors surface as exceptions, which both callers catch.
        _downloadBytes = downloadBytes ?? (static async url =>
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            return await http.GetByteArrayAsync(url);
        });
    }

    public void Load(Account account)
    {
        // Set first so every task started below captures the new account, and any flow still
        // running for the previous one fails its reference check.
        _account = account;
        OnPropertyChanged(nameof(Username));
        // Seeds the toggle from the stored account until RefreshAsync applies the live profile. The
        // previous profile's skin is forgotten and the write is suppressed, so neither this nor a
        // flip before the refresh uploads that skin to this account.
        _activeSkinUrl = null;
        // The stored variant is compared case-insensitively with "slim"; any other value, null
        // included, means classic.
        _actualIsSlim = string.Equals(account.SkinVariant, "slim", StringComparison.OrdinalIgnoreCase);
        SetIsSlimSuppressed(_actualIsSlim);
        SkinStatus = null;
        NameCheckText = null;
        NewName = string.Empty;
        RedeemCode = string.Empty;
        RedeemStatus = null;
        RedeemCodeValid = false;
        OwnershipCelebration = false;
        HasOwnership = false;
        OwnsJava = false;
        LicenseSourceText = null;
        // The three loads run concurrently and unawaited; the avatar starts from the stored
        // SkinUrl and is reloaded once RefreshAsync applies the live profile.
        TaskExtensions.SafeFireAndForget(LoadAvatarAsync(account.SkinUrl), nameof(LoadAvatarAsync));
        TaskExtensions.SafeFireAndForget(RefreshAsync(account), nameof(RefreshAsync));
        TaskExtensions.SafeFireAndForget(LoadLibraryAsync(account), nameof(LoadLibraryAsync));
    }

    public string Username => _account?.Username ?? string.Empty;

    [RelayCommand]
    private void Reload()
    {
        if (_account is null)
        {
            return;
        }
        // Prefers the copy in the store by UUID so values saved since the last Load are shown;
        // when the store hands back a different instance, flows still running for the old one drop
        // their results.
        Load(_accounts.GetByUuid(_account.Uuid) ?? _account);
    }

    [RelayCommand]
    private void SignInAgain()
    {
        // Only a non-null result from the sign-in dialog triggers a reload; cancelling leaves the
        // page as it is.
        if (_dialogs.ShowMicrosoftSignIn() is not null)
        {
            Reload();
        }
    }

    private async Task RefreshAsync(Account account)
    {
        // Non-Microsoft accounts keep what Load seeded from the store, and IsRefreshing is never
        // raised for them.
        if (account.AccountType != AccountType.Microsoft)
        {
            return;
        }
        IsRefreshing = true;
        LoadError = null;
        LoadErrorIsAuth = false;
        try
        {
            var profile = await _services.GetProfileAsync(account, false);
            // Another account was loaded while the request ran; its own refresh owns the page
            // state.
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            // Must run before seeding: SeedLibraryWithCurrentSkinAsync reads _activeSkinUrl and
            // _actualIsSlim, which ApplyProfile sets.
            ApplyProfile(profile);
            TaskExtensions.SafeFireAndForget(LoadOwnershipAsync(account), nameof(LoadOwnershipAsync));
            TaskExtensions.SafeFireAndForget(LoadNameChangeInfoAsync(account), nameof(LoadNameChangeInfoAsync));
            TaskExtensions.SafeFireAndForget(SeedThenReloadLibraryAsync(account), nameof(SeedThenReloadLibraryAsync));
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                LoadError = _loc[ex.ReasonKey];
                // Only the auth reason key raises LoadErrorIsAuth; the generic branch below leaves
                // it false as reset above.
                LoadErrorIsAuth = ex.ReasonKey == "McApi.Error.Auth";
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                LoadError = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            // Cleared only for the same account, so a newer account's refresh keeps control of the
            // flag.
            if (ReferenceEquals(_account, account))
            {
                IsRefreshing = false;
            }
        }
    }

    private void ApplyProfile(MinecraftProfile profile)
    {
        OnPropertyChanged(nameof(Username));
        // Takes the skin marked "ACTIVE", else the first skin; with null or empty Skins the URL is
        // null and LoadAvatarAsync falls back to the stored account.SkinUrl.
        var activeSkin = profile.Skins?.FirstOrDefault(s => s.State == "ACTIVE")
            ?? profile.Skins?.FirstOrDefault();
        _activeSkinUrl = activeSkin?.Url;
        // Compared case-insensitively with "SLIM"; a missing variant means classic.
        _actualIsSlim = string.Equals(activeSkin?.Variant, "SLIM", StringComparison.OrdinalIgnoreCase);
        // Server truth is written without firing OnIsSlimChanged, so applying a profile never
        // uploads anything.
        SetIsSlimSuppressed(_actualIsSlim);
        TaskExtensions.SafeFireAndForget(LoadAvatarAsync(activeSkin?.Url), nameof(LoadAvatarAsync));

        var activeCape = profile.Capes?.FirstOrDefault(c => c.State == "ACTIVE");
        TaskExtensions.SafeFireAndForget(LoadCapeTextureAsync(activeCape?.Url), nameof(LoadCapeTextureAsync));

        // The list is rebuilt from scratch each time, so active marks always come from the latest
        // profile; capes without an Id are skipped, and every item shares EquipCapeCommand.
        Capes.Clear();
        foreach (var cape in profile.Capes ?? new List<MinecraftCape>())
        {
            if (string.IsNullOrEmpty(cape.Id))
            {
                continue;
            }
            var item = new CapeItemViewModel(cape.Id, cape.Alias ?? _loc["McProfile.Capes.Unnamed"],
                cape.State == "ACTIVE", EquipCapeCommand);
            TaskExtensions.SafeFireAndForget(item.LoadImageAsync(cape.Url), nameof(CapeItemViewModel.LoadImageAsync));
            Capes.Add(item);
        }
        // These are computed from Capes, so they need an explicit notification after the rebuild.
        OnPropertyChanged(nameof(HasCapes));
        OnPropertyChanged(nameof(HasNoCapes));
        OnPropertyChanged(nameof(AnyCapeEquipped));
    }

    [ObservableProperty]
    private ImageSource? _bodyAvatar;

    // ── Scene textures ──────────────────────────────────────────────────────

    [ObservableProperty]
    private BitmapSource? _skinTexture;

    [ObservableProperty]
    private BitmapSource? _capeTexture;

    public bool HasCapes => Capes.Count > 0;

    public bool HasNoCapes => Capes.Count == 0;

    /// <summary>Hide enabled only while a cape is shown.</summary>
    public bool AnyCapeEquipped => Capes.Any(c => c.IsActive);

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    private bool _loadErrorIsAuth;

    /// <summary>
    /// Rebuilt wholesale by ReloadLibraryAsync; HasLibrary is notified there.
    /// </summary>
    public ObservableCollection<SkinLibraryItemViewModel> LibraryItems { get; } = [];

    public bool HasLibrary => LibraryItems.Count > 0;

    // ── License pill (top of the identity strip) ────────────────────────────

    [ObservableProperty]
    private bool _hasOwnership;

    [ObservableProperty]
    private bool _ownsJava;

    /// <summary>Where the license was found (profile, authorized/legacy, Microsoft Store
    /// purchase).</summary>
    [ObservableProperty]
    private string? _licenseSourceText;

    /// <summary>While set, the pill plays its grand transition.</summary>
    [ObservableProperty]
    private bool _ownershipCelebration;

    /// <summary>
    /// Loads the body render and the raw Scene texture one after the other, checking after each
    /// await that the account is still current.
    /// </summary>
    private async Task LoadAvatarAsync(string? skinUrl)
    {
        var account = _account;
        if (account is null)
        {
            return;
        }
        // A null URL, as when the profile has no skins, falls back to the account's stored skin.
        var body = await SkinAvatar.LoadBodyAsync(skinUrl ?? account.SkinUrl, account.Username);
        if (ReferenceEquals(_account, account))
        {
            // The body image is assigned directly, while the texture below is marshalled through
            // RunOnUi.
            BodyAvatar = body;
        }
        // Raw texture for the Scene.
        var texture = await SkinAvatar.LoadTextureAsync(skinUrl ?? account.SkinUrl, account.Username);
        if (ReferenceEquals(_account, account))
        {
            RunOnUi(() =>
            {
                if (_previewActive)
                {
                    // A library preview runs: stash the newly loaded skin as the restore
                    // target instead of clobbering the preview on screen.
                    _textureBeforePreview = texture;
                }
                else
                {
                    SkinTexture = texture;
                }
            });
        }
    }

    /// <summary>
    /// The account is captured before the await so a cape that arrives after an account switch is
    /// dropped; unlike the skin, a library preview does not affect it.
    /// </summary>
    private async Task LoadCapeTextureAsync(string? capeUrl)
    {
        var account = _account;
        var texture = await SkinAvatar.LoadCapeTextureAsync(capeUrl);
        if (ReferenceEquals(_account, account))
        {
            RunOnUi(() => CapeTexture = texture);
        }
    }

    /// <summary>Textures may arrive on a thread-pool thread; the preview must be pushed
    /// from the dispatcher.</summary>
    private static void RunOnUi(System.Action action)
    {
        // Application.Current is null when no WPF application is running, and the action then runs
        // inline on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the caller until the dispatcher has run the action.
            dispatcher.Invoke(action);
            return;
        }
        action();
    }

    /// <summary>
    /// Ownership loads only after a successful refresh, so HasOwnership stays false for accounts
    /// that never refresh.
    /// </summary>
    private async Task LoadOwnershipAsync(Account account)
    {
        try
        {
            var ownership = await _services.CheckOwnershipAsync(account);
            if (ReferenceEquals(_account, account))
            {
                ApplyOwnership(ownership);
            }
        }
        catch
        {
            // The pill defaults to unlicensed; never crash the profile page over it.
            if (ReferenceEquals(_account, account))
            {
                HasOwnership = false;
            }
        }
    }

    /// <summary>
    /// HasOwnership means the check completed, not that the game is owned; with OwnsJava false,
    /// LicenseSourceText is null.
    /// </summary>
    private void ApplyOwnership(MinecraftOwnership ownership)
    {
        OwnsJava = ownership.OwnsJava;
        // ClassicLicense and MinecraftStore get their own texts; any other source reads as found
        // on the profile.
        LicenseSourceText = ownership.OwnsJava
            ? (ownership.Source switch
            {
                OwnershipSource.ClassicLicense => _loc["Profile.License.Source.License"],
                OwnershipSource.MinecraftStore => _loc["Profile.License.Source.McStore"],
                _ => _loc["Profile.License.Source.Profile"],
            })
            : null;
        HasOwnership = true;
    }

    // ── Skin card ───────────────────────────────────────────────────────────

    [ObservableProperty]
    private bool _isSlim;

    private bool _actualIsSlim;       // the model the skin really renders as in-game
    private string? _activeSkinUrl;   // the active skin on the profile
    /// <summary>
    /// True only inside SetIsSlimSuppressed; OnIsSlimChanged ignores every change made while it is
    /// set.
    /// </summary>
    private bool _suppressVariantApply;

    [ObservableProperty]
    private bool _skinBusy;

    [ObservableProperty]
    private string? _skinStatus;

    /// <summary>
    /// The texture to restore when a library preview ends; meaningful only while _previewActive is
    /// true.
    /// </summary>
    private BitmapSource? _textureBeforePreview;
    private bool _previewActive;
    /// <summary>
    /// Bumped by each preview start and each preview end, so only the newest preview load may touch
    /// SkinTexture.
    /// </summary>
    private int _previewEpoch;

    /// <summary>
    /// Example: actual classic, the user flips to slim and ApplyArmModelAsync(true) starts;
    /// flipping back to classic before any apply finishes matches _actualIsSlim and starts nothing.
    /// </summary>
    partial void OnIsSlimChanged(bool value)
    {
        if (_suppressVariantApply || _account is null)
        {
            return;
        }
        if (value == _actualIsSlim)
        {
            return;
        }
        TaskExtensions.SafeFireAndForget(ApplyArmModelAsync(value), nameof(ApplyArmModelAsync));
    }

    /// <summary>
    /// The finally clears the flag even if a property-change handler throws, so later user flips
    /// are not silently ignored.
    /// </summary>
    private void SetIsSlimSuppressed(bool value)
    {
        // Programmatic "this is the truth" changes, not user intent — never round-trip them.
        _suppressVariantApply = true;
        try
        {
            IsSlim = value;
        }
        finally
        {
            _suppressVariantApply = false;
        }
    }

    /// <summary>
    /// The toggle, when flipped on an existing skin: download → apply with the new variant.
    /// Everything that could go wrong hands back the old, coherent state.
    /// </summary>
    private async Task ApplyArmModelAsync(bool slim)
    {
        var account = _account;
        if (account is null)
        {
            return;
        }
        // Load clears this, so a flip before the live profile arrives ends in the NeedsSkin branch
        // rather than re-sending a stale skin.
        var url = _activeSkinUrl;
        if (string.IsNullOrEmpty(url))
        {
            // Nothing to re-apply (reset/none): the toggle answers to reality.
            SetIsSlimSuppressed(_actualIsSlim);
            SkinStatus = _loc["McProfile.Skin.Variant.NeedsSkin"];
            return;
        }

        SkinBusy = true;
        SkinStatus = _loc["McProfile.Skin.Applying"];
        byte[] skinBytes;
        try
        {
            // Re-fetches the current skin's pixels so the same image can be re-sent with the other
            // variant.
            skinBytes = await _downloadBytes(url);
        }
        catch
        {
            if (ReferenceEquals(_account, account))
            {
                SetIsSlimSuppressed(_actualIsSlim);
                SkinStatus = _loc["McProfile.Skin.DownloadFailed"];
                SkinBusy = false;
            }
            return;
        }
        // The skin belongs to the account it was downloaded for; a newer account is left alone.
        if (!ReferenceEquals(_account, account))
        {
            return;
        }

        // May be null when the detector cannot tell; it is used only for the mismatch warning
        // after the apply.
        var authored = SkinVariantDetector.Detect(skinBytes);

        var requested = slim ? SkinVariant.Slim : SkinVariant.Classic;
        // The override forces the requested model and skips detection inside ApplySkinBytesAsync.
        await ApplySkinBytesAsync(skinBytes, name: null, sourceUrl: url, variantOverride: requested);

        // Only the success path ever looks back: a failure already restored the toggle, and
        // a newer account's flow owns its own feedback.
        if (ReferenceEquals(_account, account) && IsSlim != _actualIsSlim)
        {
            // The apply failed and its own path already wrote the status — just don't let
            // the toggle claim a model the server never accepted.
            SetIsSlimSuppressed(_actualIsSlim);
        }
        else if (ReferenceEquals(_account, account) && _actualIsSlim == slim && authored is not null)
        {
            // The pixels say the other model: say so.
            if (authored != requested)
            {
                // Example: classic requested and accepted, but the pixels read as slim, so
                // SlimOnClassic replaces the done message.
                SkinStatus = _loc[authored == SkinVariant.Slim
                    ? "McProfile.Skin.Variant.SlimOnClassic"
                    : "McProfile.Skin.Variant.ClassicOnSlim"];
            }
        }
    }

    /// <summary>
    /// The model the toggle currently shows, used as the last fallback when choosing a variant.
    /// </summary>
    private SkinVariant Variant => IsSlim ? SkinVariant.Slim : SkinVariant.Classic;

    [RelayCommand]
    private async Task UploadSkin()
    {
        if (_account is null)
        {
            return;
        }
        // A null path means the picker was cancelled.
        var path = _dialogs.PickFile(_loc["McProfile.Skin.Pick"], "Minecraft skin (*.png)|*.png");
        if (path is null)
        {
            return;
        }

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex)
        {
            // The exception's own message is shown as is; no localized text is used for read
            // failures.
            SkinStatus = ex.Message;
            return;
        }
        // The file name becomes the skin name, e.g. "steve" from "steve.png"; no source URL is
        // recorded.
        await ApplySkinBytesAsync(bytes, Path.GetFileNameWithoutExtension(path), sourceUrl: null);
    }

    [RelayCommand]
    private async Task SkinFromUrl()
    {
        if (_account is null)
        {
            return;
        }
        var url = _dialogs.PromptText(_loc["McProfile.Skin.FromUrl"], _loc["McProfile.Skin.FromUrl.Label"]);
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            SkinStatus = _loc["McProfile.Skin.BadUrl"];
            return;
        }

        var account = _account;
        SkinBusy = true;
        byte[] bytes;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            bytes = await http.GetByteArrayAsync(uri);
        }
        catch
        {
            SkinStatus = _loc["McProfile.Skin.DownloadFailed"];
            SkinBusy = false;
            return;
        }
        // The skin was asked for on this account's page, so it is not applied to a newer account.
        if (!ReferenceEquals(_account, account))
        {
            return;
        }
        // The typed string, not the parsed Uri, is recorded as the source URL.
        await ApplySkinBytesAsync(bytes, name: null, sourceUrl: url);
    }

    private async Task ApplySkinBytesAsync(
        byte[] bytes, string? name, string? sourceUrl,
        SkinVariant? variantOverride = null, SkinVariant? fallbackVariant = null)
    {
        if (_account is null)
        {
            return;
        }
        var account = _account;
        SkinBusy = true;
        SkinStatus = _loc["McProfile.Skin.Applying"];
        try
        {
            // Captured before any await so the auto-detect note compares against what the user saw
            // when applying.
            var shown = Variant;
            // Precedence: an explicit variant (the arm toggle) wins; otherwise trust the
            // pixels, then a stored variant (library re-apply), then the toggle.
            var detected = variantOverride is null ? SkinVariantDetector.Detect(bytes) : null;
            // Example: no override, pixels detected as Slim, toggle showing Classic gives Slim; if
            // detection returns null, a library entry's stored variant, then the toggle, decides.
            var variant = variantOverride ?? detected ?? fallbackVariant ?? shown;
            var result = await _profile.ApplySkinAsync(account, bytes, variant, name, sourceUrl);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            // Applying the returned profile resets the toggle and textures to the model the server
            // now reports.
            ApplyProfile(result.Profile);

            // AppliedToPellaTia selects between the two success messages.
            var status = _loc[result.AppliedToPellaTia
                ? "McProfile.Skin.Done.Everywhere"
                : "McProfile.Skin.Done.Mojang"];
            // Only when the pixels overruled the toggle — otherwise stay quiet.
            if (detected is not null && detected != shown)
            {
                // Example: status "done · auto slim" appears only when detection ran and disagreed
                // with the toggle.
                status += " · " + _loc[detected == SkinVariant.Slim
                    ? "McProfile.Skin.AutoSlim"
                    : "McProfile.Skin.AutoClassic"];
            }
            SkinStatus = status;
            // Refreshes the library after the write; if listing throws, the catch below replaces
            // the success status with the generic error.
            await ReloadLibraryAsync(account);
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                SkinStatus = _loc[ex.ReasonKey];
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                SkinStatus = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            if (ReferenceEquals(_account, account))
            {
                SkinBusy = false;
            }
        }
    }

    [RelayCommand]
    private async Task ResetSkin()
    {
        if (_account is null)
        {
            return;
        }
        // The reset is sent only after the user confirms.
        if (!_dialogs.Confirm(_loc["McProfile.Skin.ResetConfirm"], _loc["McProfile.Title"]))
        {
            return;
        }

        var account = _account;
        SkinBusy = true;
        // Unlike an apply, a reset shows no in-progress text, only the outcome.
        SkinStatus = null;
        try
        {
            var profile = await _profile.ResetSkinAsync(account);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            ApplyProfile(profile);
            SkinStatus = _loc["McProfile.Skin.ResetDone"];
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                SkinStatus = _loc[ex.ReasonKey];
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                SkinStatus = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            if (ReferenceEquals(_account, account))
            {
                SkinBusy = false;
            }
        }
    }

    /// <summary>
    /// Plain library load started by Load, running alongside the refresh so the tab fills before
    /// any seeding.
    /// </summary>
    private async Task LoadLibraryAsync(Account account)
    {
        await ReloadLibraryAsync(account);
    }

    /// <summary>
    /// Awaited in order so a freshly seeded entry shows up in the reload.
    /// </summary>
    private async Task SeedThenReloadLibraryAsync(Account account)
    {
        await SeedLibraryWithCurrentSkinAsync(account);
        await ReloadLibraryAsync(account);
    }

    /// <summary>
    /// If the active skin is known and the library is empty, start the record with the skin
    /// they're already wearing — one tap to get back.
    /// </summary>
    private async Task SeedLibraryWithCurrentSkinAsync(Account account)
    {
        try
        {
            // Read before any await; RefreshAsync calls this only after ApplyProfile has set it.
            var url = _activeSkinUrl;
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            var entries = await _library.ListAsync();
            // Seeds only an empty library, and only while the same account is loaded.
            if (entries.Count > 0 || !ReferenceEquals(_account, account))
            {
                return;
            }
            var bytes = await _downloadBytes(url);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            // Stored as "slim" or "classic", the same strings ApplyLibrarySkin parses, with the
            // skin URL as its source.
            await _library.AddAsync(bytes, _actualIsSlim ? "slim" : "classic",
                _loc["McProfile.Skin.Library.Current"], url);
        }
        catch
        {
            // Seeding is a nicety — the tab works fine without it.
        }
    }

    private async Task ReloadLibraryAsync(Account account)
    {
        var entries = await _library.ListAsync();
        // A list fetched for a replaced account is discarded rather than shown.
        if (!ReferenceEquals(_account, account))
        {
            return;
        }
        LibraryItems.Clear();
        foreach (var entry in entries)
        {
            var item = new SkinLibraryItemViewModel(entry, FormatAdded(entry.AddedAt), _loc,
                ApplyLibrarySkinCommand, DeleteLibrarySkinCommand, RenameLibrarySkinCommand);
            // Each item loads its image from the entry's PNG path in the background.
            TaskExtensions.SafeFireAndForget(item.LoadImageAsync(_library.PngPath(entry.Id)), nameof(SkinLibraryItemViewModel.LoadImageAsync));
            LibraryItems.Add(item);
        }
        OnPropertyChanged(nameof(HasLibrary));
    }

    /// <summary>
    /// "d MMM yyyy" gives the day without a leading zero, the culture's abbreviated month and a
    /// four-digit year, in local time.
    /// </summary>
    private static string FormatAdded(long unixMs) =>
        DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime()
            .ToString("d MMM yyyy", CultureInfo.CurrentCulture);

    [RelayCommand]
    private async Task ApplyLibrarySkin(SkinLibraryItemViewModel? item)
    {
        if (item is null || _account is null)
        {
            return;
        }
        var bytes = await _library.ReadPngAsync(item.Entry.Id);
        if (bytes is null)
        {
            // A listed entry whose PNG can no longer be read shows LibraryMissing instead of
            // applying.
            SkinStatus = _loc["McProfile.Skin.LibraryMissing"];
            return;
        }
        // Example: "SLIM" or "slim" parse as Slim; anything else, null included, as Classic.
        var variant = string.Equals(item.Entry.Variant, "slim", StringComparison.OrdinalIgnoreCase)
            ? SkinVariant.Slim
            : SkinVariant.Classic;
        // Passed as a fallback, so detected pixels still win; the stored variant decides only when
        // detection returns null.
        await ApplySkinBytesAsync(bytes, item.Entry.Name, item.Entry.SourceUrl, fallbackVariant: variant);
    }

    [RelayCommand]
    private async Task DeleteLibrarySkin(SkinLibraryItemViewModel? item)
    {
        if (item is null || _account is null)
        {
            return;
        }
        // Deletion happens only after confirmation, and the list is rebuilt from the store
        // afterwards.
        if (!_dialogs.Confirm(_loc["McProfile.Skin.DeleteConfirm"], _loc["McProfile.Title"]))
        {
            return;
        }
        await _library.RemoveAsync(item.Entry.Id);
        await ReloadLibraryAsync(_account);
    }

    [RelayCommand]
    private async Task RenameLibrarySkin(SkinLibraryItemViewModel? item)
    {
        if (item is null || _account is null)
        {
            return;
        }
        // Prefilled with the current name; null means cancelled, while an empty string is passed
        // on to the store.
        var name = _dialogs.PromptText(
            _loc["McProfile.Skin.Library.Rename"],
            _loc["McProfile.Skin.Library.RenameLabel"],
            item.Entry.Name ?? string.Empty);
        if (name is null)
        {
            return;
        }
        await _library.RenameAsync(item.Entry.Id, name);
        await ReloadLibraryAsync(_account);
    }

    public async Task PreviewLibrarySkinAsync(SkinLibraryItemViewModel item)
    {
        if (item is null)
        {
            return;
        }
        // Epoch against the race: hover A → hover B → leave can resolve out of order, and a
        // stale resume after the final restore would leave the Scene frozen on the wrong
        // texture while the preview state says otherwise.
        var epoch = ++_previewEpoch;
        // Loaded from the entry's PNG path; the username is null when no account is loaded.
        var texture = await SkinAvatar.LoadTextureAsync(_library.PngPath(item.Entry.Id), _account?.Username);
        if (texture is null || epoch != _previewEpoch)
        {
            return;
        }
        // Only the first preview in a chain stashes the real texture, so hovering A then B still
        // restores the original.
        if (!_previewActive)
        {
            _textureBeforePreview = SkinTexture;
            _previewActive = true;
        }
        RunOnUi(() => SkinTexture = texture);
    }

    /// <summary>
    /// Restores the stashed texture and clears the stash; if LoadAvatarAsync ran during the
    /// preview, the newer skin it stashed is restored.
    /// </summary>
    public void EndLibraryPreview()
    {
        _previewEpoch++; // any in-flight load now belongs to a dead preview — it restores nothing
        if (!_previewActive)
        {
            return;
        }
        _previewActive = false;
        var restore = _textureBeforePreview;
        _textureBeforePreview = null;
        RunOnUi(() => SkinTexture = restore);
    }

    public async Task ApplySkinFileAsync(string path)
    {
        if (_account is null)
        {
            return;
        }
        // Only the extension is checked, case-insensitively, e.g. "SKIN.PNG" passes; the bytes are
        // judged later by detection and the service.
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            SkinStatus = _loc["McProfile.Skin.Drop.OnlyPng"];
            return;
        }
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex)
        {
            SkinStatus = ex.Message;
            return;
        }
        await ApplySkinBytesAsync(bytes, Path.GetFileNameWithoutExtension(path), sourceUrl: null);
    }

    // ── Capes card ──────────────────────────────────────────────────────────

    public ObservableCollection<CapeItemViewModel> Capes { get; } = [];

    [ObservableProperty]
    private bool _capesBusy;

    [ObservableProperty]
    private string? _capeStatus;

    [RelayCommand]
    private async Task EquipCape(CapeItemViewModel? cape)
    {
        // An already active cape sends no request.
        if (cape is null || _account is null || cape.IsActive)
        {
            return;
        }
        // The lambda receives the account captured in MutateCapesAsync, not a fresh read of
        // _account.
        await MutateCapesAsync(account => _profile.ShowCapeAsync(account, cape.CapeId));
    }

    [RelayCommand]
    private async Task HideCape()
    {
        // Hiding is skipped when no cape is marked active.
        if (_account is null || !AnyCapeEquipped)
        {
            return;
        }
        await MutateCapesAsync(account => _profile.HideCapeAsync(account));
    }

    private async Task MutateCapesAsync(Func<Account, Task<MinecraftProfile>> mutation)
    {
        // Both callers return early when _account is null, so it is non-null here.
        var account = _account!;
        CapesBusy = true;
        CapeStatus = null;
        try
        {
            var profile = await mutation(account);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            // Rebuilds the cape list from the returned profile, so the active mark follows the
            // server.
            ApplyProfile(profile);
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                CapeStatus = _loc[ex.ReasonKey];
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                CapeStatus = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            if (ReferenceEquals(_account, account))
            {
                CapesBusy = false;
            }
        }
    }

    // ── Identity card ───────────────────────────────────────────────────────

    private static readonly Regex ValidName = new("^[A-Za-z0-9_]{3,16}$", RegexOptions.Compiled);

    /// <summary>
    /// Each edit re-evaluates both commands; ValidName accepts 3 to 16 ASCII letters, digits or
    /// underscores, e.g. "Steve_01" passes while "ab" and "Ünder" fail.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckNameCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
    private string _newName = string.Empty;

    [ObservableProperty]
    private string? _nameCheckText;

    [ObservableProperty]
    private bool _nameAvailable;

    [ObservableProperty]
    private bool _nameBusy;

    /// <summary>The renamable footnote under the row: cooldown date or "can rename now".</summary>
    [ObservableProperty]
    private string? _renameEligibilityText;

    /// <summary>
    /// True until the name-change info arrives, so Rename depends only on availability until then.
    /// </summary>
    [ObservableProperty]
    private bool _renameAllowed = true;

    private async Task LoadNameChangeInfoAsync(Account account)
    {
        try
        {
            var info = await _services.GetNameChangeInfoAsync(account);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            RenameAllowed = info.NameChangeAllowed;
            // Example: not allowed with no NextChangeAllowedAt inserts "—" into the NextRename
            // text.
            RenameEligibilityText = info.NameChangeAllowed
                ? _loc["McProfile.Name.CanRenameNow"]
                : string.Format(_loc["McProfile.Name.NextRename"],
                    info.NextChangeAllowedAt?.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture) ?? "—");
            // RenameAllowed has no command notification of its own, so Rename is re-evaluated
            // here.
            RenameCommand.NotifyCanExecuteChanged();
        }
        catch
        {
            if (ReferenceEquals(_account, account))
            {
                // On failure the footnote is hidden, and RenameAllowed keeps its previous value.
                RenameEligibilityText = null;
            }
        }
    }

    partial void OnNewNameChanged(string value)
    {
        // Any edit invalidates an earlier availability result, so Rename needs a fresh check.
        NameAvailable = false;
        // An empty box shows no error; only a non-empty invalid name does.
        NameCheckText = value.Length == 0 || ValidName.IsMatch(value)
            ? null
            : _loc["Profile.Name.Error.Invalid"];
        RenameCommand.NotifyCanExecuteChanged();
    }

    private bool CanCheckName() => ValidName.IsMatch(NewName) && !NameBusy;

    [RelayCommand(CanExecute = nameof(CanCheckName))]
    private async Task CheckName()
    {
        if (_account is null)
        {
            return;
        }
        var account = _account;
        // Captured so the answer can be matched to the text that was actually checked.
        var name = NewName;
        NameBusy = true;
        try
        {
            var availability = await _services.CheckNameAvailabilityAsync(account, name);
            // Example: "Alex_1" is checked, the user types "Alex_12" before the reply, and the
            // stale answer is discarded.
            if (!ReferenceEquals(_account, account) || name != NewName)
            {
                return;
            }
            // Any result other than Available or Taken shows NotAllowed text.
            NameAvailable = availability == NameAvailability.Available;
            NameCheckText = availability switch
            {
                NameAvailability.Available => string.Format(_loc["McProfile.Name.Available"], name),
                NameAvailability.Taken => string.Format(_loc["McProfile.Name.Taken"], name),
                _ => _loc["McProfile.Name.NotAllowed"],
            };
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                NameCheckText = _loc[ex.ReasonKey];
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                NameCheckText = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            // Cleared whatever account is loaded, then Rename is re-evaluated against the new
            // NameAvailable.
            NameBusy = false;
            RenameCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Requires a successful check, an allowed rename, no request in flight and a still-valid name.
    /// </summary>
    private bool CanRename() => NameAvailable && RenameAllowed && !NameBusy && ValidName.IsMatch(NewName);

    [RelayCommand(CanExecute = nameof(CanRename))]
    private async Task Rename()
    {
        if (_account is null)
        {
            return;
        }
        var account = _account;
        var name = NewName;
        // The confirmation shows both the current username and the new name.
        if (!_dialogs.Confirm(
                string.Format(_loc["McProfile.Name.RenameConfirm"], account.Username, name),
                _loc["McProfile.Title"]))
        {
            return;
        }

        NameBusy = true;
        try
        {
            var profile = await _profile.ChangeNameAsync(account, name);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            ApplyProfile(profile);
            NameAvailable = false;
            // Clearing NewName runs OnNewNameChanged, which nulls NameCheckText, so the done
            // message must be set afterwards.
            NewName = string.Empty;
            NameCheckText = string.Format(_loc["McProfile.Name.RenameDone"], profile.Name);
            // Reloads eligibility so the footnote shows the cooldown that follows the rename.
            TaskExtensions.SafeFireAndForget(LoadNameChangeInfoAsync(account), nameof(LoadNameChangeInfoAsync));
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                NameCheckText = _loc[ex.ReasonKey];
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                NameCheckText = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            NameBusy = false;
            RenameCommand.NotifyCanExecuteChanged();
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckRedeemCodeCommand))]
    private string _redeemCode = string.Empty;

    [ObservableProperty]
    private string? _redeemStatus;

    [ObservableProperty]
    private bool _redeemBusy;

    [ObservableProperty]
    private bool _redeemCodeValid;

    /// <summary>
    /// Any edit drops the validity of an earlier check.
    /// </summary>
    partial void OnRedeemCodeChanged(string value) => RedeemCodeValid = false;

    /// <summary>
    /// Example: "  AB12 " trims to four characters and can be checked; "AB1" cannot.
    /// </summary>
    private bool CanCheckRedeemCode() => RedeemCode.Trim().Length >= 4 && !RedeemBusy;

    [RelayCommand(CanExecute = nameof(CanCheckRedeemCode))]
    private async Task CheckRedeemCode()
    {
        if (_account is null)
        {
            return;
        }
        var account = _account;
        // The trimmed code is what gets checked.
        var token = RedeemCode.Trim();
        RedeemBusy = true;
        RedeemStatus = null;
        try
        {
            var result = await _services.CheckGiftCodeAsync(account, token);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            RedeemCodeValid = result.IsValid;
            // A valid code with no product name uses the UnknownProduct text.
            RedeemStatus = result.IsValid
                ? string.Format(_loc["McProfile.Redeem.Valid"], result.ProductName ?? _loc["McProfile.Redeem.UnknownProduct"])
                : _loc["McProfile.Redeem.Invalid"];
        }
        catch (MinecraftServicesException ex)
        {
            if (ReferenceEquals(_account, account))
            {
                RedeemStatus = _loc[ex.ReasonKey];
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(_account, account))
            {
                RedeemStatus = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            if (ReferenceEquals(_account, account))
            {
                RedeemBusy = false;
            }
        }
    }

    [RelayCommand]
    private void OpenRedeemSite()
    {
        // The code is copied first so it can be pasted on the redeem site.
        var code = RedeemCode.Trim();
        if (code.Length > 0)
        {
            try
            {
                _copyToClipboard(code);
            }
            catch
            {
                // A clipboard hiccup never blocks opening the site.
            }
        }
        try
        {
            // A failure to open the browser is reported through RedeemStatus rather than thrown.
            _openUrl("https://www.minecraft.net/redeem");
        }
        catch
        {
            RedeemStatus = _loc["McProfile.Redeem.BrowserFailed"];
        }
    }

    [RelayCommand]
    private async Task RecheckOwnership()
    {
        if (_account is null)
        {
            return;
        }
        var account = _account;
        RedeemBusy = true;
        try
        {
            // force: true asks the service to check again instead of reusing an earlier result.
            var ownership = await _services.CheckOwnershipAsync(account, force: true);
            if (!ReferenceEquals(_account, account))
            {
                return;
            }
            if (ownership.OwnsJava)
            {
                // Raised before ApplyOwnership so the pill's transition starts as the licensed
                // state appears.
                OwnershipCelebration = true;
                ApplyOwnership(ownership);
                RedeemStatus = _loc["McProfile.Redeem.NowOwned"];
                RedeemCodeValid = false;
                // Clearing the code also runs OnRedeemCodeChanged, which keeps RedeemCodeValid
                // false.
                RedeemCode = string.Empty;
            }
            else
            {
                // The license pill is left untouched when the game is still not owned.
                RedeemStatus = _loc["McProfile.Redeem.StillNotOwned"];
            }
        }
        catch
        {
            if (ReferenceEquals(_account, account))
            {
                RedeemStatus = _loc["McApi.Error.Generic"];
            }
        }
        finally
        {
            if (ReferenceEquals(_account, account))
            {
                RedeemBusy = false;
            }
        }
    }
}
