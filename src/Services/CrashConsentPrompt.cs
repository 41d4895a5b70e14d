/*
 * Shows the crash-consent dialog for a report path and returns its choice. When called off the UI
 * thread, it first runs the dialog through the application dispatcher.
 */
using System.Windows;

namespace Launcher.App.Services;

public sealed class CrashConsentPrompt : ICrashConsentPrompt
{
    public CrashConsentChoice Ask(string reportPath)
    {
        System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => ShowDialog(reportPath));
        }
        return ShowDialog(reportPath);
    }

    private static CrashConsentChoice ShowDialog(string reportPath)
    {
        Launcher.App.Views.CrashConsentDialog dialog = new();
        dialog.Initialize(reportPath);
        Window? owner = Application.Current?.MainWindow;
        // An owner is set only when the main window is loaded and isn't the dialog itself.
        if (owner is not null && owner.IsLoaded && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
        }
        dialog.ShowDialog();
        return dialog.Choice;
    }
}
