/*
 * Plain code-behind for the login view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Launcher.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
