using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.App.Services;

/// <summary>ViewModel-first navigation without frames: callers request a VM which is constructed
/// via DI.</summary>
public interface INavigationService : INotifyPropertyChanged
{
    ObservableObject? CurrentViewModel { get; }

    void NavigateTo<TViewModel>() where TViewModel : ObservableObject;

    /// <summary>Navigates to <typeparamref name="TViewModel"/> and runs <paramref name="configure"/>
    /// on the resolved instance BEFORE <see cref="CurrentViewModel"/> is set, so the target screen
    /// renders with its parameters already applied.</summary>
    void NavigateTo<TViewModel>(System.Action<TViewModel> configure) where TViewModel : ObservableObject;
}

public sealed partial class NavigationService : ObservableObject, INavigationService
{
    private readonly IServiceProvider _services;

    [ObservableProperty]
    private ObservableObject? _currentViewModel;

    public NavigationService(IServiceProvider services) => _services = services;

    /// <summary>
    /// Each call resolves from the container, so the view model's registered lifetime decides
    /// whether the screen is new or reused with its earlier state.
    /// </summary>
    public void NavigateTo<TViewModel>() where TViewModel : ObservableObject
        => CurrentViewModel = _services.GetRequiredService<TViewModel>();

    public void NavigateTo<TViewModel>(System.Action<TViewModel> configure) where TViewModel : ObservableObject
    {
        var vm = _services.GetRequiredService<TViewModel>();
        configure(vm);
        // Assigned last so the change notification fires only after configure has run. If
        // configure throws, the current screen stays as it was.
        CurrentViewModel = vm;
    }
}
