/*
 * Hosts CreateInstanceViewModel and closes when it raises Succeeded (with DialogResult true) or
 * Cancelled; once the window has loaded, it runs the view model's LoadCommand if that command can
 * execute.
 */
using System.Windows;
using Launcher.App.ViewModels;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class CreateInstanceDialog : FluentWindow
{
    private readonly CreateInstanceViewModel _viewModel;

    public CreateInstanceDialog(CreateInstanceViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.Succeeded += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        viewModel.Cancelled += (_, _) => Close();

        Loaded += (_, _) =>
        {
            if (_viewModel.LoadCommand.CanExecute(null))
            {
                _viewModel.LoadCommand.Execute(null);
            }
        };
    }
}
