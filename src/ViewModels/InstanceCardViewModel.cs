using System.IO;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods;
using Application = System.Windows.Application;

namespace Launcher.App.ViewModels;

/// <summary>One instance rendered as a card in the list. It reflects the runtime state ("Play"/"Stop"); the launch itself goes through <see cref="IGameLauncher"/>.</summary>
public sealed partial class InstanceCardViewModel : ObservableObject, IDisposable
{
    private readonly IGameLauncher _launcher;
    private readonly ILocalizationService _loc;
    private readonly IInstanceStore _instances;
    private readonly IMrpackExporter _exporter;
    private readonly IDialogService _dialogs;
    private readonly IJavaProvisioner _javaProvisioner;

    // Cancels the current launch preparation. Once the game process is running,
    // there is nothing left to cancel.
    private CancellationTokenSource? _launchCts;

    public InstanceCardViewModel(
        Instance model,
        IGameLauncher launcher,
        ILocalizationService loc,
        IInstanceStore instances,
        IMrpackExporter exporter,
        IDialogService dialogs,
        IJavaProvisioner javaProvisioner)
    {
        Model = model;
        _launcher = launcher;
        _loc = loc;
        _instances = instances;
        _exporter = exporter;
        _dialogs = dialogs;
        _javaProvisioner = javaProvisioner;

        // The launcher may already know this instance (a launch was in progress before the card was rebuilt).
        _isRunning = launcher.IsRunning(model.Id);

        // These handlers keep the card reachable from the launcher until Dispose removes them.
        _launcher.Started += OnStarted;
        _launcher.Exited += OnExited;
    }

    public Instance Model { get; private set; }

    /// <summary>Shows the instance as stored now (a card kept while busy across a rebuild of the list).</summary>
    public void Refresh(Instance model)
    {
        Model = model;
        OnPropertyChanged(string.Empty);
    }

    public string Id => Model.Id;
    public string Name => Model.Name;
    public string Color => Model.Color;

    /// <summary>"Fabric 1.21.1", or just the version for a vanilla instance.</summary>
    public string VersionLabel
    {
        get
        {
            var loader = Model.Loader;
            // A null or empty loader means vanilla, so the label is just the version.
            return string.IsNullOrEmpty(loader) ? Model.Version : $"{Capitalize(loader)} {Model.Version}";
        }
    }

    /// <summary>Whether the instance has mods that are still pending installation.</summary>
    public bool HasPendingMods => Model.PendingInstall?.Mods.Count > 0;

    public int PendingModCount => Model.PendingInstall?.Mods.Count ?? 0;

    /// <summary>The instance's loader is not supported by the launcher: the Play button stays inactive.</summary>
    public bool IsLoaderUnsupported => !LoaderSupport.IsSupported(Model.Loader);

    /// <summary>Exit code of the last completed game.</summary>
    public int LastExitCode { get; private set; }

    public bool CanPlay => !IsBusy && !IsRunning && !IsLoaderUnsupported;

    /// <summary>The progress bar is shown while the card is busy.</summary>
    public bool ShowProgress => IsBusy;

    /// <summary>The cancel button is shown while the launch is being prepared.</summary>
    public bool CanCancelLaunch => IsBusy && !IsRunning;

    public bool CanExport => !IsBusy;

