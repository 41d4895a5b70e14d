/*
 * Sets the pearl-purchase view model as the window's data context and forwards the account to it,
 * so Initialize should run before the user buys.
 */
using Launcher.App.ViewModels;
using Launcher.Core.Accounts;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class BuyPearlsDialog : FluentWindow
{
    private readonly BuyPearlsViewModel _viewModel;

    public BuyPearlsDialog(BuyPearlsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    public void Initialize(Account account) => _viewModel.Initialize(account);
}
