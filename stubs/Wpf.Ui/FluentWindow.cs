// Stand-in for the WPF-UI package's FluentWindow (the registry here does not serve WPF-UI):
// a plain WPF window, so the launcher's windows keep their base class.
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}
