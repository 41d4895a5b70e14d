/*
 * Shows the mods of one instance through InstanceModsViewModel. Initialize passes the instance id
 * to the view model's async setup, and the add button opens a multi-select .jar picker whose
 * chosen files go to AddModFilesAsync.
 */
using Launcher.App.ViewModels;
using Launcher.Core.Localization;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace Launcher.App.Views;

public partial class InstanceModsDialog : FluentWindow
{
    private readonly InstanceModsViewModel _viewModel;
    private readonly ILocalizationService _loc;

    public InstanceModsDialog(InstanceModsViewModel viewModel, ILocalizationService loc)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _loc = loc;
        DataContext = viewModel;
    }

    public void Initialize(string instanceId)
    {
        // The setup is not awaited, so Initialize returns before loading finishes.
        _viewModel.InitializeAsync(instanceId);
    }

    private void AddModFiles_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = _loc["Mods.Add.PickerTitle"],
            Filter = "Minecraft mods (*.jar)|*.jar",
            Multiselect = true,
        };

        if (dialog.ShowDialog(this) == true && dialog.FileNames.Length > 0)
        {
            _ = _viewModel.AddModFilesAsync(dialog.FileNames);
        }
    }
}
