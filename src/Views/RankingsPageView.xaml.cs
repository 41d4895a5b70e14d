/*
 * Code-behind for the rankings page; it only loads the XAML.
 */
namespace Launcher.App.Views;

using System.Windows.Controls;

/// <summary>Rankings / leaderboard page.</summary>
public partial class RankingsPageView : UserControl
{
    public RankingsPageView() => InitializeComponent();
}
