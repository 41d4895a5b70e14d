/*
 * Backs a create-instance dialog. LoadAsync fetches the Minecraft versions once, and the snapshot
 * toggle re-filters that cached list into Versions without fetching again. Changing the selected
 * version or loader kind starts a background reload of LoaderVersions, and each reload cancels the
 * one before it so stale results are dropped. CreateAsync checks the inputs, builds a
 * CreateInstanceRequest for the instance store and then raises Succeeded, while Cancel raises
 * Cancelled. Failures show up as localized text in ErrorText, and IsBusy is set around the loading
 * and creating work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;

namespace Launcher.App.ViewModels;

/// <summary>
/// «Create instance» wizard: name, Minecraft version (releases by default,
/// snapshots behind a toggle) and optional mod loader.
///
/// Memory is deliberately NOT part of the wizard: every instance starts at the
/// hardware-derived default (<see cref="MemoryDefaults.PickMaxMb"/>) and is
/// tuned afterwards in Settings.
/// </summary>
public sealed partial class CreateInstanceViewModel : ObservableObject
{
    private readonly IInstanceStore _instances;
    private readonly IVersionService _versions;
    private readonly ILoaderService _loaders;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// Token source of the most recent loader reload; each new reload cancels it and replaces it.
    /// </summary>
    private CancellationTokenSource? _reloadCts;
    /// <summary>
    /// Unfiltered list from the last successful LoadAsync; it stays empty until a load succeeds, so
    /// Versions stays empty too.
    /// </summary>
    private List<MinecraftVersion> _allVersions = new();

    public ObservableCollection<MinecraftVersion> Versions { get; } = new();
    public ObservableCollection<ModLoader> LoaderVersions { get; } = new();

    /// <summary>Loader kinds the wizard offers.</summary>
    public IReadOnlyList<LoaderKind> LoaderKinds { get; } = LoaderSupport.SupportedKinds;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private bool _showSnapshots;

    [ObservableProperty]
    private MinecraftVersion? _selectedVersion;

    [ObservableProperty]
    private LoaderKind _selectedLoaderKind = LoaderKind.Vanilla;

    [ObservableProperty]
    private ModLoader? _selectedLoaderVersion;

    /// <summary>
    /// LoadAsync overwrites this starting value with MemoryDefaults.PickMaxMb(); CreateAsync sends
    /// a value of zero or less as null.
    /// </summary>
    [ObservableProperty]
    private int _memoryMaxMb = 4096;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorText;

    public event EventHandler? Succeeded;
    public event EventHandler? Cancelled;

    public CreateInstanceViewModel(
        IInstanceStore instances,
        IVersionService versions,
        ILoaderService loaders,
        ILocalizationService loc)
    {
        _instances = instances;
        _versions = versions;
        _loaders = loaders;
        _loc = loc;
    }

    /// <summary>Loader-version picker visibility: hidden while Vanilla is selected.</summary>
    public bool LoaderVersionApplicable => SelectedLoaderKind != LoaderKind.Vanilla;

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            var all = await _versions.GetVersionsAsync();
            _allVersions = all.ToList();

            // Memory starts at the hardware-derived default for every instance
            // — tuned afterwards in Settings, never here.
            MemoryMaxMb = MemoryDefaults.PickMaxMb();

            // Filtering runs after the list is stored, so the selection it sets triggers a loader
            // reload against fresh data.
            ApplyVersionFilter();
        }
        catch
        {
            ErrorText = _loc["Wizard.Error"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilding the list also resets the selection to the first entry, which in turn reloads
    /// loader versions.
    /// </summary>
    partial void OnShowSnapshotsChanged(bool value) => ApplyVersionFilter();

    /// <summary>
    /// The reload task is handed to SafeFireAndForget with a label instead of being awaited in the
    /// property setter.
    /// </summary>
    partial void OnSelectedVersionChanged(MinecraftVersion? value) =>
        TaskExtensions.SafeFireAndForget(ReloadLoaderVersionsAsync(), "ReloadLoaderVersionsAsync");

    partial void OnSelectedLoaderKindChanged(LoaderKind value)
    {
        // LoaderVersionApplicable is computed from SelectedLoaderKind, so bindings only refresh
        // when its change is raised by hand.
        OnPropertyChanged(nameof(LoaderVersionApplicable));
        TaskExtensions.SafeFireAndForget(ReloadLoaderVersionsAsync(), "ReloadLoaderVersionsAsync");
    }

    private void ApplyVersionFilter()
    {
        Versions.Clear();
        // Release entries always pass; every other type passes only while ShowSnapshots is true.
        foreach (var v in _allVersions.Where(v => ShowSnapshots || v.Type == VersionType.Release))
            Versions.Add(v);
        // Becomes null when no entry passes the filter.
        SelectedVersion = Versions.FirstOrDefault();
    }

    private async Task ReloadLoaderVersionsAsync()
    {
        // Cancelling the previous token makes an earlier reload that is still awaiting discard its
        // results.
        _reloadCts?.Cancel();
        _reloadCts?.Dispose();
        var cts = new CancellationTokenSource();
        _reloadCts = cts;

        // Clearing happens before the early return, so Vanilla or a missing version leaves the
        // picker empty.
        LoaderVersions.Clear();
        SelectedLoaderVersion = null;
        if (SelectedVersion is null || SelectedLoaderKind == LoaderKind.Vanilla)
            return;

        try
        {
            var loaders = await _loaders.GetLoadersAsync(SelectedVersion.Id, SelectedLoaderKind, cts.Token);
            // A result that arrives after a newer reload has started is dropped here.
            if (cts.Token.IsCancellationRequested) return;
            foreach (var l in loaders)
                LoaderVersions.Add(l);
            // Prefers the first stable build; if none is stable it takes the first entry, and it
            // gives null for an empty list.
            SelectedLoaderVersion = LoaderVersions.FirstOrDefault(l => l.Stable) ?? LoaderVersions.FirstOrDefault();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Errors from a reload that a newer one has replaced are ignored, so they can't
            // overwrite the current state.
            if (!cts.Token.IsCancellationRequested)
                ErrorText = _loc["Wizard.Error"];
        }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // These checks run before IsBusy is set, so an early return leaves the busy state
        // unchanged.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorText = _loc["Wizard.Name.Required"];
            return;
        }
        if (SelectedVersion is null)
        {
            ErrorText = _loc["Wizard.Error"];
            return;
        }
        if (!LoaderSupport.IsSupported(SelectedLoaderKind))
        {
            ErrorText = _loc["Wizard.Error.UnsupportedLoader"];
            return;
        }

        IsBusy = true;
        ErrorText = null;
        try
        {
            var vanilla = SelectedLoaderKind == LoaderKind.Vanilla;
            // For a non-Vanilla kind, the lowercased enum name is sent as the loader, and the
            // version can still be null if no build was selected; Vanilla sends null for both.
            var request = new CreateInstanceRequest
            {
                Name = Name.Trim(),
                Version = SelectedVersion.Id,
                Loader = vanilla ? null : SelectedLoaderKind.ToString().ToLowerInvariant(),
                LoaderVersion = vanilla ? null : SelectedLoaderVersion?.Version,
                MemoryMax = MemoryMaxMb > 0 ? MemoryMaxMb : null,
            };
            await _instances.CreateAsync(request);
            // Raised only after the store call finishes without throwing.
            Succeeded?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            ErrorText = _loc["Wizard.Error"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke(this, EventArgs.Empty);
    }
}
