using System.Windows;
using System.Windows.Controls;

namespace Launcher.App.Views;

public partial class InstallationsView : UserControl
{
    public InstallationsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the instance's context menu anchored at the clicked overflow
    /// button.
    /// </summary>
    private void InstanceOverflow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.ContextMenu is { } menu)
        {
            // Setting PlacementTarget anchors the menu to the button, since a left click does not
            // open a ContextMenu by itself.
            menu.PlacementTarget = element;
            menu.IsOpen = true;
        }
    }
}
