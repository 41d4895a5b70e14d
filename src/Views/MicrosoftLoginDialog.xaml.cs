/*
 * Runs the Microsoft sign-in through MicrosoftLoginViewModel: on load it runs StartCommand if
 * allowed, Succeeded stores the account in Result and closes with DialogResult true, and Cancelled
 * closes without a result.
 */
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class MicrosoftLoginDialog : FluentWindow, IAccountResultDialog
{
    private readonly MicrosoftLoginViewModel _viewModel;

    public Account? Result { get; private set; }

    public MicrosoftLoginDialog(MicrosoftLoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.Succeeded += (_, account) =>
        {
            Result = account;
            DialogResult = true;
            Close();
        };
        viewModel.Cancelled += (_, _) => Close();
        // Every close, including one from the title bar, stops the view model's polling.
        Closing += (_, _) => _viewModel.CancelPolling();
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_viewModel.StartCommand.CanExecute(null))
        {
            _viewModel.StartCommand.Execute(null);
        }
    }
}
