using CommunityToolkit.Mvvm.ComponentModel;

namespace Launcher.App.ViewModels;

/// <summary>The sign-in page's type, for the quick setup's "go to accounts", while LoginViewModel.cs waits on the
/// sign-in services; once that file compiles, the two declarations join into one class.</summary>
public sealed partial class LoginViewModel : ObservableObject;
