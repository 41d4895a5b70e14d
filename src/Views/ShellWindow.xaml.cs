/*
 * Runs the main window. It binds the shell view model and fades the page host in whenever
 * navigation changes the current view model. It also switches the sidebar between a full panel and
 * a narrow rail. The sidebar state is read from LauncherSettings at startup and saved again each
 * time the user toggles it. An AmbientSceneController is built over the window and follows the
 * scene service's enabled flag.
 */
namespace Launcher.App.Views;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core.Authentication;
using Launcher.Core.Config;
using Wpf.Ui.Controls;

/// <summary>
/// The main window. It hosts page navigation, a collapsible sidebar, the ambient backdrop and overlays.
/// </summary>
public partial class ShellWindow : FluentWindow
{
    private readonly INavigationService _navigation;
    private readonly LauncherSettings _settings;
    private readonly AmbientSceneController _scene;

    public ShellWindow(ShellViewModel viewModel, LauncherSettings settings, IPellaTiaApiClient api, AmbientSceneService sceneService)
    {
        this.InitializeComponent();
        this.DataContext = viewModel;
        this._settings = settings;
        this._navigation = viewModel.Navigation;
        this._navigation.PropertyChanged += this.OnNavigationChanged;
        // Applies the saved state without saving it again. It must come after InitializeComponent,
        // because it touches named elements.
        this.ApplySidebarCollapsed(this._settings.SidebarCollapsed);
        this._scene = new AmbientSceneController(this, api, this._navigation, settings.AmbientScene);
        sceneService.EnabledChanged += enabled => this._scene.SetEnabled(enabled, false);
    }

    private void CollapseSidebar_Click(object sender, RoutedEventArgs e) => this.SetSidebarCollapsed(true);

    private void ExpandSidebar_Click(object sender, RoutedEventArgs e) => this.SetSidebarCollapsed(false);

    private void SetSidebarCollapsed(bool collapsed)
    {
        this.ApplySidebarCollapsed(collapsed);
        // Saved on every click, so the next launch starts with the same sidebar state.
        this._settings.SidebarCollapsed = collapsed;
        this._settings.Save();
    }

    private void ApplySidebarCollapsed(bool collapsed)
    {
        this.SidebarPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        this.SidebarRail.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;

        // A collapsed GridSplitter would stay logically focusable and steal Tab focus from the page.
        this.SidebarSplitter.IsEnabled = !collapsed;

        // When collapsed, the column is pinned at exactly 46 by setting both limits. Expanding
        // resets the width to 240 within a 200–420 drag range, so a width the user dragged earlier
        // is not restored.
        if (collapsed)
        {
            this.SidebarColumn.MinWidth = 46;
            this.SidebarColumn.MaxWidth = 46;
            this.SidebarColumn.Width = new GridLength(46);
        }
        else
        {
            this.SidebarColumn.MinWidth = 200;
            this.SidebarColumn.MaxWidth = 420;
            this.SidebarColumn.Width = new GridLength(240);
        }
    }

    /// <summary>Subtle opacity fade on each page switch. Collapses to an instant swap when the OS
    /// has client-area animations disabled (Windows "Animation effects" off).</summary>
    private void OnNavigationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Services.INavigationService.CurrentViewModel))
        {
            this.FadeInPage();
        }
    }

    private void OnBlockedQuit(object sender, RoutedEventArgs e) => System.Windows.Application.Current?.Shutdown();

    private void FadeInPage()
    {
        // With animations off, the opacity is set straight to 1, so the new page appears at once
        // without a fade.
        if (!SystemParameters.ClientAreaAnimation)
        {
            this.PageHost.Opacity = 1;
            return;
        }

        // Each page switch restarts the fade from 0 to 1 over 140 ms and replaces any fade still
        // running.
        this.PageHost.BeginAnimation(
            UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
    }
}
