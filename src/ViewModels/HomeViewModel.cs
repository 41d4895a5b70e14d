using CommunityToolkit.Mvvm.ComponentModel;

namespace Launcher.App.ViewModels;

/// <summary>The home page: hosts the library of instances as a tab.</summary>
public sealed partial class HomeViewModel : ObservableObject
{
    public HomeViewModel(InstallationsViewModel library) => Library = library;

    public InstallationsViewModel Library { get; }

    [ObservableProperty]
    private bool _isLibrarySelected = true;

    /// <summary>The page a signed-in player starts on; the library is the only one Home has, with or without history.</summary>
    public void ShowStartup(bool withHistory) => ShowLibrary();

    public void ShowLibrary() => IsLibrarySelected = true;
}
