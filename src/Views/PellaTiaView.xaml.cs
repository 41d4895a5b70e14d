/*
 * Plain code-behind for this view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Launcher.App.Views;

public partial class PellaTiaView : UserControl
{
    public PellaTiaView()
    {
        InitializeComponent();
    }
}
