using Launcher.Core.Accounts;

namespace Launcher.App.Services;

/// <summary>Modal windows, message boxes and file pickers for view models and services.</summary>
public interface IDialogService
{
    Account? ShowMicrosoftSignIn();

    Account? ShowOfflineSignIn();

    bool ShowCreateInstance();

    void ShowInstanceMods(string instanceId);

    bool Confirm(string message, string title);

    void Alert(string message, string title);

    string? PickFile(string title, string filter);

    string? PickSaveFile(string title, string filter, string suggestedFileName);

    string? PromptText(string title, string label, string defaultValue = "");
}

/// <summary>A sign-in window: the account it added, null when cancelled.</summary>
public interface IAccountResultDialog
{
    Account? Result { get; }
}
