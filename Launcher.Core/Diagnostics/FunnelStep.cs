namespace Launcher.Core.Diagnostics;

/// <summary>The acquisition and activation funnel's steps.</summary>
public enum FunnelStep
{
    AppStarted,
    OnboardingShown,
    OnboardingCompleted,
}

public static class FunnelStepNames
{
    /// <summary>The step's name on the telemetry wire.</summary>
    public static string ToWire(FunnelStep step) => step switch
    {
        FunnelStep.AppStarted => "app_started",
        FunnelStep.OnboardingShown => "onboarding_shown",
        FunnelStep.OnboardingCompleted => "onboarding_completed",
        _ => step.ToString(),
    };
}
