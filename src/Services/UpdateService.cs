using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace Launcher.App.Services;

/// <summary>
/// Velopack-backed <see cref="IUpdateService"/>.
/// Checks the update feed and downloads any update silently. The downloaded release is applied
/// on the next quit of the launcher or right away when the user restarts from the UI.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>The release feed: a Velopack package/feed directory (local folder for testing,
    /// HTTP(S) URL in production).</summary>
    public const string DefaultFeedUrl = "https://updates.example/releases-dotnet";

    private readonly UpdateManager _manager;
    private UpdateInfo? _pending;
    private bool _armed;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _armLock = new();

    public UpdateService(string feedUrlOrPath = DefaultFeedUrl)
    {
        _manager = new UpdateManager(feedUrlOrPath);
    }

    public event EventHandler<UpdateFlowEventArgs>? FlowChanged;

    public bool IsInstalled => _manager.IsInstalled;

    public string? CurrentVersion => _manager.CurrentVersion?.ToString();

    public async Task<UpdateCheckResult> CheckAsync()
    {
        if (!_manager.IsInstalled)
            return UpdateCheckResult.NotInstalled;
        // A downloaded release already waits for the next quit; no new check/download cycle.
        if (_pending != null)
            return UpdateCheckResult.UpdateReadyOnExit;
        // WaitAsync(0) never queues: a second caller during a running check gets AlreadyChecking
        // instead of starting a parallel download.
        if (!await _gate.WaitAsync(0))
            return UpdateCheckResult.AlreadyChecking;
        try
        {
            UpdateInfo? updates;
            try
            {
                // Any failure of the feed check maps to CheckFailed; no flow event is raised, so
                // listeners keep their last state.
                updates = await _manager.CheckForUpdatesAsync();
            }
            catch
            {
                return UpdateCheckResult.CheckFailed;
            }
            if (updates == null)
            {
                Raise(UpdateFlowState.Idle, null, 0);
                return UpdateCheckResult.UpToDate;
            }

            var version = updates.TargetFullRelease.Version.ToString();
            Raise(UpdateFlowState.Downloading, version, 0);
            try
            {
                // Progress percentages are clamped to 0..100 before reaching listeners, so a
                // callback value of 105 is reported as 100.
                await _manager.DownloadUpdatesAsync(
                    updates,
                    percent => Raise(UpdateFlowState.Downloading, version, Math.Clamp(percent, 0, 100)),
                    CancellationToken.None);
            }
            catch
            {
                // A failed download resets listeners to Idle and leaves _pending null, so the next
                // CheckAsync retries from scratch.
                Raise(UpdateFlowState.Idle, null, 0);
                return UpdateCheckResult.DownloadFailed;
            }

            // Set only after a full download; from here on CheckAsync short-circuits to
            // UpdateReadyOnExit.
            _pending = updates;
            Raise(UpdateFlowState.Ready, version, 100);
            return UpdateCheckResult.UpdateReadyOnExit;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Apply the pending release now: the app shuts down and comes back updated.</summary>
    public void RestartNow()
    {
        if (!TryArm(restart: true))
            return;
        // Velopack relaunches the app once the updater finishes.
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>Apply the pending release the next time the launcher closes, without restart.</summary>
    public void ArmApplyOnExit() => TryArm(restart: false);

    private bool TryArm(bool restart)
    {
        // The lock plus _armed make arming one-shot: restart-now and apply-on-exit cannot both
        // register an updater.
        lock (_armLock)
        {
            if (_pending == null || _armed)
                return false;
            try
            {
                // waitExitThenApplyUpdates applies only after our process is gone: never mid-session.
                _manager.WaitExitThenApplyUpdates(_pending.TargetFullRelease, silent: true, restart);
                // Set only after the call returns, so a throwing registration leaves the service
                // armable for another attempt.
                _armed = true;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Raised on whatever thread the caller or download callback runs on; handlers that touch UI
    /// must marshal themselves.
    /// </summary>
    private void Raise(UpdateFlowState state, string? version, int percent) =>
        FlowChanged?.Invoke(this, new UpdateFlowEventArgs(state, version, percent));
}
