using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Launcher.Core.Instances;
using Launcher.Core.Localization;
using Launcher.Core.Mods;
using Launcher.Core.Mods.Modrinth;

namespace Launcher.App.ViewModels;

// Mods tab behaviour: list, toggle, remove, open folder, drag-in of local files, and
// search on Modrinth → results → "Add to install" into the instance's pending install.
public sealed partial class InstanceModsViewModel : ObservableObject
{
    private readonly IModManager _mods;
    private readonly IModrinthClient _modrinth;
    private readonly IInstanceStore _instances;
    private readonly ILocalizationService _loc;
    private string _instanceId = "";
    private Instance? _instance;

    public InstanceModsViewModel(IModManager mods, IModrinthClient modrinth, IInstanceStore instances, ILocalizationService loc)
    {
        _mods = mods;
        _modrinth = modrinth;
        _instances = instances;
        _loc = loc;
    }

    public ObservableCollection<InstalledMod> Installed { get; } = new();
    public ObservableCollection<ModrinthProject> Results { get; } = new();
    public ObservableCollection<PendingMod> Pending { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorText;
    [ObservableProperty] private string? _addStatusText;
    public bool NoModsInstalled => Installed.Count == 0;

    // Drag-in diagnostics: one warning per file that was held back (not a `.jar`, no loader on the
    // instance, Forge-only, unrecognized, or built for another Minecraft version); the [Add anyway] /
    // [Cancel] commands act on the held-back files.
    public ObservableCollection<string> AddWarnings { get; } = new();
    public bool HasAddWarnings => AddWarnings.Count > 0;

    // Files held back by AddModFilesAsync for the user to confirm; held in memory only. AddAnywayAsync
    // copies them in; CancelHeldAdds drops them.
    private readonly List<LocalModAdd> _heldAdds = new();

    public async Task InitializeAsync(string instanceId)
    {
        _instanceId = instanceId;
        // The instance must be loaded before anything else runs, because Diagnose, SearchAsync and
        // AddToInstallAsync read its loader, version and pending install.
        _instance = await _instances.GetAsync(instanceId);
        await RefreshInstalledAsync();
        RefreshPending();
    }

    [RelayCommand]
    private async Task ToggleAsync(InstalledMod? mod)
    {
        if (mod is null) return;
        ErrorText = null;
        try
        {
            await _mods.SetEnabledAsync(_instanceId, mod.Filename, !mod.Enabled);
        }
        catch
        {
            ErrorText = _loc["Mods.Error.Toggle"];
        }
        finally
        {
            // Refreshing in finally keeps the list in step with the folder even when the toggle
            // threw partway.
            await RefreshInstalledAsync();
        }
    }

    [RelayCommand]
    private async Task RemoveAsync(InstalledMod? mod)
    {
        if (mod is null) return;
        ErrorText = null;
        try
        {
            await _mods.RemoveModAsync(_instanceId, mod.Filename);
        }
        catch
        {
            ErrorText = _loc["Mods.Error.Remove"];
        }
        finally
        {
            await RefreshInstalledAsync();
        }
    }

    [RelayCommand]
    private void OpenModsFolder()
    {
        ErrorText = null;
        try
        {
            // UseShellExecute lets the shell open the directory in its file browser; without it
            // the folder path would be started as an executable and throw.
            Process.Start(new ProcessStartInfo { FileName = _mods.GetModsDirectory(_instanceId), UseShellExecute = true });
        }
        catch
        {
            ErrorText = _loc["Mods.Error.OpenFolder"];
        }
    }

    // Drag-in: copy the dropped files into the instance mods folder. Files that probably won't work are
    // NOT copied: a warning is shown and [Add anyway] confirms them. The rest is copied right away.
    public async Task AddModFilesAsync(IReadOnlyList<string> paths)
    {
        ErrorText = null;
        AddStatusText = null;
        // Each new drop discards the files and warnings held back by the previous drop.
        _heldAdds.Clear();
        AddWarnings.Clear();

        var ready = new List<LocalModAdd>();
        foreach (var path in paths)
        {
            var filename = Path.GetFileName(path);
            LocalModInfo info;
            // A file that can't be opened or inspected gets a blank info and still goes through
            // Diagnose, so one unreadable file doesn't abort the whole drop.
            try { await using var fs = File.OpenRead(path); info = LocalModInspector.Inspect(fs); }
            catch { info = new LocalModInfo(false, false, false, null, null, Array.Empty<string>()); }

            // Install under the name the jar declares (if any).
            var add = new LocalModAdd(path, info.Name);

            var warning = Diagnose(filename, info);
            if (warning is null) ready.Add(add);
            else { AddWarnings.Add(warning); _heldAdds.Add(add); }
        }
        // HasAddWarnings is computed, so bindings only see it change through this explicit
        // notification.
        OnPropertyChanged(nameof(HasAddWarnings));

        // Held-back files are not copied here; they wait for AddAnywayAsync.
        if (ready.Count > 0) await CopyInAsync(ready);
    }

    // Human-readable reason a file probably won't load on this instance, or null if it looks fine.
    // Checked in order: not a jar → vanilla instance → wrong loader → unrecognized → wrong Minecraft version.
    private string? Diagnose(string filename, LocalModInfo info)
    {
        // The first matching rule wins, so a non-jar only ever reports NotJar.
        if (!filename.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            return string.Format(_loc["Mods.Add.Warn.NotJar"], filename);
        // A null _instance has no loader either, so it is treated as vanilla.
        if (string.IsNullOrEmpty(_instance?.Loader))
            return string.Format(_loc["Mods.Add.Warn.Vanilla"], filename);
        // A jar that also declares Fabric or Quilt passes this check.
        if (info.HasForge && !info.HasFabric && !info.HasQuilt)
            return string.Format(_loc["Mods.Add.Warn.Loader"], filename);
        if (info.IsUnrecognized)
            return string.Format(_loc["Mods.Add.Warn.Unknown"], filename);
        // Only a false result from the version check warns; an instance that isn't loaded skips
        // the check.
        if (_instance is { } inst
            && LocalModInspector.MatchesMinecraft(info.MinecraftDependencies, inst.Version) == false)
            return string.Format(_loc["Mods.Add.Warn.Version"], filename,
                                 string.Join(", ", info.MinecraftDependencies), inst.Version);
        return null;
    }

    [RelayCommand]
    private async Task AddAnywayAsync()
    {
        // Take a copy first, because CancelHeldAdds clears _heldAdds and there would be nothing
        // left to copy.
        var held = _heldAdds.ToList();
        CancelHeldAdds();
        if (held.Count > 0) await CopyInAsync(held);
    }

    [RelayCommand]
    private void CancelHeldAdds()
    {
        _heldAdds.Clear();
        AddWarnings.Clear();
        OnPropertyChanged(nameof(HasAddWarnings));
    }

    private async Task CopyInAsync(List<LocalModAdd> files)
    {
        try
        {
            // Resume on the UI thread, since the code after this updates bound properties and
            // collections.
            var results = await _mods.AddLocalModsAsync(_instanceId, files).ConfigureAwait(true);
            var added = results.Count(r => r.Status == LocalModAddStatus.Added);
            var skipped = results.Count(r => r.Status == LocalModAddStatus.SkippedDuplicate);
            // Busy and failed files are reported together under one count.
            var failed = results.Count(r => r.Status is LocalModAddStatus.SkippedBusy or LocalModAddStatus.Failed);

            var parts = new List<string>();
            if (added > 0) parts.Add(string.Format(_loc["Mods.Add.Done"], added));
            if (skipped > 0) parts.Add(string.Format(_loc["Mods.Add.Skipped"], skipped));
            if (failed > 0) parts.Add(string.Format(_loc["Mods.Add.FailedCount"], failed));
            // With 2 added and 1 duplicate, this joins the Done and Skipped messages with a space;
            // if nothing was counted, the status is cleared.
            AddStatusText = parts.Count > 0 ? string.Join(" ", parts) : null;

            await RefreshInstalledAsync();

            // Then recognize the successfully added jars' hashes on Modrinth in the background.
            // Skipped/failed files are left untouched. Best-effort.
            TaskExtensions.SafeFireAndForget(RecognizeOnModrinthAsync(
                results.Where(r => r.Status == LocalModAddStatus.Added).Select(r => r.Filename).ToList()),
                nameof(RecognizeOnModrinthAsync));
        }
        catch
        {
            ErrorText = _loc["Mods.Error.Add"];
        }
    }

    // Hash the just-added files, ask Modrinth which it already knows, and stamp matches into the local
    // manifest (source modrinth). Anything Modrinth doesn't know, or any error, is silently ignored —
    // the jar is already in place.
    private async Task RecognizeOnModrinthAsync(IReadOnlyList<string> filenames)
    {
        if (filenames.Count == 0) return;
        try
        {
            var modsDir = _mods.GetModsDirectory(_instanceId);
            // Keys are lowercase hex, and the case-insensitive comparer still matches whatever
            // case the returned hashes use. Identical files share a hash, and the last filename
            // wins.
            var hashToFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var filename in filenames)
            {
                // One unreadable file throws into the outer catch and ends recognition for all of
                // them.
                await using var stream = File.OpenRead(Path.Combine(modsDir, filename));
                var h = Convert.ToHexString(await System.Security.Cryptography.SHA1.HashDataAsync(stream)).ToLowerInvariant();
                hashToFile[h] = filename;
            }

            var recognized = await _modrinth.GetVersionsByHashesAsync(hashToFile.Keys.ToList()).ConfigureAwait(true);
            foreach (var (hash, version) in recognized)
            {
                if (hashToFile.TryGetValue(hash, out var filename))
                    await _mods.UpdateManifestAsync(_instanceId, filename, new TrackedModInfo
                    {
                        ModId = version.ProjectId,
                        VersionId = version.Id,
                        Source = "modrinth",
                        ModName = version.Name
                    }).ConfigureAwait(true);
            }
            // The list is reloaded only when the manifest actually changed.
            if (recognized.Count > 0) await RefreshInstalledAsync().ConfigureAwait(true);
        }
        catch
        {
            // Best-effort: the mod is already in the folder.
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        IsBusy = true;
        ErrorText = null;
        try
        {
            // Version and loader are null when the instance isn't loaded.
            var result = await _modrinth.SearchAsync(SearchText, _instance?.Version,
                                                      _instance?.Loader, 20);
            // Results are replaced only on success; a failed search keeps the previous hits.
            Results.Clear();
            foreach (var project in result.Hits) Results.Add(project);
        }
        catch
        {
            ErrorText = _loc["Mods.Error"];
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddToInstallAsync(ModrinthProject? project)
    {
        if (project is null || _instance is null) return;
        // Falls back to the slug when the project has no id.
        var projectId = project.ProjectId ?? project.Slug;
        // CreatedAt uses the round-trip ISO 8601 format.
        var pending = _instance.PendingInstall ?? new PendingInstall { Source = "scratch", CreatedAt = DateTimeOffset.UtcNow.ToString("O") };
        PendingMod? added = null;
        // A project already pending isn't added twice, but the pending install is still saved.
        if (!pending.Mods.Any(m => m.ProjectId == projectId))
        {
            added = new PendingMod { Source = "modrinth", ProjectId = projectId, Name = project.Title, IconUrl = project.IconUrl };
            pending.Mods.Add(added);
        }
        ErrorText = null;
        try
        {
            await _instances.SetPendingInstallAsync(_instanceId, pending);
            _instance = await _instances.GetAsync(_instanceId);
            RefreshPending();
        }
        catch
        {
            // Undo the in-memory add, since pending may be the loaded instance's own object and
            // would otherwise show a mod that was never saved.
            if (added is not null) pending.Mods.Remove(added);
            ErrorText = _loc["Mods.Error.Pending"];
        }
    }

    [RelayCommand]
    private async Task RemovePendingAsync(PendingMod? mod)
    {
        if (mod is null || _instance?.PendingInstall is null) return;
        var pendingInstall = _instance.PendingInstall;
        // Matched by ProjectId, not by reference.
        var removedIndex = pendingInstall.Mods.FindIndex(m => m.ProjectId == mod.ProjectId);
        if (removedIndex < 0) return;
        pendingInstall.Mods.RemoveAt(removedIndex);
        var pending = pendingInstall.Mods.Count > 0 ? pendingInstall : null; // empty pending list = no pending install
        ErrorText = null;
        try
        {
            await _instances.SetPendingInstallAsync(_instanceId, pending);
            _instance = await _instances.GetAsync(_instanceId);
            RefreshPending();
        }
        catch
        {
            // Reinserted at its old index so the order is kept after a failed save.
            pendingInstall.Mods.Insert(removedIndex, mod);
            ErrorText = _loc["Mods.Error.Pending"];
        }
    }

    private async Task RefreshInstalledAsync()
    {
        IReadOnlyList<InstalledMod> mods;
        try { mods = await _mods.GetInstanceModsAsync(_instanceId); }
        catch { return; } // keep what we have rather than blanking the list; the action handlers reflect problems via ErrorText
        Installed.Clear();
        foreach (var m in mods) Installed.Add(m);
        // NoModsInstalled is computed, so it needs this explicit notification.
        OnPropertyChanged(nameof(NoModsInstalled));
    }

    private void RefreshPending()
    {
        Pending.Clear();
        var mods = _instance?.PendingInstall?.Mods;
        if (mods is not null)
            foreach (var m in mods) Pending.Add(m);
    }
}
