/*
 * Wraps one skin library entry for a library card. The name text, the added text and the owner's
 * shared commands are fixed at construction. The body preview starts null and is set once
 * LoadImageAsync finishes.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Controls;
using Launcher.Core.Localization;
using Launcher.Core.MinecraftServices;

namespace Launcher.App.ViewModels;

/// <summary>One card of the skin library: its name, when it was added, a body preview and its three actions.</summary>
public sealed partial class SkinLibraryItemViewModel : ObservableObject
{
    public SkinLibraryItemViewModel(
        SkinLibraryEntry entry,
        string addedText,
        ILocalizationService loc,
        IAsyncRelayCommand<SkinLibraryItemViewModel?> apply,
        IAsyncRelayCommand<SkinLibraryItemViewModel?> delete,
        IAsyncRelayCommand<SkinLibraryItemViewModel?> rename)
    {
        Entry = entry;
        AddedText = addedText;
        // An entry with a null or empty name is shown under the localized "unnamed" label.
        DisplayName = string.IsNullOrEmpty(entry.Name) ? loc["McProfile.Skin.Library.Unnamed"] : entry.Name;
        // The three commands come from the owner, and each takes a card of this type as its
        // parameter.
        ApplyCommand = apply;
        DeleteCommand = delete;
        RenameCommand = rename;
    }

    public SkinLibraryEntry Entry { get; }

    public string DisplayName { get; }

    public string AddedText { get; }

    public IAsyncRelayCommand<SkinLibraryItemViewModel?> ApplyCommand { get; }

    public IAsyncRelayCommand<SkinLibraryItemViewModel?> DeleteCommand { get; }

    public IAsyncRelayCommand<SkinLibraryItemViewModel?> RenameCommand { get; }

    [ObservableProperty]
    private ImageSource? _preview;

    /// <summary>
    /// Preview stays null until the body image has loaded. It is then set once, which notifies the
    /// bound image.
    /// </summary>
    public async Task LoadImageAsync(string pngPath) => Preview = await SkinAvatar.LoadBodyAsync(pngPath, DisplayName);
}
