using System.Windows.Controls;

namespace Launcher.App.Views;

/// <summary>
/// The Minecraft account sections.
/// </summary>
public partial class MinecraftAccountSections : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; behaviour lives in bindings.
    /// </summary>
    public MinecraftAccountSections()
    {
        InitializeComponent();
    }
}