    /// <summary>
    /// Stop is enabled only while running, so its command state must follow this flag.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPlay), nameof(CanCancelLaunch)), NotifyCanExecuteChangedFor(nameof(PlayCommand), nameof(StopCommand), nameof(CancelLaunchCommand))]
    private bool _isRunning;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPlay), nameof(ShowProgress), nameof(CanExport), nameof(CanCancelLaunch)), NotifyCanExecuteChangedFor(nameof(PlayCommand), nameof(ExportCommand), nameof(CancelLaunchCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private double _progressValue;

    /// <summary>true while the total volume is unknown.</summary>
    [ObservableProperty]
    private bool _isProgressIndeterminate = true;

    [ObservableProperty]
    private bool _hasCrashed;

    [ObservableProperty]
    private bool _isJavaMissing;

    /// <summary>Which Java version the missing runtime was required to be (e.g. 8, 17, 21) — shown in the card and used for the download button's label.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(JavaDownloadLabel))]
    private int _requiredJavaMajor;

    public string JavaDownloadLabel => string.Format(_loc["Java.Download.Button"], RequiredJavaMajor);

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        IsBusy = true;
        HasCrashed = false;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        IsJavaMissing = false;
        StatusText = _loc["Play.Status.Preparing"];

        // Each launch gets a fresh source. The previous one is disposed first so repeated launches
        // do not accumulate undisposed sources.
        _launchCts?.Dispose();
        _launchCts = new CancellationTokenSource();

        var progress = new Progress<LaunchProgress>(OnProgress);

        try
        {
            await _launcher.LaunchAsync(Model.Id, null, Model.JoinServer, progress, _launchCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the card's own cancel button: this is not an error,
            // so keep it out of the error text below.
            StatusText = _loc["Play.Status.Cancelled"];
        }
        catch (JavaOverrideIncompatibleException ex)
        {
            // The instance's own pinned JavaPath is too old for this modpack.
            RequiredJavaMajor = ex.RequiredMajor;
            IsJavaMissing = true;   // reuses the same Java card
            StatusText = ex.Localize(_loc);
        }
        catch (JavaNotFoundException ex)
        {
            // Show the required Java version and offer to download it.
            RequiredJavaMajor = ex.RequiredMajor;
            IsJavaMissing = true;
            StatusText = ex.Localize(_loc);
        }
        catch (LaunchException ex)
        {
            StatusText = ex.Localize(_loc);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Stop()
    {
        _launcher.Stop(Model.Id);
    }

    /// <summary>
    /// Cancels the preparation for this instance (see <see cref="CanCancelLaunch"/>).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelLaunch))]
    private void CancelLaunch()
    {
        try
        {
            // Dispose disposes this source without clearing the field, so a cancel after Dispose
            // throws ObjectDisposedException. There is nothing left to cancel then, so it is
            // swallowed.
            _launchCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>Points the instance at a <c>java.exe</c> the user picked themselves — the quick escape hatch for someone who already has the right JDK installed or unpacked somewhere, without a managed download.</summary>
    [RelayCommand]
    private async Task BrowseJavaAsync()
    {
        try
        {
            var path = _dialogs.PickFile(_loc["Java.Browse.Pick"], "Java (java.exe;javaw.exe)|java.exe;javaw.exe|All files (*.*)|*.*");
            if (path is null)
            {
                // A cancelled dialog changes nothing and does not relaunch.
                return;
            }

            // The picked file is pinned as the instance's Java path. Only if that succeeds is the
            // Java prompt cleared and the launch retried.
            await _instances.UpdateAsync(Model.Id, new InstanceUpdate { JavaPath = path });
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
            return;
        }

        IsJavaMissing = false;
        await PlayAsync();
    }

    /// <summary>
    /// Downloads the exact Java version this instance/modpack requires
    /// (<see cref="IJavaProvisioner"/>), clears the instance's pinned Java path and retries
    /// the launch — so someone in the "Java not found" state can recover without leaving
    /// the card at all.
    /// </summary>
    [RelayCommand]
    private async Task DownloadJavaAsync()
    {
        IsBusy = true;
        IsProgressIndeterminate = true;
        IsJavaMissing = false;
        StatusText = string.Format(_loc["Java.Downloading"], RequiredJavaMajor);

        JavaRuntime? runtime;
        try
        {
            // Any failure during provisioning is treated the same as "no runtime", so it ends in
            // the recoverable prompt below.
            runtime = await _javaProvisioner.EnsureAsync(RequiredJavaMajor);
        }
        catch
        {
            runtime = null;
        }

        if (runtime is null)
        {
            // There is no finally here, so every early return must clear the busy state itself.
            IsBusy = false;
            // The runtime is still missing — put the download prompt back so the failure is
            // recoverable rather than the card being left stranded.
            IsJavaMissing = true;
            StatusText = _loc["Java.Download.Failed"];
            return;
        }

        try
        {
            // Clear any previously pinned path, so the instance resolves the runtime from
            // its required version again (just downloaded, above).
            await _instances.UpdateAsync(Model.Id, new InstanceUpdate { ClearJavaPath = true });
        }
        catch (Exception ex)
        {
            IsBusy = false;
            IsJavaMissing = true;
            StatusText = ex.Message;
            return;
        }

        // PlayAsync sets IsBusy again, so the card stays busy from download through to launch.
        await PlayAsync();
    }

    private void OnProgress(LaunchProgress p)
    {
        // A total of 0 means the volume is unknown, so the bar is indeterminate and no percentage
        // is shown.
        IsProgressIndeterminate = p.Total == 0;
        // The bar uses a 0–100 scale: a fraction of 0.42 gives 42.
        ProgressValue = p.Fraction * 100.0;
        // Unrecognised phases fall back to the generic "preparing" text instead of failing.
        var key = p.Phase switch
        {
            "installing" => "Play.Status.Installing",
            "core-mod" => "Play.Status.CoreMod",
            "client" => "Play.Status.Client",
            "libraries" => "Play.Status.Libraries",
            "assets" => "Play.Status.Assets",
            "loader" => "Play.Status.Loader",
            "launching" => "Play.Status.Launching",
            _ => "Play.Status.Preparing"
        };
        // P0 formats the fraction itself as a percentage, e.g. 0.42 gives "42 %" (spacing depends
        // on culture).
        StatusText = p.Total > 0 ? $"{_loc[key]} {p.Fraction:P0}" : _loc[key];
    }

    private void OnStarted(object? sender, GameStartedEventArgs e)
    {
        // The launcher raises events for every instance, and each card subscribes, so events for
        // other instances are ignored.
        if (e.InstanceId != Model.Id)
        {
            return;
        }

        // Started and Exited may be raised on a non-UI thread. The bound properties are therefore
        // set through the dispatcher.
        RunOnUi(() =>
        {
            IsBusy = false;
            // The environment is ready and the game has actually started: preparation is no longer
            // cancellable — the subsequent Stop flow takes over.
            IsRunning = true;
            StatusText = _loc["Play.Status.Running"];
        });
    }

    private void OnExited(object? sender, GameExitedEventArgs e)
    {
        if (e.InstanceId != Model.Id)
        {
            return;
        }

        RunOnUi(() =>
        {
            IsRunning = false;
            LastExitCode = e.ExitCode;
            HasCrashed = e.Crashed;
            // A clean exit clears the status line. Only a crash leaves text on the card.
            StatusText = e.Crashed ? _loc["Play.Status.Crashed"] : null;
        });
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // For example, "My Pack" at version 1.21.1 suggests "My Pack-1.21.1.mrpack".
        var suggested = SafeFileName(Name) + "-" + Model.Version + ".mrpack";
        var path = _dialogs.PickSaveFile(_loc["Export.Dialog.Title"], _loc["Export.Dialog.Filter"], suggested);
        if (path is null)
        {
            return;
        }

        IsBusy = true;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        StatusText = _loc["Export.Status.Hashing"];

        var progress = new Progress<ExportProgress>(OnExportProgress);
        try
        {
            var result = await _exporter.ExportAsync(Model.Id, path, new MrpackExportOptions(), progress);
            StatusText = null;
            // Reports how many files the pack references and how many it bundles inside the
            // archive.
            _dialogs.Alert(string.Format(_loc["Export.Done"], result.FilesReferenced, result.FilesBundled), _loc["Export.Dialog.Title"]);
        }
        catch (Exception ex)
        {
            StatusText = _loc["Export.Failed"];
            _dialogs.Alert(ex.Message, _loc["Export.Failed"]);
        }
        finally
        {
            IsBusy = false;
            // A successful export clears the status, so a card whose game is still running gets
            // its "running" text back. A failure keeps its own message.
            if (IsRunning && StatusText is null)
            {
                StatusText = _loc["Play.Status.Running"];
            }
        }
    }

    private void OnExportProgress(ExportProgress p)
    {
        IsProgressIndeterminate = p.Total == 0;
        ProgressValue = p.Fraction * 100.0;
        var key = p.Phase switch
        {
            "hashing" => "Export.Status.Hashing",
            "resolving" => "Export.Status.Resolving",
            "writing" => "Export.Status.Writing",
            _ => "Export.Status.Hashing"
        };
        StatusText = p.Total > 0 ? $"{_loc[key]} {p.Fraction:P0}" : _loc[key];
    }

    private static void RunOnUi(Action action)
    {
        // With no application, or when already on the UI thread, the action runs inline. Invoke
        // blocks the caller until the UI thread has run it.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(action);
        }
        else
        {
            action();
        }
    }

    public void Dispose()
    {
        _launcher.Started -= OnStarted;
        _launcher.Exited -= OnExited;
        // Disposing the card also cancels a preparation still in progress.
        _launchCts?.Cancel();
        _launchCts?.Dispose();
    }

    /// <summary>
    /// "fabric" becomes "Fabric". An empty string is returned unchanged, avoiding an index error.
    /// </summary>
    private static string Capitalize(string value) => value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>The instance name with file-unsafe characters replaced — the save dialog should open with a reasonable default, not reject the suggestion itself.</summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // For example, "Mods: Test" becomes "Mods_ Test". A name that is empty or only whitespace
        // after trimming falls back to "instance".
        var safe = new string([.. name.Select(c => invalid.Contains(c) ? '_' : c)]).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "instance" : safe;
    }
}
