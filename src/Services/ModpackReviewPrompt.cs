/*
 * Runs a modpack review as a modal dialog on the UI thread and turns how it closes into an
 * outcome. ReviewAsync moves the call onto the dispatcher when needed, ShowAsync builds and shows
 * the dialog, and CloseOpen closes whichever dialog _open currently holds.
 */
using System.Threading.Tasks;
using Launcher.App.ViewModels;
using Launcher.App.Views;
using Launcher.Core.Ai;
using Launcher.Core.Localization;
using Launcher.Core.Mods.Modrinth;

namespace Launcher.App.Services;

/// <summary>
/// Shows the advisor a proposed modpack for review before anything installs.
/// The dialog is owned by the main window when it is loaded. Close-without-
/// approving IS the decline.
/// </summary>
public sealed class ModpackReviewPrompt : IModpackReviewPrompt
{
    private readonly IModrinthClient _modrinth;
    private readonly ILocalizationService _loc;
    private ModReviewDialog? _open;

    public ModpackReviewPrompt(IModrinthClient modrinth, ILocalizationService loc)
    {
        _modrinth = modrinth;
        _loc = loc;
    }

    public async Task<ModpackReviewOutcome> ReviewAsync(ModpackProposal proposal)
    {
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
            return await await dispatcher.InvokeAsync(() => ShowAsync(proposal));
        return await ShowAsync(proposal);
    }

    private Task<ModpackReviewOutcome> ShowAsync(ModpackProposal proposal)
    {
        var vm = new ModReviewViewModel(proposal, _modrinth, _loc);
        var dialog = new ModReviewDialog { DataContext = vm };
        if (System.Windows.Application.Current?.MainWindow is { IsLoaded: true } main)
            dialog.Owner = main;
        _open = dialog;
        vm.LoadDescriptionsAsync();
        try
        {
            // ShowDialog blocks until the dialog closes; only a true result with CanApprove builds
            // an outcome, and any other close returns Declined.
            return Task.FromResult(
                dialog.ShowDialog() == true && vm.CanApprove
                    ? vm.BuildOutcome()
                    : ModpackReviewOutcome.Declined);
        }
        finally
        {
            // Cleared so a later CloseOpen finds nothing to close.
            _open = null;
        }
    }

    public void CloseOpen()
    {
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            // Re-runs this method synchronously on the UI thread.
            dispatcher.Invoke(CloseOpen);
            return;
        }
        _open?.Close();
    }
}
