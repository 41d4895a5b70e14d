namespace Launcher.App.Services;

public enum UpdateCheckResult
{
    NotInstalled,
    UpToDate,
    UpdateReadyOnExit,
    AlreadyChecking,
    CheckFailed,
    DownloadFailed,
}

/// <summary>The launcher's self-update: check and silent download, applied on exit or on restart.</summary>
public interface IUpdateService
{
    event EventHandler<UpdateFlowEventArgs>? FlowChanged;

    bool IsInstalled { get; }

    string? CurrentVersion { get; }

    Task<UpdateCheckResult> CheckAsync();

    void RestartNow();

    void ArmApplyOnExit();
}

/// <summary>Whether the running version is below the published minimum.</summary>
public interface IMinimumVersionGate
{
    Task<MinimumVersionVerdict> CheckAsync(CancellationToken ct = default);
}

public enum CrashConsentChoice
{
    Dismiss,
    Send,
}

/// <summary>Asks the player whether the last crash log may be sent.</summary>
public interface ICrashConsentPrompt
{
    CrashConsentChoice Ask(string reportPath);
}

/// <summary>The anonymous acquisition and activation funnel.</summary>
public interface IFunnelTelemetry
{
    void Track(Launcher.Core.Diagnostics.FunnelStep step, string? detail = null);
}
