using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Launcher.App.ViewModels;

/// <summary>
/// Second step of the "add local instance" flow: the user names the instance before it is
/// registered. NewInstanceView renders it inline; AddInstanceCommand
/// awaits Succeeded/Cancelled via the prompt service.
/// </summary>
public sealed partial class TextPromptViewModel : ObservableObject
{
    [ObservableProperty]
    private string _label = "";

    [ObservableProperty]
    private string _text = "";

    /// <summary>
    /// Carries Text as it stands at submit; nothing checks it, so an empty or whitespace name is
    /// passed on.
    /// </summary>
    public event EventHandler<string>? Succeeded;
    public event EventHandler? Cancelled;

    /// <summary>(Re)arms the prompt with its label and pre-filled value before it is shown.</summary>
    public void Initialize(string label, string defaultValue)
    {
        Label = label;
        Text = defaultValue;
    }

    /// <summary>
    /// Submit and Cancel only raise events and never reset Label or Text; Initialize must run
    /// before each reuse.
    /// </summary>
    [RelayCommand]
    private void Submit() => Succeeded?.Invoke(this, Text);

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);
}
