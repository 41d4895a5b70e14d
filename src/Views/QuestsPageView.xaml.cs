/*
 * Code-behind for the quests page that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Launcher.App.Views;

public partial class QuestsPageView : UserControl
{
    public QuestsPageView()
    {
        InitializeComponent();
    }
}
