/*
 * Code-behind for the stats page; it only loads the XAML.
 */
namespace Launcher.App.Views;

using System.Windows.Controls;

/// <summary>Stats page.</summary>
public partial class StatsPageView : UserControl
{
    public StatsPageView() => InitializeComponent();
}
