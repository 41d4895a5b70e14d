/*
 * Opens the app's modal windows and the system message and file dialogs, and turns their outcomes
 * into simple values. Windows come from the service provider and get the main window as Owner
 * before ShowDialog. ShowDialog blocks until the window closes. Only a true dialog result counts
 * as accepted: those methods return true, the chosen path or the entered text, and otherwise false
 * or null.
 */
using System;
using System.Windows;
using Launcher.App.Views;
using Launcher.Core.Accounts;
using Microsoft.Extensions.DependencyInjection;
using DesktopOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using DesktopSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Launcher.App.Services;

/// <summary>
/// Real implementation of <see cref="IDialogService"/>. Each dialog is resolved from DI (so its services
/// are injected) and shown owned by the main window.
/// </summary>
public sealed class DialogService : IDialogService
{
    private readonly IServiceProvider _services;

    public DialogService(IServiceProvider services) => _services = services;

    public Account? ShowMicrosoftSignIn() => ShowSignIn<MicrosoftLoginDialog>();

    public Account? ShowOfflineSignIn() => ShowSignIn<OfflineLoginDialog>();

    public bool ShowCreateInstance()
    {
        // GetRequiredService throws if this window type is not registered.
        var dialog = _services.GetRequiredService<CreateInstanceDialog>();
        dialog.Owner = Application.Current.MainWindow;
        // ShowDialog returns bool?, so both false and null map to false.
        return dialog.ShowDialog() == true;
    }

    public void ShowInstanceMods(string instanceId)
    {
        var dialog = _services.GetRequiredService<InstanceModsDialog>();
        dialog.Owner = Application.Current.MainWindow;
        // Initialize must run before ShowDialog, because ShowDialog blocks until the window
        // closes.
        dialog.Initialize(instanceId);
        dialog.ShowDialog();
    }

    /// <summary>
    /// Only an explicit Yes confirms; No or closing the box gives false.
    /// </summary>
    public bool Confirm(string message, string title)
        => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void Alert(string message, string title)
        => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public string? PickFile(string title, string filter)
    {
        // CheckFileExists makes the dialog reject names of files that do not exist.
        var dialog = new DesktopOpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickSaveFile(string title, string filter, string suggestedFileName)
    {
        // With AddExtension, ".mrpack" is appended when the user types a name without an
        // extension. OverwritePrompt asks before an existing file is replaced.
        var dialog = new DesktopSaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = suggestedFileName,
            DefaultExt = ".mrpack",
            AddExtension = true,
            OverwritePrompt = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Modal single-line text prompt. Resolves the <see cref="TextPromptDialog"/> window from DI,
    /// initializes it, shows it owned by the main window, and returns the entered text (null when cancelled).
    /// </summary>
    public string? PromptText(string title, string label, string defaultValue = "")
    {
        var dialog = _services.GetRequiredService<TextPromptDialog>();
        dialog.Owner = Application.Current.MainWindow;
        dialog.Initialize(title, label, defaultValue);
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private Account? ShowSignIn<TWindow>() where TWindow : Window, IAccountResultDialog
    {
        var dialog = _services.GetRequiredService<TWindow>();
        dialog.Owner = Application.Current.MainWindow;
        // The dialog's bool result is ignored; the account comes only from the window's Result.
        dialog.ShowDialog();
        return dialog.Result;
    }
}
