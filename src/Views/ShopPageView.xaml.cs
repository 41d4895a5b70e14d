/*
 * Code-behind for the shop page; it only loads the XAML.
 */
namespace Launcher.App.Views;

using System.Windows;
using System.Windows.Controls;
using Launcher.Core.Localization;

public partial class ShopPageView : UserControl
{
    public ShopPageView() => this.InitializeComponent();
}
