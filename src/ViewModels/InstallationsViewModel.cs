using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Services;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods;

namespace Launcher.App.ViewModels;

/// <summary>The library page: one <see cref="InstanceCardViewModel"/> per stored instance, rebuilt whenever the store changes.</summary>
public sealed partial class InstallationsViewModel : ObservableObject
{
    private readonly IInstanceStore _instances;
    private readonly IGameLauncher _launcher;
    private readonly ILocalizationService _loc;
    private readonly IMrpackExporter _exporter;
    private readonly IDialogService _dialogs;
    private readonly IJavaProvisioner _javaProvisioner;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private int _loadVersion;
    private Task _loading = Task.CompletedTask;

    public InstallationsViewModel(
        IInstanceStore instances,
        IGameLauncher launcher,
        ILocalizationService loc,
        IMrpackExporter exporter,
        IDialogService dialogs,
        IJavaProvisioner javaProvisioner)
    {
        _instances = instances;
        _launcher = launcher;
        _loc = loc;
        _exporter = exporter;
        _dialogs = dialogs;
        _javaProvisioner = javaProvisioner;

        // The store raises Changed on the writer's thread; the cards are rebuilt on the UI thread.
        _instances.Changed += (_, _) =>
        {
            if (_ui is null || _ui == SynchronizationContext.Current)
            {
                LoadAsync().SafeFireAndForget(nameof(LoadAsync));
            }
            else
            {
                _ui.Post(_ => LoadAsync().SafeFireAndForget(nameof(LoadAsync)), null);
            }
        };
        LoadAsync().SafeFireAndForget(nameof(LoadAsync));
    }

    public ObservableCollection<InstanceCardViewModel> Instances { get; } = [];

    /// <summary>Rebuilds the cards from the store. Only the newest of overlapping loads is applied; an
    /// older one completes when that one has.</summary>
    public Task LoadAsync() => _loading = LoadAsync(++_loadVersion);

    private async Task LoadAsync(int version)
    {
        var list = await _instances.ListAsync();
        if (version != _loadVersion)
        {
            await _loading;
            return;
        }

        var old = Instances.ToList();
        Instances.Clear();
        foreach (var instance in list)
        {
            // A card still preparing a launch or an export is kept, with the instance as stored now:
            // disposing it would cancel that launch.
            var kept = old.FirstOrDefault(c => c.Id == instance.Id && c.IsBusy);
            kept?.Refresh(instance);
            Instances.Add(kept
                ?? new InstanceCardViewModel(instance, _launcher, _loc, _instances, _exporter, _dialogs, _javaProvisioner));
        }

        foreach (var card in old.Except(Instances))
        {
            card.Dispose();
        }
    }

    /// <summary>Plays the instance through its card, so the card shows the progress; the instance may be brand new.</summary>
    public async Task PlayInstanceAsync(string instanceId)
    {
        await LoadAsync();
        var card = Instances.FirstOrDefault(c => c.Id == instanceId);
        if (card is not null && card.PlayCommand.CanExecute(null))
        {
            await card.PlayCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private void CreateInstance() => _dialogs.ShowCreateInstance();

    [RelayCommand]
    private void ManageMods(InstanceCardViewModel card) => _dialogs.ShowInstanceMods(card.Id);
}
