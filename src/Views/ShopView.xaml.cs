/*
 * Code-behind for the shop view; it only loads the XAML.
 */
namespace Launcher.App.Views;

using System.Windows.Controls;

public partial class ShopView : UserControl
{
    public ShopView()
    {
        this.InitializeComponent();
    }
}
