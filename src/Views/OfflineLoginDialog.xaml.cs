/*
 * Offline sign-in dialog: the view model's Succeeded event stores the account in Result and closes
 * with DialogResult true, and Cancelled closes without a result.
 */
using System.Windows;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class OfflineLoginDialog : FluentWindow, IAccountResultDialog
{
    public Account? Result { get; private set; }

    public OfflineLoginDialog(OfflineLoginViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.Succeeded += (_, account) =>
        {
            Result = account;
            DialogResult = true;
            Close();
        };
        viewModel.Cancelled += (_, _) => Close();
    }

    private void PasswordInput_Changed(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so each change is copied into the view model's
        // Password by hand.
        if (DataContext is OfflineLoginViewModel viewModel && sender is System.Windows.Controls.PasswordBox box)
        {
            viewModel.Password = box.Password;
        }
    }
}
