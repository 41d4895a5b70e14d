/*
 * Backs the worlds page: it copies the view model's Invitation to and from the input's Password by
 * hand and manages keyboard focus. The view follows one view model at a time and reattaches on
 * DataContext change, Loaded and Unloaded. A flag stops the view's own writes to the input from
 * echoing back. When IsBusy turns false, focus returns to the last clicked control that registered
 * itself, or else to the refresh button.
 */
namespace Launcher.App.Views;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Launcher.App.ViewModels;

public partial class WorldsView : UserControl
{
    private WorldsViewModel? _viewModel;
    private bool _synchronizingInvitation;
    private Control? _restoreFocusAfterBusy;

    public WorldsView()
    {
        this.InitializeComponent();

        this.DataContextChanged += (_, args) => this.AttachViewModel(args.NewValue as WorldsViewModel);
        this.Loaded += (_, _) =>
        {
            this.AttachViewModel(this.DataContext as WorldsViewModel);

            // Once the dispatcher is idle, place keyboard focus on the page's primary action,
            // unless the button is hidden or disabled.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() =>
            {
                if (this.RefreshButton.IsVisible && this.RefreshButton.IsEnabled)
                {
                    System.Windows.Input.Keyboard.Focus(this.RefreshButton);
                }
            }));
        };
        this.Unloaded += (_, _) =>
        {
            this._restoreFocusAfterBusy = null;
            // Detaching with null also clears the input, because a missing view model syncs as an
            // empty string.
            this.AttachViewModel(null);
        };
    }

    private void AttachViewModel(WorldsViewModel? viewModel)
    {
        // Removing the old handler first stops a repeated attach of the same view model from
        // subscribing twice.
        if (this._viewModel != null)
        {
            this._viewModel.PropertyChanged -= this.ViewModelOnPropertyChanged;
        }

        this._viewModel = viewModel;
        if (this._viewModel != null)
        {
            this._viewModel.PropertyChanged += this.ViewModelOnPropertyChanged;
        }

        this.SynchronizeInvitation();
    }

    private void InvitationInput_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Skipped during SynchronizeInvitation; otherwise its own Password write would be pushed
        // back into the view model.
        if (!this._synchronizingInvitation && this._viewModel != null)
        {
            this._viewModel.Invitation = this.InvitationInput.Password;
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so both branches run.
        if (e.PropertyName is null or nameof(WorldsViewModel.Invitation))
        {
            this.SynchronizeInvitation();
        }

        if (e.PropertyName is null or nameof(WorldsViewModel.IsBusy))
        {
            this.RestoreFocusAfterBusyCompletion();
        }
    }

    private void RestoreFocusAfterBusyCompletion()
    {
        // Returns when there is no view model (null != false is true) or when it is still busy.
        if (this._viewModel?.IsBusy != false)
        {
            return;
        }

        // Restore focus once the dispatcher is idle and only when the source control is still
        // visible and enabled.
        var target = this._restoreFocusAfterBusy ?? this.RefreshButton;
        // Cleared before queuing, so the next completion without a fresh click falls back to
        // RefreshButton.
        this._restoreFocusAfterBusy = null;
        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() =>
        {
            if (target.IsVisible && target.IsEnabled)
            {
                System.Windows.Input.Keyboard.Focus(target);
            }
        }));
    }

    private void RestoreFocusAfterBusy_OnClick(object? sender, RoutedEventArgs e) =>
        this._restoreFocusAfterBusy = sender as Control;

    private void SynchronizeInvitation()
    {
        var invitation = this._viewModel?.Invitation ?? string.Empty;
        // Equal values are skipped, which avoids a needless Password write and PasswordChanged
        // round trip.
        if (this.InvitationInput.Password == invitation)
        {
            return;
        }

        this._synchronizingInvitation = true;
        try
        {
            this.InvitationInput.Password = invitation;
        }
        finally
        {
            this._synchronizingInvitation = false;
        }
    }
}
