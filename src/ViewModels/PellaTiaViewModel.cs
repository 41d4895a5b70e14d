using CommunityToolkit.Mvvm.ComponentModel;

namespace Launcher.App.ViewModels;

/// <summary>The server hub page (issue 11 gives it its content).</summary>
public partial class PellaTiaViewModel : ObservableObject;
