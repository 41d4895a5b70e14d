using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;

namespace Launcher.App.Views;

/// <summary>
/// The Minecraft account sections.
/// </summary>
public partial class MinecraftAccountSections : UserControl
{
    /// <summary>
    /// Code-behind loads the XAML and copies the activation password; the rest lives in bindings.
    /// </summary>
    public MinecraftAccountSections()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied to the view model by hand.
    /// </summary>
    private void ActPassword_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is AccountProfileViewModel viewModel && sender is PasswordBox box)
        {
            viewModel.ActPassword = box.Password;
        }
    }
}
