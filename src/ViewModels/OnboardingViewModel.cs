/*
 * Runs the first-run tour. On construction it asks the migration service whether to offer the
 * import and records that onboarding was shown. Import and SkipImport both mark the offer as made
 * before doing anything else. Finish saves whether a first AI build should start, records
 * completion and raises Completed with true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Config;
using Launcher.Core.Diagnostics;
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

/// <summary>
/// The first-run tour: offers the previous launcher's import once, and primes the first AI build that
/// the quick setup starts once a session exists.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    private readonly MigrationService _migration;
    private readonly LauncherSettings _settings;
    private readonly IFunnelTelemetry _funnel;
    private readonly ILocalizationService _loc;

    [ObservableProperty] private bool _showImportOffer;
    [ObservableProperty] private string? _importStatusText;
    [ObservableProperty] private bool _buildFirstModpack = true;

    public OnboardingViewModel(MigrationService migration, LauncherSettings settings, IFunnelTelemetry funnel, ILocalizationService loc)
    {
        _migration = migration;
        _settings = settings;
        _funnel = funnel;
        _loc = loc;
        // Assigned to the field directly because nothing is bound yet during construction.
        _showImportOffer = migration.ShouldOfferOnOnboarding();
        funnel.Track(FunnelStep.OnboardingShown);
    }

    /// <summary>The tour's result, passed on as the window's dialog result.</summary>
    public event EventHandler<bool>? Completed;

    [RelayCommand]
    private async Task Import()
    {
        // Marked before the import runs, so a failed import is not offered again. ShowImportOffer
        // is left as it is, so the status text below it stays visible.
        _migration.MarkOffered();
        ImportStatusText = _loc["Settings.Import.Status.Importing"];
        try
        {
            // Any failure of the import is caught below and shown as the failed status.
            var result = await _migration.RunImportAsync();
            // The done text is filled with the number of imported accounts and instances.
            ImportStatusText = string.Format(_loc["Settings.Import.Status.Done"],
                result.Import.Accounts.Imported, result.Import.Instances.Imported);
        }
        catch
        {
            ImportStatusText = _loc["Settings.Import.Status.Failed"];
        }
    }

    [RelayCommand]
    private void SkipImport()
    {
        // Skipping marks the offer as made and hides it.
        _migration.MarkOffered();
        ShowImportOffer = false;
    }

    [RelayCommand]
    private void Finish()
    {
        // Stores the user's choice whether a first build should run. It is saved before completion
        // is tracked and Completed is raised.
        _settings.FirstBuildPending = BuildFirstModpack;
        _settings.Save();
        _funnel.Track(FunnelStep.OnboardingCompleted);
        Completed?.Invoke(this, true);
    }
}
