/*
 * Backs a worlds screen. For the default account it lists worlds and Java identities, loads the
 * selected world's status and endpoints, and runs play, identity verification and invitation
 * acceptance through the client, launcher and proof service. Async results are dropped once the
 * captured session generation is no longer current. Selection changes cascade through the
 * generated change hooks: picking a world loads its status, which picks an endpoint, which sets
 * readiness text and re-evaluates CanPlay. A shared operation counter decides which running
 * command may clear IsBusy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Accounts;
using Launcher.Core.Localization;
using Launcher.Core.Security;
using Launcher.Core.Worlds;

namespace Launcher.App.ViewModels;

public sealed partial class WorldsViewModel : ObservableObject
{
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly IWorldsClient _client;
    private readonly WorldsAccountSession _session;
    private readonly WorldsLaunchCoordinator _launcher;
    private readonly ILocalizationService _loc;
    private readonly IWorldsJavaIdentityProofService _identityProof;
    /// <summary>
    /// Only LoadAsync uses this; each new load cancels and disposes the previous source before
    /// replacing it, so an older load's requests stop when a newer one starts.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Bumped when a command starts and on account changes; a finally block clears IsBusy only
    /// while its captured value still equals this, so an older operation finishing late cannot end
    /// a newer one's busy state.
    /// </summary>
    private long _uiOperation;

    [ObservableProperty] private WorldsSummary? _selectedWorld;
    [ObservableProperty] private WorldsIdentity? _selectedIdentity;
    [ObservableProperty] private WorldsEndpointOption? _selectedEndpoint;
    [ObservableProperty] private string _invitation = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _errorText = "";
    /// <summary>
    /// Status of the selected world; null until loaded and reset on every world change, which makes
    /// ReadinessFor return null and CanPlay false meanwhile.
    /// </summary>
    private WorldsStatus? _status;

    public ObservableCollection<WorldsSummary> Worlds { get; } = [];
    public ObservableCollection<WorldsIdentity> Identities { get; } = [];
    public ObservableCollection<WorldsEndpointOption> Endpoints { get; } = [];

    public WorldsViewModel(
        IAccountStore accounts,
        ITokenStore tokens,
        IWorldsClient client,
        WorldsAccountSession session,
        WorldsLaunchCoordinator launcher,
        ILocalizationService loc,
        IWorldsJavaIdentityProofService identityProof)
    {
        _accounts = accounts;
        _tokens = tokens;
        _client = client;
        _session = session;
        _launcher = launcher;
        _loc = loc;
        _identityProof = identityProof;
        _accounts.Changed += (_, _) => OnAccountChanged();
        // An empty property name signals that all properties changed, so bindings re-read their
        // localized values.
        _loc.CultureChanged += (_, _) => OnPropertyChanged(string.Empty);
        _session.Activate(_accounts.GetDefault()?.Id);
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    public bool HasWorlds => Worlds.Count > 0;
    /// <summary>
    /// Play needs a verified identity and an endpoint whose caller access in the loaded status
    /// reads "ready"; with no status loaded the readiness is null and this is false.
    /// </summary>
    public bool CanPlay => !IsBusy && SelectedWorld is not null
        && SelectedIdentity?.Status == "verified"
        && SelectedEndpoint is not null
        && ReadinessFor(SelectedEndpoint.EndpointId) == "ready";
    public bool CanVerifyIdentity => !IsBusy && _accounts.GetDefault()?.AccountType == AccountType.PellaTiaAccount;

    [RelayCommand]
    public async Task LoadAsync()
    {
        var operation = ++_uiOperation;
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        var cancellation = _loadCancellation.Token;
        var account = _accounts.GetDefault();
        _session.Activate(account?.Id);
        // Setting SelectedWorld to null also runs OnSelectedWorldChanged, which clears endpoints
        // and the cached status.
        Worlds.Clear(); Identities.Clear(); Endpoints.Clear(); SelectedWorld = null;
        ErrorText = "";
        var bearer = Bearer(account);
        if (account is null || bearer is null) { IsBusy = false; StatusText = _loc["Worlds.SignInRequired"]; return; }
        IsBusy = true; StatusText = _loc["Worlds.Loading"];
        try
        {
            var generation = _session.Capture();
            var worldsTask = _client.ListWorldsAsync(bearer, cancellation);
            var identitiesTask = _client.ListIdentitiesAsync(bearer, cancellation);
            // Both lists are requested concurrently; if either fails the catch below runs and
            // nothing is added.
            await Task.WhenAll(worldsTask, identitiesTask);
            if (!_session.IsCurrent(generation)) return;
            foreach (var world in worldsTask.Result.Items) Worlds.Add(world);
            foreach (var entry in identitiesTask.Result.Items.Where(item => item.Kind == "minecraft_java")) Identities.Add(entry);
            // Prefers the verified identity marked default for Minecraft access, else the first
            // verified one; with none verified the selection is null and Play stays disabled.
            var identity = Identities.FirstOrDefault(item => item.DefaultForMinecraftAccess && item.Status == "verified")
                ?? Identities.FirstOrDefault(item => item.Status == "verified");
            SelectedIdentity = identity;
            // Selecting the first world starts LoadStatusAsync through the change hook without
            // awaiting it.
            SelectedWorld = Worlds.FirstOrDefault();
            OnPropertyChanged(nameof(HasWorlds));
            StatusText = Worlds.Count == 0 ? _loc["Worlds.Empty"] : "";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { ErrorText = SafeMessage(error); }
        finally
        {
            if (operation == _uiOperation) IsBusy = false;
        }
    }

    private async Task LoadStatusAsync(string worldId)
    {
        var account = _accounts.GetDefault();
        var bearer = Bearer(account);
        if (bearer is null) return;
        try
        {
            var generation = _session.Capture();
            var status = await _client.GetStatusAsync(bearer, worldId, generation.Cancellation);
            // Checked after each await: a response from an old session, or for a world no longer
            // selected, is discarded.
            if (!_session.IsCurrent(generation) || SelectedWorld?.World.WorldId != worldId) return;
            _status = status;
            Endpoints.Clear();
            // Labels are numbered from one, so the third endpoint's label is formatted with 3.
            foreach (var (endpoint, index) in status.Endpoints.Select((endpoint, index) => (endpoint, index)))
                Endpoints.Add(new WorldsEndpointOption(endpoint, string.Format(_loc["Worlds.EndpointOption"], index + 1)));
            // The first ready access that carries a grant decides which identity and endpoint are
            // preselected.
            var ready = status.CallerAccess.FirstOrDefault(access => access.Readiness == "ready" && access.GrantId is not null);
            if (ready?.GrantId is not null)
            {
                var grant = await _client.GetAccessGrantAsync(bearer, worldId, ready.GrantId, generation.Cancellation);
                if (!_session.IsCurrent(generation) || SelectedWorld?.World.WorldId != worldId) return;
                // Switches to the identity linked by that grant when it is in the list, otherwise
                // keeps the current one.
                SelectedIdentity = Identities.FirstOrDefault(identity => identity.IdentityLinkId == grant.IdentityLinkId)
                    ?? SelectedIdentity;
            }
            // Falls back to the first endpoint when none matches the ready access; setting it also
            // updates StatusText with its readiness.
            SelectedEndpoint = Endpoints.FirstOrDefault(endpoint => endpoint.EndpointId == ready?.EndpointId)
                ?? Endpoints.FirstOrDefault();
            // Called explicitly because assigning an unchanged value to SelectedEndpoint raises no
            // change hook.
            NotifyPlay();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { ErrorText = SafeMessage(error); }
    }

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        var operation = ++_uiOperation;
        var generation = _session.Capture();
        var account = _accounts.GetDefault();
        var bearer = Bearer(account);
        if (account is null || bearer is null || SelectedWorld is null || SelectedEndpoint is null || SelectedIdentity is null) return;
        IsBusy = true; ErrorText = ""; StatusText = _loc["Worlds.Preparing"];
        try
        {
            await _launcher.LaunchAsync(bearer, new WorldsLaunchSelection(
                SelectedWorld.World.WorldId,
                SelectedEndpoint.EndpointId,
                SelectedIdentity.IdentityLinkId));
            StatusText = _loc["Worlds.Started"];
        }
        catch (OperationCanceledException) { StatusText = _loc["Worlds.AccountChanged"]; }
        catch (WorldsApiException exception) when (exception.Code is "state_conflict" or "resource_not_found")
        { StatusText = _loc["Worlds.AccessChanged"]; }
        catch (Exception error) { ErrorText = SafeMessage(error); }
        finally { if (operation == _uiOperation && _session.IsCurrent(generation)) IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanVerifyIdentity))]
    private async Task VerifyIdentityAsync()
    {
        var operation = ++_uiOperation;
        var generation = _session.Capture();
        var account = _accounts.GetDefault();
        var bearer = Bearer(account);
        if (account is null || bearer is null) return;
        IsBusy = true; ErrorText = ""; StatusText = _loc["Worlds.Identity.Verifying"];
        try
        {
            var identity = await _identityProof.VerifyAsync(account, bearer, generation.Cancellation);
            if (!_session.IsCurrent(generation)) return;
            // The list is replaced by the single verified identity, dropping any others.
            Identities.Clear();
            Identities.Add(identity);
            SelectedIdentity = identity;
            StatusText = _loc["Worlds.Identity.Verified"];
            // Status is reloaded so readiness reflects the new identity; LoadStatusAsync may then
            // reselect through a ready grant only if it names this identity.
            if (SelectedWorld is not null)
                await LoadStatusAsync(SelectedWorld.World.WorldId);
        }
        catch (Exception error) { ErrorText = SafeMessage(error); }
        finally { if (operation == _uiOperation && _session.IsCurrent(generation)) IsBusy = false; }
    }

    [RelayCommand]
    private async Task AcceptInvitationAsync()
    {
        var generation = _session.Capture();
        var account = _accounts.GetDefault();
        var bearer = Bearer(account);
        // Blank input yields null and nothing is sent.
        var token = InvitationToken(Invitation);
        if (bearer is null || token is null) return;
        // Taken only once the invitation is going to be sent, so an empty one leaves a running
        // operation the owner of the busy flag.
        var operation = ++_uiOperation;
        IsBusy = true; ErrorText = "";
        try
        {
            // The preview is used only to name the world in the final status text.
            var preview = await _client.ResolveInvitationAsync(bearer, token, generation.Cancellation);
            // The selected identity link goes in the request only when verified; otherwise null is
            // sent.
            var identity = SelectedIdentity?.Status == "verified" ? SelectedIdentity.IdentityLinkId : null;
            await _client.AcceptInvitationAsync(bearer, token,
                new WorldsInvitationAcceptRequest(identity, null), Guid.NewGuid().ToString("N"), generation.Cancellation);
            if (!_session.IsCurrent(generation)) return;
            Invitation = "";
            // LoadAsync bumps the counter, so its own finally, not this one, clears IsBusy; the
            // joined message is set afterwards because LoadAsync rewrites StatusText.
            await LoadAsync();
            StatusText = string.Format(_loc["Worlds.Joined"], preview.WorldName);
        }
        catch (Exception error) { ErrorText = SafeMessage(error); }
        finally { if (operation == _uiOperation && _session.IsCurrent(generation)) IsBusy = false; }
    }

    /// <summary>
    /// Readiness of the caller's first access for that endpoint; null when no status is loaded or
    /// no access matches.
    /// </summary>
    private string? ReadinessFor(string endpointId)
        => _status?.CallerAccess.FirstOrDefault(item => item.EndpointId == endpointId)?.Readiness;

    /// <summary>
    /// Any unlisted value, including null, shows as pending.
    /// </summary>
    private string ReadinessText(string? readiness) => readiness switch
    {
        "ready" => _loc["Worlds.Readiness.Ready"],
        "identity_required" => _loc["Worlds.Readiness.IdentityRequired"],
        "failed" => _loc["Worlds.Readiness.Failed"],
        "revoked" => _loc["Worlds.Readiness.Revoked"],
        "unavailable" => _loc["Worlds.Readiness.Unavailable"],
        _ => _loc["Worlds.Readiness.Pending"],
    };

    /// <summary>
    /// Null when the account is missing or has no PellaTia id; otherwise whatever the token store
    /// returns for that id.
    /// </summary>
    private string? Bearer(Account? account)
        => string.IsNullOrEmpty(account?.PellaTiaAccountId)
            ? null
            : _tokens.GetPellaTiaToken(account.PellaTiaAccountId);

    /// <summary>
    /// Accepts a bare token or an absolute URI; for a URI the token is the last non-empty path
    /// segment, unescaped, so a path "/join/ab%2Bc/" gives "ab+c", and a URI with no segments gives
    /// null.
    /// </summary>
    private static string? InvitationToken(string value)
    {
        var text = value.Trim();
        if (text.Length == 0) return null;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return text;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length == 0 ? null : Uri.UnescapeDataString(segments[^1]);
    }

    /// <summary>
    /// API errors show their message plus the request id after a middle dot; any other exception
    /// shows a generic localized text.
    /// </summary>
    private string SafeMessage(Exception error) => error is WorldsApiException api
        ? api.Message + (api.RequestId is null ? "" : " · " + api.RequestId)
        : _loc["Worlds.Error"];

    /// <summary>
    /// CanPlay is computed, so both its binding and the command's CanExecute must be refreshed by
    /// hand.
    /// </summary>
    private void NotifyPlay()
    {
        OnPropertyChanged(nameof(CanPlay));
        PlayCommand.NotifyCanExecuteChanged();
    }

    private void OnAccountChanged()
    {
        // Invalidates running operations before the session is re-activated and a reload starts
        // unawaited.
        _uiOperation++;
        _session.Activate(_accounts.GetDefault()?.Id);
        _ = LoadAsync();
    }

    partial void OnSelectedWorldChanged(WorldsSummary? value)
    {
        // Clearing status first keeps CanPlay false until the new world's status arrives.
        Endpoints.Clear();
        SelectedEndpoint = null;
        _status = null;
        if (value is not null) _ = LoadStatusAsync(value.World.WorldId);
    }
    partial void OnSelectedIdentityChanged(WorldsIdentity? value) => NotifyPlay();
    partial void OnSelectedEndpointChanged(WorldsEndpointOption? value)
    {
        if (value is not null) StatusText = ReadinessText(ReadinessFor(value.EndpointId));
        NotifyPlay();
    }
    /// <summary>
    /// Both CanPlay and CanVerifyIdentity depend on IsBusy, so both are re-evaluated.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyPlay();
        OnPropertyChanged(nameof(CanVerifyIdentity));
        VerifyIdentityCommand.NotifyCanExecuteChanged();
    }
    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));
}
