namespace Launcher.App.ViewModels;

// Names the Login page for the Shop's "go sign in" until the sign-in issue brings LoginViewModel.cs into the
// build; delete this file then (it also compiles beside it, as another part of the same class).
public sealed partial class LoginViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
