/*
 * Turns self-update flow events into bindable state for the update banner, the force-update block
 * card and the taskbar progress bar. The constructor subscribes to flow and culture changes, and
 * both handlers run on the UI thread. Apply records the last state and version, sets the flags for
 * that state, and rebuilds Message. EnterBlockedState raises the block card on its own. Dismiss
 * keeps the banner hidden until the flow reaches Ready or the blocked state is entered.
 */
using System.Windows.Shell;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Localization;

namespace Launcher.App.ViewModels;

/// <summary>
/// The whole self-update UX at once: shown-banner state for every update level, the user's
/// dismiss, and the taskbar-progress mirror. Subscribes to the flow state in the ctor rather
/// than the shell.
/// </summary>
public sealed partial class UpdateBannerViewModel : ObservableObject
{
    private readonly IUpdateService _updates;
    private readonly ILocalizationService _loc;

    private UpdateFlowState _state;
    private string? _version;
    private bool _dismissed;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private bool _isReady;

    [ObservableProperty]
    private int _percent;

    [ObservableProperty]
    private string _message = "";

    /// <summary>The force-update block card (non-dismissible).</summary>
    [ObservableProperty]
    private bool _isBlocked;

    [ObservableProperty]
    private string _blockedBody = "";

    [ObservableProperty]
    private TaskbarItemProgressState _taskbarState;

    [ObservableProperty]
    private double _taskbarValue;

    public UpdateBannerViewModel(IUpdateService updates, ILocalizationService loc)
    {
        _updates = updates;
        _loc = loc;
        // The services may raise events off the UI thread, so each handler is marshalled before it
        // touches bound properties.
        _updates.FlowChanged += (_, e) => RunOnUi(() => Apply(e));
        _loc.CultureChanged += (_, _) => RunOnUi(RefreshMessage);
    }

    /// <summary>Force-update block: blocked card up, banner only while an update is downloading or ready.</summary>
    public void EnterBlockedState(string? minimum, string? serverMessage)
    {
        // A non-blank server message wins. Otherwise the localized template is filled with the
        // current and minimum versions, with "?" standing in for either one when it is null.
        BlockedBody = !string.IsNullOrWhiteSpace(serverMessage)
            ? serverMessage
            : string.Format(_loc["Update.Blocked.Body"], _updates.CurrentVersion ?? "?",
                minimum ?? "?");
        IsBlocked = true;
        _dismissed = false;
        // The banner reappears here only if a download is running or ready, because any earlier
        // dismissal was just cleared.
        IsVisible = IsDownloading || IsReady;
    }

    private void Apply(UpdateFlowEventArgs e)
    {
        _state = e.State;
        _version = e.Version;
        switch (e.State)
        {
            case UpdateFlowState.Downloading:
                IsDownloading = true;
                IsReady = false;
                Percent = e.Percent;
                TaskbarState = TaskbarItemProgressState.Normal;
                // This maps the 0–100 percent to the taskbar's 0–1 range, so 42 becomes 0.42.
                TaskbarValue = e.Percent / 100.0;
                // Progress ticks leave a user dismissal in place.
                IsVisible = !_dismissed;
                break;
            case UpdateFlowState.Ready:
                IsDownloading = false;
                IsReady = true;
                Percent = 100;
                TaskbarState = TaskbarItemProgressState.None;
                TaskbarValue = 0;
                _dismissed = false; // ready always surfaces
                IsVisible = true;
                break;
            // Any other state clears the progress flags and hides the banner. It keeps _dismissed
            // as it is.
            default:
                IsDownloading = false;
                IsReady = false;
                IsVisible = false;
                TaskbarState = TaskbarItemProgressState.None;
                TaskbarValue = 0;
                break;
        }
        RefreshMessage();
    }

    private void RefreshMessage()
    {
        // The message is rebuilt from the stored state and version, so a culture change can
        // re-render it without a new flow event.
        Message = _state switch
        {
            UpdateFlowState.Ready => string.Format(_loc["Update.Banner.Ready"], _version),
            UpdateFlowState.Downloading => string.Format(_loc["Update.Banner.Downloading"], _version),
            _ => ""
        };
    }

    [RelayCommand]
    private void RestartNow() => _updates.RestartNow();

    [RelayCommand]
    private void Dismiss()
    {
        _dismissed = true;
        IsVisible = false;
    }

    private static void RunOnUi(Action action)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // With no Application or dispatcher, the action runs inline on the caller's thread.
        if (d is not null && !d.CheckAccess()) d.Invoke(action);
        else action();
    }
}
