namespace Launcher.App.Views;

using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;

/// <summary>
/// Quick-setup chat (<see cref="QuickSetupViewModel"/> drives it). Keeps the
/// transcript scrolled to the newest message as the conversation grows.
/// </summary>
public partial class QuickSetupView : UserControl
{
    /// <summary>
    /// Handlers are wired here, but the collection subscription waits for Loaded so an unloaded
    /// view holds no handler on the view model's messages.
    /// </summary>
    public QuickSetupView()
    {
        this.InitializeComponent();
        this.DataContextChanged += this.OnDataContextChanged;
        this.Loaded += this.OnLoaded;
        this.Unloaded += this.OnUnloaded;
    }

    private QuickSetupViewModel? _vm;

    /// <summary>
    /// Only a QuickSetupViewModel is kept; any other DataContext leaves the view with nothing to
    /// follow. A loaded view moves its subscription from the old view model to the new one.
    /// </summary>
    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        this.OnUnloaded(sender, new RoutedEventArgs());
        this._vm = e.NewValue as QuickSetupViewModel;
        if (this.IsLoaded)
        {
            this.OnLoaded(sender, new RoutedEventArgs());
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (this._vm == null)
        {
            return;
        }

        // Removing before adding keeps exactly one subscription when the view is loaded more than
        // once, for example on returning to the page.
        this._vm.Messages.CollectionChanged -= this.OnMessagesChanged;
        this._vm.Messages.CollectionChanged += this.OnMessagesChanged;
        // Jumps to the newest message that arrived while the view was not loaded.
        this.Transcript?.ScrollToEnd();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (this._vm == null)
        {
            return;
        }

        // Detaching here stops the view model from keeping an unloaded view alive and scrolling
        // it.
        this._vm.Messages.CollectionChanged -= this.OnMessagesChanged;
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) => this.Transcript?.ScrollToEnd();
}
