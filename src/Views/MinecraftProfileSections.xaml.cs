/*
 * Handles the skin manager's drag and mouse events for the MinecraftProfileViewModel in the
 * DataContext: dragging a PNG shows a copy cursor and dropping it applies the skin, while hovering
 * a library card previews that skin and leaving ends the preview. The view model's async calls are
 * started without being awaited.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Launcher.App.ViewModels;

namespace Launcher.App.Views;

/// <summary>
/// The Minecraft Profile sections, including the skin manager. The viewmodel
/// arrives via the DataContext.
/// </summary>
public partial class MinecraftProfileSections : UserControl
{
    public MinecraftProfileSections()
    {
        InitializeComponent();
    }

    private MinecraftProfileViewModel? Vm => DataContext as MinecraftProfileViewModel;

    private void SkinDragOver(object sender, DragEventArgs e)
    {
        e.Effects = DroppedPng(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
        // Marked handled so handlers further along the event route do not see it.
        e.Handled = true;
    }

    private void SkinDrop(object sender, DragEventArgs e)
    {
        if (Vm is { } vm && DroppedPng(e) is { } path)
        {
            _ = vm.ApplySkinFileAsync(path);
        }

        e.Handled = true;
    }

    /// <summary>The first dropped PNG file, or null if none was dropped.</summary>
    private static string? DroppedPng(DragEventArgs e)
    {
        // Only the first path is checked, so a.png followed by b.txt is accepted while b.txt
        // followed by a.png is refused.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths &&
            paths[0].EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            return paths[0];
        }

        return null;
    }

    private void LibraryCard_MouseEnter(object sender, MouseEventArgs e)
    {
        if (Vm is { } vm && (sender as FrameworkElement)?.DataContext is SkinLibraryItemViewModel skin)
        {
            _ = vm.PreviewLibrarySkinAsync(skin);
        }
    }

    private void LibraryCard_MouseLeave(object sender, MouseEventArgs e)
    {
        Vm?.EndLibraryPreview();
    }
}
