using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Controls;
using Launcher.App.Services;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Localization;
using Launcher.Core.MinecraftServices;

namespace Launcher.App.ViewModels;

/// <summary>
/// One account, presented as a profile page: the header (skin,
/// account ID) is shared by every account type, and each section
/// shows where it applies — Minecraft data for a Microsoft account,
/// friends and play activity for an account with a PellaTia
/// identity, activation and security for offline profiles. The view
/// model is built once and loaded per navigation.
/// </summary>
public sealed partial class AccountProfileViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly IDialogService _dialogs;
    private readonly ILocalizationService _loc;
    private readonly IPlayerSkinResolver _skins;
    private readonly ISkinService _skinService;
    private readonly INavigationService _navigation;
    private readonly IMicrosoftAuthService _microsoftAuth;
    private readonly IOwnPresence _ownPresence;
    private readonly IMinecraftServicesClient _mcServices;
    private readonly ISmpQuickJoinService _quickJoin;
    private readonly Action<string> _copyToClipboard;
    private readonly Action<string> _openUrl;
    private readonly Func<string, Task<MojangNameStatus>> _nameCheck;
    private Account? _account;
    private readonly IPellaTiaApiClient _api;
    private readonly Launcher.Core.Security.ITokenStore _tokens;
    /// <summary>_activityUuid is the uuid the last activity fetch ran
    /// for — only a uuid change is worth a refetch. _wasInGame lets
    /// OwnPresence's Changed detect a session end. _activityEpoch
    /// voids a fetch the user moved off the profile during.</summary>
    private string? _activityUuid;
    private bool _wasInGame;
    private int _activityEpoch;
    private readonly IOfflineProfileService _offlineProfiles;

    public AccountProfileViewModel(
        IAccountStore accounts,
        IDialogService dialogs,
        ILocalizationService loc,
        IPlayerSkinResolver skins,
        ISkinService skinService,
        INavigationService navigation,
        IMicrosoftAuthService microsoftAuth,
        IPellaTiaApiClient api,
        Launcher.Core.Security.ITokenStore tokens,
        IOwnPresence ownPresence,
        IMinecraftServicesClient mcServices,
        IOfflineProfileService offlineProfiles,
        MinecraftProfileViewModel minecraft,
        ISmpQuickJoinService quickJoin,
        Action<string>? copyToClipboard = null,
        Action<string>? openUrl = null,
        Func<string, Task<MojangNameStatus>>? nameCheck = null)
    {
        _accounts = accounts;
        _dialogs = dialogs;
        _loc = loc;
        _skins = skins;
        _skinService = skinService;
        _navigation = navigation;
        _microsoftAuth = microsoftAuth;
        _api = api;
        _tokens = tokens;
        _offlineProfiles = offlineProfiles;
        _ownPresence = ownPresence;
        _mcServices = mcServices;
        _quickJoin = quickJoin;
        _openUrl = openUrl ?? (url =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            }));
        _nameCheck = nameCheck ?? (name =>
            Launcher.Core.MinecraftServices.MojangNameCheck.CheckAsync(name));
        Minecraft = minecraft;
        _copyToClipboard = copyToClipboard ?? (text => System.Windows.Clipboard.SetDataObject(text, false));
        // The badges depend on Minecraft's ownership state, which loads separately from the
        // account, so they are re-raised when it arrives.
        Minecraft.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MinecraftProfileViewModel.OwnsJava)
                or nameof(MinecraftProfileViewModel.HasOwnership))
            {
                RaiseBadgeState();
            }
        };
        // Account mutations re-read the account so the page reflects
        // what the store decided, and refetch the activity when the
        // account's uuid changed.
        _accounts.Changed += (_, _) =>
        {
            Reload();
            MaybeRefetchActivity();
        };
        // A new skin re-renders the header avatars.
        _skinService.SkinChanged += (_, _) =>
            TaskExtensions.SafeFireAndForget(LoadAvatarAsync(), nameof(LoadAvatarAsync));
        // The type label must update when the language switches
        // during the session.
        _loc.CultureChanged += (_, _) => OnPropertyChanged(nameof(TypeLabel));
        // Own-account in-game state drives the where-block; a session
        // that just ended re-fetches the activity.
        _wasInGame = _ownPresence.IsInGame;
        _ownPresence.Changed += (_, _) => OnOwnPresenceChanged();
        // The timer ticks every 60 s for the lifetime of this view model and only recomposes while
        // in game, which keeps the "since" duration on the Now line moving.
        var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        clock.Tick += (_, _) =>
        {
            if (_ownPresence.IsInGame) RecomposeWhere();
        };
        clock.Start();
    }

    /// <summary>
    /// The view model the Minecraft sections are bound to. Loaded
    /// together with the account (Microsoft only).
    /// </summary>
    public MinecraftProfileViewModel Minecraft { get; }

    /// <summary>Loads an account into the page.</summary>
    public void Load(Account account)
    {
        _account = account;
        // Only an account with a PellaTia identity has activity.
        CanHaveActivity = !string.IsNullOrEmpty(account.PellaTiaAccountId);
        // The where-block activity context is per account too — a
        // stale "Last played" line from the previous profile must not
        // show while this one's fetch is in flight.
        _lastSessionServer = null;
        _lastSessionEndedAt = null;
        _totalPlaySec = 0;
        _totalServerCount = 0;
        MigrationStatusText = null;
        MigrationBusy = false;
        OfflineSkinStatus = null;
        LicensePanelOpen = false;
        RecomposeWhere();
        RefreshMigrationCandidates();
        ResetActivation();
        // The offline sections start from a clean state and then load
        // for a non-Microsoft account.
        ResetOfflineSections();
        LoadOfflineSections();
        // Reload re-reads the store copy of the account, so the header notifications and the
        // store's current values win over the instance passed in.
        Reload();
        TaskExtensions.SafeFireAndForget(LoadAvatarAsync(), nameof(LoadAvatarAsync));
        TaskExtensions.SafeFireAndForget(LoadGamertagAsync(), nameof(LoadGamertagAsync));
        TaskExtensions.SafeFireAndForget(LoadFriendsCountAsync(), nameof(LoadFriendsCountAsync));
        TaskExtensions.SafeFireAndForget(LoadActivityAsync(), nameof(LoadActivityAsync));
        // The Minecraft view model only loads for a Microsoft account and keeps whatever it held
        // otherwise; the badges read it only through IsMicrosoft.
        if (account.AccountType == AccountType.Microsoft)
        {
            Minecraft.Load(account);
        }
    }

    /// <summary>Store writes keep the loaded profile in sync by
    /// re-reading it, so the view model never holds a snapshot the
    /// store disagrees with.</summary>
    private void Reload()
    {
        if (_account is null)
        {
            return;
        }
        // An account no longer in the store keeps the last snapshot rather than going null, so the
        // page stays bound after a removal in another view.
        _account = _accounts.GetAll().FirstOrDefault(a => a.Id == _account.Id) ?? _account;
        // The header reads Username, IsDefault, TypeLabel and the
        // UUID off the account snapshot — refresh them here
        // (same-value notifications cost nothing)
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(IsDefault));
        OnPropertyChanged(nameof(CanMakeActive));
        OnPropertyChanged(nameof(AccountId));
        OnPropertyChanged(nameof(IsMicrosoft));
        OnPropertyChanged(nameof(ShowGamertagChip));
        OnPropertyChanged(nameof(ShowGamertagSetting));
        RaiseBadgeState();
    }

    /// <summary>True for a Microsoft account.</summary>
    public bool IsMicrosoft => _account?.AccountType == AccountType.Microsoft;

    /// <summary>Owned and Locked are the two licence states of a
    /// Microsoft profile; any other profile shows as locked.</summary>
    public bool BadgeOwned => IsMicrosoft && Minecraft.OwnsJava;

    /// <summary>
    /// A Microsoft profile whose ownership is not yet known shows neither badge: Locked needs
    /// HasOwnership true with no Java.
    /// </summary>
    public bool BadgeLocked => !IsMicrosoft || (Minecraft.HasOwnership && !Minecraft.OwnsJava);

    [RelayCommand]
    private void ToggleLicensePanel()
    {
        LicensePanelOpen = !LicensePanelOpen;
    }

    [RelayCommand]
    private void GoToPellaTia() => _navigation.NavigateTo<PellaTiaViewModel>();

    /// <summary>Whether this profile has a place to redeem or link a
    /// licence: a Microsoft profile, or an offline profile showing
    /// its offline sections.</summary>
    public bool CanJumpToRedeem => IsMicrosoft || ShowOfflineSections;

    private void RaiseBadgeState()
    {
        OnPropertyChanged(nameof(BadgeOwned));
        OnPropertyChanged(nameof(BadgeLocked));
        OnPropertyChanged(nameof(CanJumpToRedeem));
    }

    public string Username => _account?.Username ?? string.Empty;

    public string TypeLabel => _account?.AccountType switch
    {
        AccountType.Microsoft => _loc["Login.Type.Microsoft"],
        AccountType.PellaTia => _loc["Login.Type.PellaTia"],
        _ => _loc["Login.Type.Offline"],
    };

    public bool IsDefault => _account?.IsDefault ?? false;

    /// <summary>A non-default profile can become active; the default
    /// one already is.</summary>
    public bool CanMakeActive => _account is not null && !_account.IsDefault;

    public string AccountId => _account?.Uuid ?? string.Empty;

    [ObservableProperty] private bool _licensePanelOpen;
    [ObservableProperty] private bool _idCopied;
    [ObservableProperty] private ImageSource? _headAvatar;
    [ObservableProperty] private ImageSource? _bodyAvatar;
    [ObservableProperty] private string? _offlineSkinStatus;

    [RelayCommand]
    private async Task CopyAccountId()
    {
        if (_account is null || _account.Uuid.Length == 0)
        {
            return;
        }
        _copyToClipboard(_account.Uuid);
        IdCopied = true;
        // The copied flag resets after 1.5 s; a second click within that window starts another
        // delay, and the first one clears the flag early.
        await Task.Delay(1500);
        IdCopied = false;
    }

    private async Task LoadAvatarAsync()
    {
        if (_account is null)
        {
            return;
        }
        // The account is captured before the awaits; comparing by reference afterwards drops
        // results for a page that has been reloaded, even for the same account id, since Reload
        // swaps in a new instance.
        var acct = _account;
        var url = await _skins.ResolveSkinUrlAsync(acct);
        var head = await SkinAvatar.LoadHeadAsync(url, acct.Username);
        var body = await SkinAvatar.LoadBodyAsync(url, acct.Username);
        // The account may have changed while this ran — bail quietly
        if (_account != acct)
        {
            return;
        }
        HeadAvatar = head;
        BodyAvatar = body;
    }

    [RelayCommand]
    private async Task SetOfflineSkin()
    {
        if (_account is null)
        {
            return;
        }
        var path = _dialogs.PickFile(_loc["Login.SetSkin.Pick"],
            "Minecraft skin (*.png)|*.png");
        if (path is null)
        {
            return;
        }
        await ApplyOfflineSkinFileAsync(path);
    }

    /// <summary>
    /// The local-file skin apply the browse button and a dropped
    /// skin.png share — the .png filter, the non-Microsoft gate, and
    /// the account guard behind them, once.
    /// </summary>
    public async Task ApplyOfflineSkinFileAsync(string path)
    {
        var account = _account;
        // Microsoft accounts are rejected here as well as in the view, because a dropped file
        // reaches this method without the browse button's gating.
        if (account is null || account.AccountType == AccountType.Microsoft)
        {
            return;
        }
        // The extension test ignores case, so "SKIN.PNG" passes; the content of the file is not
        // checked here.
        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            OfflineSkinStatus = _loc["McProfile.Skin.Drop.OnlyPng"];
            return;
        }
        try
        {
            // A false result still shows a status, the avatar-only message, rather than an error.
            var applied = await _skinService.ApplyAsync(account, path, "classic");
            if (_account != account)
            {
                return;
            }
            OfflineSkinStatus = _loc[applied
                ? "Login.SetSkin.Done"
                : "Login.SetSkin.AvatarOnly"];
        }
        catch (Exception ex)
        {
            if (_account == account)
            {
                OfflineSkinStatus = ex.Message;
            }
        }
    }

    /// <summary>
    /// The gamertag chip shows when a gamertag is known and the
    /// account doesn't hide it.
    /// </summary>
    public bool ShowGamertagChip => !string.IsNullOrEmpty(Gamertag)
        && !(_account?.HideGamertag ?? false);

    /// <summary>Off hides the gamertag; the setting is stored on the
    /// account.</summary>
    public bool ShowGamertagSetting
    {
        get => !(_account?.HideGamertag ?? false);
        set
        {
            if (_account is null)
            {
                return;
            }
            // The store is told to hide, the inverse of the shown value; the getter reads the
            // account snapshot, which the store's Changed event refreshes through Reload.
            _accounts.SetHideGamertag(_account.Id, !value);
            OnPropertyChanged(nameof(ShowGamertagSetting));
            OnPropertyChanged(nameof(ShowGamertagChip));
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowGamertagChip))]
    private string? _gamertag;
    [ObservableProperty] private bool _gamertagCopied;

    [RelayCommand]
    private async Task CopyGamertag()
    {
        if (string.IsNullOrEmpty(Gamertag))
        {
            return;
        }
        _copyToClipboard(Gamertag);
        GamertagCopied = true;
        await Task.Delay(1500);
        GamertagCopied = false;
    }

    private async Task LoadGamertagAsync()
    {
        // The gamertag clears before the type check, so a non-Microsoft account never shows the
        // previous account's gamertag chip.
        Gamertag = null;
        if (_account is null || _account.AccountType != AccountType.Microsoft)
        {
            return;
        }
        var acct = _account;
        try
        {
            var ctx = await _microsoftAuth.GetXboxSocialContextAsync(acct.Id);
            if (_account == acct)
            {
                Gamertag = ctx?.Gamertag;
            }
        }
        catch
        {
        }
    }

    [ObservableProperty] private string? _friendsCountText;

    [RelayCommand]
    private void GoToFriends() => _navigation.NavigateTo<FriendsViewModel>();

    private async Task LoadFriendsCountAsync()
    {
        // Cleared up front, so an account without an identity or token hides the friends count
        // instead of showing the previous one.
        FriendsCountText = null;
        var acct = _account;
        if (acct is null)
        {
            return;
        }
        var id = acct.PellaTiaAccountId;
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        var jwt = _tokens.GetPellaTiaToken(id);
        if (jwt is null)
        {
            return;
        }
        try
        {
            var list = (await _api.GetFriendsAsync(jwt))?.Friends;
            if (list is not null && _account == acct)
            {
                // The count is formatted with the current culture's group separator, for example
                // 1234 becomes "1,234" in en-US.
                FriendsCountText = list.Count.ToString("N0");
            }
        }
        catch
        {
            // Best-effort — the counts row hides until this lands
        }
    }

    [ObservableProperty] private string? _weekHoursText;
    [ObservableProperty] private string? _weekSessionsText;
    [ObservableProperty] private string? _weekDeltaText;
    /// <summary>Direction of the vs-last-week delta: up or down.</summary>
    [ObservableProperty] private bool _weekDeltaUp = true;
    [ObservableProperty] private string? _monthTotalText;
    [ObservableProperty] private string? _monthTooltip;

    /// <summary>The month's day cells the activity section renders —
    /// rebuilt per fetch.</summary>
    public ObservableCollection<CalendarCell> CalendarCells { get; } = [];
    /// <summary>Localized weekday headers, loaded per fetch like the
    /// cells.</summary>
    public ObservableCollection<string> CalendarDayHeaders { get; } = [];

    [ObservableProperty] private string? _calendarMonthLabel;

    /// <summary>True when the account has a PellaTia identity and
    /// so can show activity.</summary>
    [ObservableProperty] private bool _canHaveActivity;

    /// <summary>The server the last session ran on and when it ended,
    /// plus the play totals — the where-block's lines are composed
    /// from these. Cleared with every load.</summary>
    private string? _lastSessionServer;
    private long? _lastSessionEndedAt;
    private long _totalPlaySec;
    private int _totalServerCount;
    [ObservableProperty] private ProfileSessionRow? _lastSession;
    [ObservableProperty] private bool _canReplay;

    partial void OnLastSessionChanged(ProfileSessionRow? value) => OnPropertyChanged(nameof(HasActivity));

    /// <summary>Joins again through the quick-join service.</summary>
    [RelayCommand]
    private Task Replay() => _quickJoin.JoinAsync();

    /// <summary>A fetch that found no uuid at load time must also run
    /// when a later store change gives the account one.</summary>
    private void MaybeRefetchActivity()
    {
        var acct = _account;
        if (acct is null)
        {
            return;
        }
        // The comparison ignores case, so a uuid that only changes case in the store does not
        // cause a refetch.
        var uuid = string.IsNullOrEmpty(acct.LinkedMcUuid) ? acct.Uuid : acct.LinkedMcUuid;
        if (!string.IsNullOrEmpty(uuid)
            && !string.Equals(uuid, _activityUuid, StringComparison.OrdinalIgnoreCase))
        {
            TaskExtensions.SafeFireAndForget(LoadActivityAsync(), nameof(LoadActivityAsync));
        }
    }

    private void OnOwnPresenceChanged()
    {
        RecomposeWhere();
        var inGame = _ownPresence.IsInGame;
        // Only the in-game to not-in-game edge triggers the burst; _wasInGame is updated after the
        // check so the next change compares against this one.
        if (_wasInGame && !inGame)
        {
            // A single fetch right at game exit can land before the
            // backend has recorded the session, so fetch again a
            // little later.
            TaskExtensions.SafeFireAndForget(ActivityRefetchBurstAsync(), nameof(ActivityRefetchBurstAsync));
        }
        _wasInGame = inGame;
    }

    private async Task ActivityRefetchBurstAsync()
    {
        await LoadActivityAsync();
        // The second fetch 20 s later catches a session the backend recorded late; both fetches go
        // through the epoch guard, so navigating away in between voids them.
        await Task.Delay(TimeSpan.FromSeconds(20));
        await LoadActivityAsync();
    }

    private async Task LoadActivityAsync()
    {
        // Void any in-flight fetch: a slow fetch that finishes after
        // the user navigated off must not write into the next
        // account's page.
        var epoch = ++_activityEpoch;
        // The rows clear before the guards, so an account without an identity, a token or a uuid
        // shows an empty activity section rather than the previous account's.
        LastSession = null;
        CanReplay = false;
        WeekHoursText = null;
        WeekSessionsText = null;
        WeekDeltaText = null;
        MonthTotalText = null;
        MonthTooltip = null;
        CalendarCells.Clear();
        ServerTotals.Clear();
        OnPropertyChanged(nameof(HasServerTotals));

        var acct = _account;
        if (acct is null)
        {
            return;
        }
        var id = acct.PellaTiaAccountId;
        if (string.IsNullOrEmpty(id))
        {
            return;
        }
        var jwt = _tokens.GetPellaTiaToken(id);
        if (jwt is null)
        {
            return;
        }
        // A linked Minecraft uuid takes precedence over the account's own uuid;
        // MaybeRefetchActivity picks the uuid the same way, and the two must stay in step or every
        // store change would refetch.
        var uuid = string.IsNullOrEmpty(acct.LinkedMcUuid) ? acct.Uuid : acct.LinkedMcUuid;
        if (string.IsNullOrEmpty(uuid))
        {
            return;
        }
        // Recorded before the request, so a store change arriving while this fetch is in flight
        // does not start a second fetch for the same uuid.
        _activityUuid = uuid;
        try
        {
            // 120 is passed through to the profile request as is.
            var report = await _api.GetPlayerProfileAsync(jwt, uuid, 120);
            if (report is null || _account != acct || epoch != _activityEpoch)
            {
                return;
            }
            var sessions = report.RecentSessions;
            LastSession = ProfileActivityFormat.SessionRows(sessions, _loc).FirstOrDefault();
            // most recent session, open or not (RecentSessions is
            // newest-first) — the launch card replays the last stint
            var first = sessions?.FirstOrDefault();
            // a finished PellaTia stint can be replayed
            CanReplay = first is not null && !first.Open
                && string.Equals(first.Kind, "pellatia", StringComparison.OrdinalIgnoreCase);
            var now = DateTimeOffset.Now;
            var week = SessionActivitySummary.Week(sessions, now);
            WeekHoursText = ProfileActivityFormat.FormatDuration(week.ThisWeekSec, _loc);
            WeekSessionsText = string.Format(_loc["Profile.Week.Sessions"], week.ThisWeekSessions);
            WeekDeltaUp = week.DeltaUp;
            // A zero delta shows no delta line at all; WeekDeltaUp is still written, so the arrow
            // direction must be read together with a non-null text.
            WeekDeltaText = week.DeltaSec <= 0
                ? null
                : string.Format(_loc[week.DeltaUp ? "Profile.Week.DeltaUp" : "Profile.Week.DeltaDown"],
                    ProfileActivityFormat.FormatDuration(week.DeltaSec, _loc));
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            // The month label follows the current UI culture, while the type label and texts
            // follow the localization service; both change together only if the culture switch
            // updates both.
            CalendarMonthLabel = now.ToString("MMMM", culture).ToUpperInvariant();
            CalendarDayHeaders.Clear();
            // The day headers come from one localized string split on '|', so the translation must
            // keep the same number of entries the calendar cells expect per week.
            foreach (var day in _loc["Profile.Cal.Days"].Split('|'))
            {
                CalendarDayHeaders.Add(day);
            }
            foreach (var cell in SessionActivitySummary.MonthCalendar(sessions, _loc, now))
            {
                CalendarCells.Add(cell);
            }
            var month = SessionActivitySummary.Month(sessions, _loc, now);
            MonthTotalText = month.TotalSec <= 0
                ? null
                : ProfileActivityFormat.FormatDuration(month.TotalSec, _loc);
            MonthTooltip = month.Tooltip;
            // Totals sum every server row the report returns; with no server list the total is 0
            // and the totals line hides.
            var totalSec = report.Servers?.Sum(s => s.TotalSec) ?? 0;
            foreach (var server in ProfileActivityFormat.ServerRows(report.Servers, _loc))
            {
                ServerTotals.Add(server);
            }
            OnPropertyChanged(nameof(HasServerTotals));
            // The where-block's last-played line and totals line come
            // from the most recent session and the server totals.
            if (first is not null)
            {
                _lastSessionServer = first.ServerName ?? first.Server;
                _lastSessionEndedAt = first.EndedAt;
            }
            _totalPlaySec = totalSec;
            _totalServerCount = ServerTotals.Count;
            RecomposeWhere();
        }
        catch
        {
            // Best-effort: the activity rows hide until a fetch lands
        }
    }

    public ObservableCollection<ProfileServerRow> ServerTotals { get; } = [];
    public bool HasServerTotals => ServerTotals.Count > 0;
    public bool HasActivity => LastSession != null;

    /// <summary>Re-composes the where-block after a store or presence
    /// change — the default account being in game is the condition
    /// the Now line needs; same-value writes stay silent
    /// (ObservableProperty), so this is safe to call on every tick.
    /// </summary>
    private void RecomposeWhere()
    {
        string? now = null;
        // Own-account in-game state only applies to the default
        // account
        if ((_account?.IsDefault ?? false) && _ownPresence.IsInGame)
        {
            // An empty server address shows the generic playing label; a known address shows its
            // display name from the policy, otherwise the raw address.
            now = string.Format(_loc["Profile.Where.Now"], ServerLabel(_ownPresence.ServerAddress));
            if (_ownPresence.Since is { } since)
            {
                // Elapsed seconds are truncated toward zero; a Since value in the future gives a
                // negative number.
                var elapsed = (long)(DateTimeOffset.UtcNow - since).TotalSeconds;
                now += " · " + string.Format(
                    _loc["Profile.Where.Since"], ProfileActivityFormat.FormatDuration(elapsed, _loc));
            }
        }
        WhereNowText = now;
        // The last-played line shows only while the Now line is absent, so the block never shows
        // current and last servers together.
        WhereLastText = now is null && _lastSessionServer is not null
            ? string.Format(
                _loc["Profile.Where.Last"],
                PresenceFormatting.AgoText(_lastSessionEndedAt, _loc, DateTimeOffset.UtcNow),
                _lastSessionServer)
            : null;
        WhereTotalsText = _totalPlaySec > 0
            ? string.Format(
                _loc["Profile.Where.Totals"],
                ProfileActivityFormat.FormatDuration(_totalPlaySec, _loc),
                _totalServerCount)
            : null;
        OnPropertyChanged(nameof(HasWhereBlock));
    }

    /// <summary>The where-block's lines: where the default account
    /// plays now, where it last played, and the play totals.</summary>
    [ObservableProperty] private string? _whereNowText;
    [ObservableProperty] private string? _whereLastText;
    [ObservableProperty] private string? _whereTotalsText;
    /// <summary>True when any line shows: the block has content.
    /// Raised by RecomposeWhere.</summary>
    public bool HasWhereBlock => WhereNowText != null || WhereLastText != null || WhereTotalsText != null;

    private string ServerLabel(string? address)
        => string.IsNullOrEmpty(address)
            ? _loc["Friends.Activity.Playing"]
            : Launcher.Core.Minecraft.PellaTiaServerPolicy.DisplayName(address) ?? address!;

    /// <summary>Progress migration: a Microsoft profile with a
    /// PellaTia identity can inherit the progress of another of
    /// this launcher's non-Microsoft accounts that is signed in to
    /// PellaTia. The request goes through the backend; the status
    /// line follows the migration status through a poll.</summary>
    public ObservableCollection<Account> MigrationCandidates { get; } = [];
    public bool HasMigrationCandidates => MigrationCandidates.Count > 0;
    public bool ShowMigration => IsMicrosoft && (HasMigrationCandidates || MigrationStatusText != null);

    /// <summary>Rebuilds the candidates from the account store and
    /// the stored PellaTia tokens.</summary>
    private void RefreshMigrationCandidates()
    {
        MigrationCandidates.Clear();
        SelectedMigrationCandidate = null;
        // Only a Microsoft profile with a non-empty PellaTia identity gets candidates; anything
        // else leaves the list empty and skips the status check.
        if (_account is { AccountType: AccountType.Microsoft, PellaTiaAccountId: { Length: > 0 } })
        {
            var mine = _account;
            foreach (var other in _accounts.GetAll())
            {
                // Candidates are the other non-Microsoft accounts
                // signed in to PellaTia
                if (other.Id != mine.Id &&
                    other.AccountType != AccountType.Microsoft &&
                    !string.IsNullOrEmpty(other.PellaTiaAccountId) &&
                    _tokens.GetPellaTiaToken(other.PellaTiaAccountId) != null)
                {
                    MigrationCandidates.Add(other);
                }
            }
            SelectedMigrationCandidate = MigrationCandidates.FirstOrDefault();
        }
        OnPropertyChanged(nameof(HasMigrationCandidates));
        OnPropertyChanged(nameof(ShowMigration));
        // The status check runs only when there are candidates, so a profile that already migrated
        // and has no candidates left shows no status line on load.
        if (MigrationCandidates.Count > 0)
        {
            TaskExtensions.SafeFireAndForget(CheckMigrationStatusAsync(), nameof(CheckMigrationStatusAsync));
        }
    }

    [RelayCommand]
    private async Task MigrateProgress()
    {
        var account = _account;
        var source = SelectedMigrationCandidate;
        if (account is null || source is null || MigrationBusy)
        {
            return;
        }
        // Both the target's and the source's tokens must be present; either missing stops before
        // the confirmation dialog.
        var newJwt = string.IsNullOrEmpty(account.PellaTiaAccountId)
            ? null
            : _tokens.GetPellaTiaToken(account.PellaTiaAccountId);
        var oldJwt = string.IsNullOrEmpty(source.PellaTiaAccountId)
            ? null
            : _tokens.GetPellaTiaToken(source.PellaTiaAccountId);
        if (newJwt is null || oldJwt is null)
        {
            MigrationStatusText = _loc["Profile.Migration.NoTokens"];
            OnPropertyChanged(nameof(ShowMigration));
            return;
        }
        if (!_dialogs.Confirm(
            string.Format(_loc["Profile.Migration.Confirm"], source.Username, account.Username),
            _loc["Profile.Migration.Heading"]))
        {
            return;
        }
        MigrationBusy = true;
        MigrationStatusText = _loc["Profile.Migration.Queued"];
        OnPropertyChanged(nameof(ShowMigration));
        try
        {
            await _api.RequestPremiumMigrationAsync(newJwt, oldJwt);
            // The poll is not awaited, so MigrationBusy stays true from here until the poll's
            // finally clears it.
            TaskExtensions.SafeFireAndForget(PollMigrationAsync(account), nameof(PollMigrationAsync));
        }
        catch (PellaTiaApiException ex)
        {
            // Busy clears on failure because no poll was started to clear it.
            MigrationBusy = false;
            // The body is the server's own message
            MigrationStatusText = ex.Body ?? _loc["Profile.Migration.Failed"];
        }
        catch
        {
            MigrationBusy = false;
            MigrationStatusText = _loc["Profile.Migration.Failed"];
        }
    }

    /// <summary>After a queued request the status is polled through
    /// the account's PellaTia token until it is terminal. Ten
    /// tries, 15 s apart.</summary>
    private async Task PollMigrationAsync(Account account)
    {
        try
        {
            // At most 10 polls 15 s apart, about 150 s in all, before the still-running message
            // replaces the status.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(15));
                if (_account != account)
                {
                    return;
                }
                var jwt = string.IsNullOrEmpty(account.PellaTiaAccountId)
                    ? null
                    : _tokens.GetPellaTiaToken(account.PellaTiaAccountId);
                if (jwt is null)
                {
                    return;
                }
                PremiumMigrationInfo? info = null;
                try
                {
                    info = await _api.GetPremiumMigrationStatusAsync(jwt);
                }
                catch
                {
                    // a transient fetch miss — the next tick retries
                }
                // A null status or a switched account just uses up an attempt; only a terminal
                // status ends the loop early.
                if (info is not null && _account == account)
                {
                    if (ApplyMigrationInfo(info))
                    {
                        return;
                    }
                }
            }
            // Written only while the page still shows the polled account.
            if (_account == account)
            {
                MigrationStatusText = _loc["Profile.Migration.StillRunning"];
            }
        }
        finally
        {
            if (_account == account)
            {
                MigrationBusy = false;
            }
        }
    }

    /// <summary>Re-reading a profile that already migrated (or has a
    /// pending migration) resolves its status from the API.</summary>
    private async Task CheckMigrationStatusAsync()
    {
        var account = _account;
        if (account is null || string.IsNullOrEmpty(account.PellaTiaAccountId))
        {
            return;
        }
        var jwt = _tokens.GetPellaTiaToken(account.PellaTiaAccountId);
        if (jwt is null)
        {
            return;
        }
        try
        {
            var info = await _api.GetPremiumMigrationStatusAsync(jwt);
            if (info is not null && _account == account)
            {
                ApplyMigrationInfo(info);
                // a pending migration is polled through the same loop
                // a fresh request uses
                if (info.Status == "pending")
                {
                    TaskExtensions.SafeFireAndForget(PollMigrationAsync(account), nameof(PollMigrationAsync));
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>Applies a migration status; true once it is terminal.</summary>
    private bool ApplyMigrationInfo(PremiumMigrationInfo info)
    {
        switch (info.Status)
        {
            // A finished migration changes which identity holds the progress, so friends and
            // activity are fetched again.
            case "done":
                MigrationStatusText = string.Format(_loc["Profile.Migration.Done"], info.OldName, info.NewName);
                TaskExtensions.SafeFireAndForget(LoadFriendsCountAsync(), nameof(LoadFriendsCountAsync));
                TaskExtensions.SafeFireAndForget(LoadActivityAsync(), nameof(LoadActivityAsync));
                OnPropertyChanged(nameof(ShowMigration));
                return true;
            // Conflict and a taken new name share one message; any other error is shown by its
            // code, or "unknown" when missing.
            case "failed" or "failed_cosmos":
                MigrationStatusText = info.Error is "conflict" or "new_name_taken"
                    ? _loc["Profile.Migration.Conflict"]
                    : string.Format(_loc["Profile.Migration.FailedWith"], info.Error ?? "unknown");
                OnPropertyChanged(nameof(ShowMigration));
                return true;
            case "pending":
                MigrationStatusText = _loc["Profile.Migration.Queued"];
                OnPropertyChanged(nameof(ShowMigration));
                return false;
            // An unrecognised status is not terminal, so the poll keeps trying until its attempts
            // run out.
            default:
                return false;
        }
    }

    [ObservableProperty]
    private Account? _selectedMigrationCandidate;

    [ObservableProperty] private string? _migrationStatusText;
    [ObservableProperty] private bool _migrationBusy;

    /// <summary>True on a non-Microsoft account without a PellaTia
    /// identity yet — it shows the activation banner.</summary>
    public bool ShowActivationBanner => !IsMicrosoft && !CanHaveActivity && _account is not null;

    [ObservableProperty] private string _actStage = "idle";
    [ObservableProperty] private string? _actError;
    [ObservableProperty] private string? _actClaimCode;
    [ObservableProperty] private string _actEmailCode = "";
    [ObservableProperty] private string _actPassword = "";
    [ObservableProperty] private bool _actEmailSent;
    [ObservableProperty] private bool _actBusy;

    partial void OnActStageChanged(string value)
    {
        OnPropertyChanged(nameof(ShowActivationDone));
        OnPropertyChanged(nameof(ShowActIdle));
        OnPropertyChanged(nameof(ShowActClaim));
        OnPropertyChanged(nameof(ShowActEmail));
        OnPropertyChanged(nameof(ShowActPassword));
        OnPropertyChanged(nameof(ShowActMicrosoft));
        OnPropertyChanged(nameof(ShowActOffline));
        OnPropertyChanged(nameof(ActHeading));
    }

    partial void OnActClaimCodeChanged(string? value) => OnPropertyChanged(nameof(ActClaimCommand));

    /// <summary>The chat command the claim stage asks for — the copy
    /// button copies exactly this.</summary>
    public string ActClaimCommand => "/cc claim " + ActClaimCode;

    public bool ShowActivationDone => ActStage == "done";
    /// <summary>
    /// The offline stage shows the idle controls too, so the user can retry activation after a
    /// backend failure.
    /// </summary>
    public bool ShowActIdle => ActStage is "idle" or "offline";
    public bool ShowActClaim => ActStage == "claim";
    public bool ShowActEmail => ActStage == "email";
    public bool ShowActPassword => ActStage == "password";
    public bool ShowActMicrosoft => ActStage == "microsoft";
    public bool ShowActOffline => ActStage == "offline";
    public string ActHeading => string.Format(_loc["Profile.Activate.Heading"], Username);

    [RelayCommand]
    private void CopyActCommand() => _copyToClipboard(ActClaimCommand);

    /// <summary>Delay between claim polls.</summary>
    public int ClaimPollDelayMs { get; set; } = 3000;
    private CancellationTokenSource? _actPollCts;

    private void ResetActivation()
    {
        // Cancelling the claim poll here stops a poll from the previous account from writing into
        // this one's activation state.
        _actPollCts?.Cancel();
        _actPollCts = null;
        ActStage = "idle";
        ActError = null;
        ActClaimCode = null;
        ActEmailCode = "";
        ActPassword = "";
        ActEmailSent = false;
        ActBusy = false;
        OnPropertyChanged(nameof(ShowActivationBanner));
    }

    /// <summary>The backend's activation check decides the stage —
    /// verified already, password offered, email code offered,
    /// Microsoft required, or a claim code — and anything else falls
    /// back to the offline stage.</summary>
    [RelayCommand]
    private async Task ActivateProfileAsync()
    {
        var acct = _account;
        if (acct is null || ActBusy)
        {
            return;
        }
        ActError = null;
        ActBusy = true;
        try
        {
            // CancellationToken.None means the activation check cannot be cancelled from here; the
            // account comparison afterwards discards a result for a switched page.
            var result = await _offlineProfiles.TryActivateAsync(acct, CancellationToken.None);
            if (_account != acct)
            {
                return;
            }
            switch (result)
            {
                case OfflineActivation.AlreadyVerified or OfflineActivation.Verified:
                    CompleteActivation();
                    break;
                case OfflineActivation.PasswordChallenge:
                    ActStage = "password";
                    break;
                case OfflineActivation.EmailCodeChallenge:
                    ActStage = "email";
                    break;
                case OfflineActivation.Microsoft:
                    ActStage = "microsoft";
                    break;
                case OfflineActivation.ClaimRequired:
                    // The claim flow runs inside the busy window, so activation buttons stay
                    // disabled until the claim code arrives.
                    await BeginClaimAsync(acct);
                    break;
                default:
                    ActStage = "offline";
                    break;
            }
        }
        finally
        {
            ActBusy = false;
        }
    }

    private async Task BeginClaimAsync(Account account)
    {
        ClaimCodeIssued issued;
        try
        {
            issued = await _api.RequestClaimCodeAsync(account.Username);
        }
        catch
        {
            // A backend failure during the code request moves to the offline stage rather than
            // showing an error.
            ActStage = "offline"; // backend unreachable — retry later
            return;
        }
        if (_account != account)
        {
            return;
        }
        ActClaimCode = issued.Code;
        ActStage = "claim";
        // Any earlier claim poll is cancelled before the new one starts, so only one poll ever
        // drives the claim stage.
        _actPollCts?.Cancel();
        var cts = _actPollCts = new CancellationTokenSource();
        TaskExtensions.SafeFireAndForget(
            PollActClaimAsync(account, issued, cts.Token), nameof(PollActClaimAsync));
    }

    private async Task PollActClaimAsync(Account account, ClaimCodeIssued issued, CancellationToken ct)
    {
        // The poll runs for at least 60 s, even when the backend reports a shorter or zero expiry;
        // for example ExpiresInSec 30 still gives a 60 s deadline, and 300 gives 300 s.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, issued.ExpiresInSec));
        while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < deadline)
        {
            try
            {
                await Task.Delay(ClaimPollDelayMs, ct);
            }
            catch (TaskCanceledException)
            {
                return; // account switched or claim cancelled
            }
            // A cancelled token during this call surfaces as an exception out of the loop, which
            // the fire-and-forget wrapper absorbs; the check below covers a call that returned
            // normally after cancellation.
            var poll = await _api.PollClaimCodeAsync(issued.ClaimId, ct);
            if (ct.IsCancellationRequested || _account != account)
            {
                return;
            }
            if (poll is null)
            {
                continue; // transient — retry until the deadline
            }
            // A confirmed status without both a token and an account id keeps polling until the
            // deadline instead of applying a partial session.
            if (poll.Status == "confirmed" && poll.Token is not null && poll.AccountId is not null)
            {
                _offlineProfiles.ApplySession(account,
                    new PellaTiaAuthResponse(poll.Token, poll.AccountId,
                        poll.Username ?? account.Username, null));
                CompleteActivation();
                return;
            }
            if (poll.Status == "expired")
            {
                break;
            }
        }
        // Only the claim stage still waiting on this poll turns into the expired message; a
        // cancelled poll, a switched account or a stage already moved on by another path leaves
        // the page as it is.
        if (!ct.IsCancellationRequested && _account == account && ActStage == "claim")
        {
            ActClaimCode = null;
            ActError = _loc["Profile.Activate.Claim.Expired"];
            ActStage = "idle";
        }
    }

    [RelayCommand]
    private async Task SendActEmailCodeAsync()
    {
        var acct = _account;
        if (acct is null || ActBusy)
        {
            return;
        }
        ActError = null;
        ActBusy = true;
        try
        {
            await _api.RequestEmailLoginAsync(acct.Username);
            ActEmailSent = true;
        }
        catch
        {
            ActError = _loc["Profile.Activate.Unavailable"];
        }
        finally
        {
            ActBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyActEmailCodeAsync()
    {
        var acct = _account;
        var code = ActEmailCode.Trim();
        if (acct is null || ActBusy || code.Length == 0)
        {
            return;
        }
        ActError = null;
        ActBusy = true;
        try
        {
            var response = await _api.VerifyEmailLoginAsync(acct.Username, code);
            if (_account != acct)
            {
                return;
            }
            _offlineProfiles.ApplySession(acct, response);
            CompleteActivation();
        }
        catch (PellaTiaApiException)
        {
            ActError = _loc["Profile.Activate.Email.Bad"];
        }
        catch
        {
            ActError = _loc["Profile.Activate.Unavailable"];
        }
        finally
        {
            ActBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyActPasswordAsync()
    {
        var acct = _account;
        if (acct is null || ActBusy || ActPassword.Length == 0)
        {
            return;
        }
        ActError = null;
        ActBusy = true;
        try
        {
            var response = await _api.LoginMinecraftAsync(acct.Username, ActPassword);
            if (_account != acct)
            {
                return;
            }
            _offlineProfiles.ApplySession(acct, response);
            CompleteActivation();
        }
        catch (PellaTiaApiException)
        {
            ActError = _loc["Auth.Offline.BadPassword"];
        }
        catch
        {
            ActError = _loc["Profile.Activate.Unavailable"];
        }
        finally
        {
            ActBusy = false;
        }
    }

    /// <summary>Reloads the account so the activity sections take
    /// over in place, as on a fresh PellaTia profile.</summary>
    private void CompleteActivation()
    {
        _actPollCts?.Cancel();
        // re-read from the store — the session just applied changed
        // the account
        var fresh = _account is null
            ? null
            : _accounts.GetAll().FirstOrDefault(a => a.Id == _account.Id);
        // If the account has vanished from the store the activation ends without reloading, and
        // the stage keeps its current value.
        if (fresh is null)
        {
            return;
        }
        // Load resets the activation state to idle, so the done stage must be set after it.
        Load(fresh);
        ActStage = "done";
    }

    // ----- Offline sections -----
    //
    // Sections that only appear for a non-Microsoft profile: account
    // security (email, Xbox link), the optional Microsoft link, the
    // username availability check and the licence redeem.

    /// <summary>Whether this account shows the offline-only sections:
    /// a non-Microsoft account with a PellaTia identity.</summary>
    public bool ShowOfflineSections =>
        !IsMicrosoft && CanHaveActivity;

    [ObservableProperty] private bool _secEmailVerified;
    [ObservableProperty] private bool _secXboxLinked;
    [ObservableProperty] private string? _secGamertag;
    [ObservableProperty] private string? _secStatus;
    [ObservableProperty] private bool _secBusy;
    [ObservableProperty] private bool _secCodeStage;
    [ObservableProperty] private string _secEmail = string.Empty;
    [ObservableProperty] private string _secCode = string.Empty;

    /// <summary>Microsoft accounts to pick the link from; empty until
    /// the offline sections load.</summary>
    public ObservableCollection<Account> MsLinkCandidates { get; } = [];
    public bool HasMsLinkCandidates => MsLinkCandidates.Count > 0;

    [ObservableProperty]
    private Account? _selectedMsLinkCandidate;

    // ---- Username check ----
    //
    // Advice, not state: the name check says whether the account's
    // name is free and whether a candidate the user types is —
    // status lines only, never a gate on any action.
    [ObservableProperty] private string? _nameStatusText;
    /// <summary>True only when the account's name is taken.</summary>
    [ObservableProperty] private bool _nameTaken;
    [ObservableProperty] private string _candidateName = string.Empty;
    [ObservableProperty] private string? _candidateResultText;
    [ObservableProperty] private bool _candidateBusy;

    // ---- Licence redeem ----
    [ObservableProperty] private string _offRedeemCode = string.Empty;
    [ObservableProperty] private string? _offRedeemStatus;
    [ObservableProperty] private bool _offRedeemBusy;
    [ObservableProperty] private bool _offRedeemCodeValid;

    /// <summary>The linked Microsoft account was found to own Java
    /// after a recheck.</summary>
    [ObservableProperty] private bool _offOwned;

    /// <summary>Editing the code invalidates its earlier check.</summary>
    partial void OnOffRedeemCodeChanged(string value) => OffRedeemCodeValid = false;

    /// <summary>The loaded account's PellaTia token, or null.</summary>
    private string? OfflineJwt()
    {
        var id = _account?.PellaTiaAccountId;
        return !string.IsNullOrEmpty(id) ? _tokens.GetPellaTiaToken(id) : null;
    }

    private void ResetOfflineSections()
    {
        SecEmailVerified = false;
        SecXboxLinked = false;
        SecGamertag = null;
        SecStatus = null;
        SecBusy = false;
        SecEmail = string.Empty;
        SecCode = string.Empty;
        SecCodeStage = false;
        MsLinkCandidates.Clear();
        SelectedMsLinkCandidate = null;
        NameStatusText = null;
        NameTaken = false;
        CandidateName = string.Empty;
        CandidateResultText = null;
        OffRedeemCode = string.Empty;
        OffRedeemStatus = null;
        OffRedeemCodeValid = false;
        OffOwned = false;
        OnPropertyChanged(nameof(ShowOfflineSections));
        OnPropertyChanged(nameof(CanJumpToRedeem));
        OnPropertyChanged(nameof(HasMsLinkCandidates));
        RefreshLinkedMs();
    }

    private void LoadOfflineSections()
    {
        var account = _account;
        if (account is null || account.AccountType == AccountType.Microsoft)
        {
            return;
        }
        foreach (var other in _accounts.GetAll())
        {
            if (other.AccountType == AccountType.Microsoft)
            {
                MsLinkCandidates.Add(other);
            }
        }
        // The saved link is preselected when it still exists; otherwise the first Microsoft
        // account is offered, or none.
        SelectedMsLinkCandidate = MsLinkCandidates.FirstOrDefault(a => a.Id == account.LinkedMicrosoftAccountId)
            ?? MsLinkCandidates.FirstOrDefault();
        OnPropertyChanged(nameof(HasMsLinkCandidates));
        TaskExtensions.SafeFireAndForget(LoadSecurityAsync(account), nameof(LoadSecurityAsync));
        TaskExtensions.SafeFireAndForget(LoadNameStatusAsync(account), nameof(LoadNameStatusAsync));
    }

    private async Task LoadSecurityAsync(Account account)
    {
        var jwt = OfflineJwt();
        if (jwt is null)
        {
            return;
        }
        try
        {
            var info = await _api.GetAccountSecurityAsync(jwt);
            if (info is null || _account != account)
            {
                return;
            }
            SecEmailVerified = info.EmailVerified;
            SecXboxLinked = info.XboxLinked;
            SecGamertag = info.Gamertag;
            // The code stage opens on load only for an email that is set but not yet verified.
            SecCodeStage = info.EmailSet && !info.EmailVerified;
        }
        catch
        {
            // Best-effort — the security section keeps its defaults
        }
    }

    [RelayCommand]
    private async Task SendEmailCode()
    {
        var account = _account;
        var jwt = OfflineJwt();
        var email = SecEmail.Trim();
        // The email check is only that an '@' is present; anything else is left to the backend.
        if (account is null || jwt is null || !email.Contains('@') || SecBusy)
        {
            return;
        }
        SecBusy = true;
        SecStatus = null;
        try
        {
            await _api.AddAccountEmailAsync(jwt, email);
            if (_account != account)
            {
                return;
            }
            SecCodeStage = true;
            SecStatus = _loc["Profile.Secure.CodeSent"];
        }
        catch (PellaTiaApiException ex)
        {
            SecStatus = ex.Body ?? _loc["Profile.Secure.Failed"];
        }
        catch
        {
            SecStatus = _loc["Profile.Secure.Failed"];
        }
        finally
        {
            if (_account == account)
            {
                SecBusy = false;
            }
        }
    }

    [RelayCommand]
    private async Task VerifyEmail()
    {
        var account = _account;
        var jwt = OfflineJwt();
        var code = SecCode.Trim();
        // Codes shorter than 4 characters after trimming are ignored without a message.
        if (account is null || jwt is null || code.Length < 4 || SecBusy)
        {
            return;
        }
        SecBusy = true;
        SecStatus = null;
        try
        {
            await _api.VerifyAccountEmailAsync(jwt, code);
            if (_account != account)
            {
                return;
            }
            SecEmailVerified = true;
            SecCodeStage = false;
            SecStatus = _loc["Profile.Secure.Done"];
        }
        catch (PellaTiaApiException ex)
        {
            SecStatus = ex.Body ?? _loc["Profile.Secure.Failed"];
        }
        catch
        {
            SecStatus = _loc["Profile.Secure.Failed"];
        }
        finally
        {
            if (_account == account)
            {
                SecBusy = false;
            }
        }
    }

    /// <summary>Links the selected Microsoft account's Xbox identity
    /// to this profile and stores the link.</summary>
    [RelayCommand]
    private async Task LinkMicrosoft()
    {
        var account = _account;
        var jwt = OfflineJwt();
        var ms = SelectedMsLinkCandidate;
        if (account is null || jwt is null || ms is null || SecBusy)
        {
            return;
        }
        SecBusy = true;
        SecStatus = null;
        try
        {
            var ctx = await _microsoftAuth.GetXboxSocialContextAsync(ms.Id);
            if (ctx is null)
            {
                SecStatus = _loc["Profile.Secure.XboxAuthFailed"];
                return;
            }
            var linked = await _api.LinkXboxIdentityAsync(jwt, ctx.AuthHeader);
            if (_account != account)
            {
                return;
            }
            SecXboxLinked = true;
            SecGamertag = linked?.Gamertag;
            // The link is stored locally only after the backend accepted it; a failed backend call
            // leaves the store untouched.
            _accounts.SetLinkedMicrosoft(account.Id, ms.Id);
            RefreshLinkedMs();
            SecStatus = _loc["Profile.Secure.Done"];
        }
        catch (PellaTiaApiException ex)
        {
            SecStatus = ex.Body ?? _loc["Profile.Secure.Failed"];
        }
        catch
        {
            SecStatus = _loc["Profile.Secure.Failed"];
        }
        finally
        {
            if (_account == account)
            {
                SecBusy = false;
            }
        }
    }

    [RelayCommand]
    private void GoAddMicrosoft() => _navigation.NavigateTo<LoginViewModel>();

    private async Task LoadNameStatusAsync(Account account)
    {
        // The name check has no catch here; a throwing check ends the task and the status line
        // stays cleared.
        var status = await _nameCheck(account.Username);
        if (_account != account)
        {
            return;
        }
        NameTaken = status == MojangNameStatus.Taken;
        NameStatusText = status switch
        {
            MojangNameStatus.Free => string.Format(_loc["Profile.NameCheck.Free"], account.Username),
            MojangNameStatus.Taken => string.Format(_loc["Profile.NameCheck.Taken"], account.Username),
            _ => null,
        };
    }

    /// <summary>Checks whether a name the user typed is free.</summary>
    [RelayCommand]
    private async Task CheckCandidate()
    {
        var account = _account;
        var name = CandidateName.Trim();
        // Names shorter than 3 characters after trimming are not checked and leave the previous
        // result showing.
        if (account is null || name.Length < 3 || CandidateBusy)
        {
            return;
        }
        CandidateBusy = true;
        try
        {
            var status = await _nameCheck(name);
            if (_account != account)
            {
                return;
            }
            CandidateResultText = status switch
            {
                MojangNameStatus.Free => string.Format(_loc["Profile.NameCheck.CandidateFree"], name),
                MojangNameStatus.Taken => string.Format(_loc["Profile.NameCheck.CandidateTaken"], name),
                _ => _loc["Profile.NameCheck.Unknown"],
            };
        }
        finally
        {
            if (_account == account)
            {
                CandidateBusy = false;
            }
        }
    }

    /// <summary>The Microsoft account saved as this profile's link,
    /// or null when none is saved or it is no longer in the
    /// store.</summary>
    public Account? LinkedMsAccount
    {
        get
        {
            var id = _account?.LinkedMicrosoftAccountId;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // A saved link counts only while that id is still a Microsoft account in the store.
            return _accounts.GetAll().FirstOrDefault(a => a.Id == id && a.AccountType == AccountType.Microsoft);
        }
    }

    public bool HasLinkedMs => LinkedMsAccount is not null;

    private void RefreshLinkedMs()
    {
        OnPropertyChanged(nameof(LinkedMsAccount));
        OnPropertyChanged(nameof(HasLinkedMs));
    }

    /// <summary>Checks a redeem code against the linked Microsoft
    /// account.</summary>
    [RelayCommand]
    private async Task CheckOffCode()
    {
        var account = _account;
        var linked = LinkedMsAccount;
        var code = OffRedeemCode.Trim();
        if (account is null || linked is null || code.Length < 4 || OffRedeemBusy)
        {
            return;
        }
        OffRedeemBusy = true;
        OffRedeemStatus = null;
        try
        {
            var check = await _mcServices.CheckGiftCodeAsync(linked, code);
            if (_account != account)
            {
                return;
            }
            // The valid flag is cleared again by any edit of the code, through
            // OnOffRedeemCodeChanged.
            OffRedeemCodeValid = check.IsValid;
            OffRedeemStatus = check.IsValid
                ? string.Format(_loc["McProfile.Redeem.Valid"],
                    check.ProductName ?? _loc["McProfile.Redeem.UnknownProduct"])
                : _loc["McProfile.Redeem.Invalid"];
        }
        catch (MinecraftServicesException ex)
        {
            OffRedeemStatus = ex.Message;
        }
        catch
        {
            OffRedeemStatus = _loc["McProfile.Redeem.Invalid"];
        }
        finally
        {
            if (_account == account)
            {
                OffRedeemBusy = false;
            }
        }
    }

    /// <summary>Copies the code and opens the public redeem page.</summary>
    [RelayCommand]
    private void OpenOffRedeemSite()
    {
        var code = OffRedeemCode.Trim();
        if (code.Length > 0)
        {
            try
            {
                _copyToClipboard(code);
            }
            catch
            {
                // the clipboard is busy — the page still opens
            }
        }
        try
        {
            _openUrl("https://www.minecraft.net/redeem");
        }
        catch
        {
            OffRedeemStatus = _loc["McProfile.Redeem.BrowserFailed"];
        }
    }

    /// <summary>Rechecks the linked Microsoft account's ownership
    /// after a redeem.</summary>
    [RelayCommand]
    private async Task RecheckOffOwnership()
    {
        var account = _account;
        var linked = LinkedMsAccount;
        if (account is null || linked is null || OffRedeemBusy)
        {
            return;
        }
        OffRedeemBusy = true;
        try
        {
            // The true argument is passed through to the ownership check unchanged.
            var ownership = await _mcServices.CheckOwnershipAsync(linked, true);
            if (_account != account)
            {
                return;
            }
            if (ownership.OwnsJava)
            {
                OffOwned = true;
                OffRedeemCodeValid = false;
                OffRedeemCode = string.Empty;
                OffRedeemStatus = _loc["McProfile.Redeem.NowOwned"];
                return;
            }
            OffRedeemStatus = _loc["McProfile.Redeem.StillNotOwned"];
        }
        catch (MinecraftServicesException ex)
        {
            OffRedeemStatus = ex.Message;
        }
        catch
        {
            OffRedeemStatus = _loc["McProfile.Redeem.StillNotOwned"];
        }
        finally
        {
            if (_account == account)
            {
                OffRedeemBusy = false;
            }
        }
    }

    [RelayCommand]
    private void GoToLinkedPremium()
    {
        var linked = LinkedMsAccount;
        if (linked is not null)
        {
            _navigation.NavigateTo<AccountProfileViewModel>(vm => vm.Load(linked));
        }
    }

    // ---- Account actions ----

    [RelayCommand]
    private void MakeActive()
    {
        if (_account is not null && !_account.IsDefault)
        {
            _accounts.SetDefault(_account.Id);
        }
    }

    /// <summary>Removes the account after a confirmation (its own
    /// wording for a WAM-signed Microsoft account), signs a Microsoft
    /// account out, then opens the next account or the login
    /// page.</summary>
    [RelayCommand]
    private async Task Remove()
    {
        if (_account is null)
        {
            return;
        }
        // A WAM-signed Microsoft account gets its own confirmation wording.
        var confirmKey = _account is { AccountType: AccountType.Microsoft, AuthProvider: AuthProvider.Wam }
            ? "Login.Accounts.RemoveConfirm.Wam"
            : "Login.Accounts.RemoveConfirm";
        if (!_dialogs.Confirm(_loc[confirmKey], _loc["Login.Title"]))
        {
            return;
        }
        if (_account.AccountType == AccountType.Microsoft)
        {
            // Sign-out completes before the account leaves the store, and an exception here leaves
            // the account in place.
            await _microsoftAuth.SignOutAsync(_account);
        }
        _accounts.Remove(_account.Id);
        // The default account is preferred as the next page, then any remaining account; with none
        // left the login page opens.
        var next = _accounts.GetDefault() ?? _accounts.GetAll().FirstOrDefault();
        if (next is not null)
        {
            _navigation.NavigateTo<AccountProfileViewModel>(vm => vm.Load(next));
        }
        else
        {
            _navigation.NavigateTo<LoginViewModel>();
        }
    }
}
