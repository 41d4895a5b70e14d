/*
 * Review dialog whose approve and cancel buttons close it by setting DialogResult, and where
 * pressing Enter in the search box runs the DataContext's SearchCommand when allowed.
 */
using System.Windows;
using System.Windows.Input;
using Launcher.App.ViewModels;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class ModReviewDialog : FluentWindow
{
    public ModReviewDialog()
    {
        InitializeComponent();
    }

    private void OnApprove(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is marked handled even when no search runs, so it goes no further along the route.
        e.Handled = true;
        if (DataContext is ModReviewViewModel viewModel && viewModel.SearchCommand.CanExecute(null))
        {
            viewModel.SearchCommand.Execute(null);
        }
    }
}
