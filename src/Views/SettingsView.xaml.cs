/*
 * Code-behind for the settings page; it only loads the XAML.
 */
namespace Launcher.App.Views;

using System.Windows.Controls;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
