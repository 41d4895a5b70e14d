/*
 * Asks whether a crash report should be sent. Initialize stores the report path, the view button
 * opens that file through the shell if it exists, and the send and dismiss buttons set Choice and
 * DialogResult and then close; closing any other way leaves Choice at Dismiss.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Launcher.App.Services;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class CrashConsentDialog : FluentWindow
{
    private string _reportPath = "";

    public CrashConsentChoice Choice { get; private set; } = CrashConsentChoice.Dismiss;

    public CrashConsentDialog()
    {
        InitializeComponent();
    }

    public void Initialize(string reportPath)
    {
        _reportPath = reportPath;
    }

    private void OnView(object sender, RoutedEventArgs e)
    {
        // Any failure to open the file is swallowed, leaving the dialog open and Choice unchanged.
        try
        {
            if (File.Exists(_reportPath))
            {
                Process.Start(new ProcessStartInfo(_reportPath) { UseShellExecute = true });
            }
        }
        catch
        {
        }
    }

    private void OnSend(object sender, RoutedEventArgs e)
    {
        Choice = CrashConsentChoice.Send;
        DialogResult = true;
        Close();
    }

    private void OnDismiss(object sender, RoutedEventArgs e)
    {
        Choice = CrashConsentChoice.Dismiss;
        DialogResult = false;
        Close();
    }
}
