/*
 * Closes once the onboarding view model raises Completed, using the result it carries as
 * DialogResult.
 */
using Launcher.App.ViewModels;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class OnboardingWindow : FluentWindow
{
    public OnboardingWindow(OnboardingViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.Completed += (_, result) =>
        {
            DialogResult = result;
            Close();
        };
    }
}
