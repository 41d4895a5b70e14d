using CommunityToolkit.Mvvm.ComponentModel;

namespace Launcher.App.ViewModels;

/// <summary>The home page: the library of instances and the AI quick setup, as two tabs.</summary>
public sealed partial class HomeViewModel : ObservableObject
{
    public HomeViewModel(InstallationsViewModel library, QuickSetupViewModel quickSetup)
    {
        Library = library;
        QuickSetup = quickSetup;
    }

    public InstallationsViewModel Library { get; }

    public QuickSetupViewModel QuickSetup { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsQuickSetupSelected))]
    private bool _isLibrarySelected = true;

    public bool IsQuickSetupSelected
    {
        get => !IsLibrarySelected;
        set => IsLibrarySelected = !value;
    }

    /// <summary>The page a signed-in player starts on: the library when they have played, else the quick setup.</summary>
    public void ShowStartup(bool withHistory) => IsLibrarySelected = withHistory;

    public void ShowLibrary() => IsLibrarySelected = true;
}
