namespace Launcher.App.ViewModels;

/// <summary>The steps of <see cref="MicrosoftLoginViewModel"/>'s sign-in.</summary>
public enum MicrosoftLoginPhase
{
    BrokerSignIn,
    FetchingCode,
    WaitingForUser,
    Completing,
    Failed,
    Done,
}
