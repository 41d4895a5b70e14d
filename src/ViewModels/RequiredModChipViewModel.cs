using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Minecraft;

namespace Launcher.App.ViewModels;

/// <summary>A toggle chip for one server-required client mod of the game preferences.</summary>
public sealed partial class RequiredModChipViewModel : ObservableObject
{
    private readonly Action _onToggled;
    private bool _silent;

    [ObservableProperty]
    private bool _isSelected;

    public RequiredModChipViewModel(RequiredModSpec spec, Action onToggled)
    {
        Slug = spec.Slug;
        Name = spec.Name;
        _onToggled = onToggled;
    }

    public string Slug { get; }

    public string Name { get; }

    /// <summary>Sets the selection without reporting it (restoring the saved state).</summary>
    public void SetSelectedSilently(bool selected)
    {
        _silent = true;
        IsSelected = selected;
        _silent = false;
    }

    partial void OnIsSelectedChanged(bool value)
    {
        if (!_silent)
        {
            _onToggled();
        }
    }
}
