/*
 * Code-behind for the player profile page; it only loads the XAML.
 */
namespace Launcher.App.Views;

using System.Windows.Controls;

/// <summary>Player profile page.</summary>
public partial class PlayerProfileView : UserControl
{
    public PlayerProfileView() => InitializeComponent();
}
