/*
 * Manages an instance's mod files and a per-instance manifest of tracked mod info. A mod is
 * enabled or disabled by renaming it with a .disabled suffix. The manifest is keyed by the enabled
 * file name, so an entry stays attached to its mod through any number of toggles. Listing and
 * removal consult the manifest through ReadManifestAsync, and every write replaces the whole
 * mods.json with the updated dictionary.
 */
using System.Text.Json;
using Launcher.Core.Config;
using Launcher.Core.Json;
using Launcher.Core.Instances;

namespace Launcher.Core.Mods;

/// <summary>Works on <c>&lt;instance folder&gt;/mods</c> (a disabled file ends in <c>.disabled</c>); the manifest is
/// <c>mods.json</c> beside <c>instance.json</c>.</summary>
public sealed class ModManager : IModManager
{
    private const string Disabled = ".disabled";

    private readonly string _root;

    /// <param name="instancesRoot">The folder of the instance folders; defaults to <see cref="LauncherPaths.InstancesDir"/>.</param>
    public ModManager(string? instancesRoot = null)
    {
        _root = instancesRoot ?? LauncherPaths.InstancesDir;
    }

    public string GetModsDirectory(string instanceId) => Path.Combine(_root, instanceId, "mods");

    public async Task<IReadOnlyList<InstalledMod>> GetInstanceModsAsync(string instanceId)
    {
        var dir = GetModsDirectory(instanceId);
        if (!Directory.Exists(dir))
        {
            return [];
        }

        var manifest = await ReadManifestAsync(instanceId);
        // A file counts as enabled when stripping the suffix leaves its name unchanged. Its
        // display name comes from the manifest, otherwise from the file name without suffix and
        // extension; for example, foo.jar.disabled shows as foo.
        return Directory.EnumerateFiles(dir).Select(f => Path.GetFileName(f)).Select(f =>
            {
                var name = EnabledName(f);
                return new InstalledMod(f, name == f, manifest.GetValueOrDefault(name)?.ModName ?? Path.GetFileNameWithoutExtension(name));
            })
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task SetEnabledAsync(string instanceId, string filename, bool enabled)
    {
        var dir = GetModsDirectory(instanceId);
        // A file already in the requested state is not renamed. For example, enabling
        // foo.jar.disabled moves it to foo.jar, and File.Move throws if that name already exists.
        var target = EnabledName(filename) + (enabled ? "" : Disabled);
        if (target != filename)
        {
            File.Move(Path.Combine(dir, filename), Path.Combine(dir, target));
        }

        return Task.CompletedTask;
    }

    public async Task RemoveModAsync(string instanceId, string filename)
    {
        File.Delete(Path.Combine(GetModsDirectory(instanceId), filename));
        var manifest = await ReadManifestAsync(instanceId);
        // The manifest is rewritten only when it held an entry for this mod.
        if (manifest.Remove(EnabledName(filename)))
        {
            await WriteManifestAsync(instanceId, manifest);
        }
    }

    public Task<IEnumerable<LocalModAddResult>> AddLocalModsAsync(string instanceId, List<LocalModAdd> files) => Task.Run(() =>
    {
        // CreateDirectory makes the mods folder when it is missing and returns the existing one
        // otherwise.
        var dir = Directory.CreateDirectory(GetModsDirectory(instanceId)).FullName;
        // ToList forces every copy to happen inside Task.Run; a lazy Select would defer the copies
        // until the caller enumerated the result.
        return files.Select(file => Copy(dir, file)).ToList().AsEnumerable();
    });

    public async Task UpdateManifestAsync(string instanceId, string filename, TrackedModInfo info)
    {
        var manifest = await ReadManifestAsync(instanceId);
        manifest[EnabledName(filename)] = info;
        await WriteManifestAsync(instanceId, manifest);
    }

    private static LocalModAddResult Copy(string dir, LocalModAdd file)
    {
        // A declared name is used only when that name plus .jar passes the segment check;
        // otherwise the source file's own name is kept.
        var name = file.DeclaredName is { } declared && PathSafety.IsSafeSegment(declared + ".jar")
            ? declared + ".jar"
            : Path.GetFileName(file.SourcePath);
        var target = Path.Combine(dir, name);
        // Either form of the name already present counts as a duplicate, so an added mod cannot
        // later clash with a disabled one when renamed.
        if (File.Exists(target) || File.Exists(target + Disabled))
        {
            return new(name, LocalModAddStatus.SkippedDuplicate);
        }

        try
        {
            File.Copy(file.SourcePath, target);
            return new(name, LocalModAddStatus.Added);
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
            return new(name, LocalModAddStatus.SkippedBusy);
        }
        catch (Exception)
        {
            // Any other failure is reported for this file alone instead of aborting the rest of
            // the batch.
            return new(name, LocalModAddStatus.Failed);
        }
    }

    private static string EnabledName(string filename) =>
        filename.EndsWith(Disabled, StringComparison.OrdinalIgnoreCase) ? filename[..^Disabled.Length] : filename;

    private string ManifestFile(string instanceId) => Path.Combine(_root, instanceId, "mods.json");

    private async Task<Dictionary<string, TrackedModInfo>> ReadManifestAsync(string instanceId) =>
        File.Exists(ManifestFile(instanceId))
            ? JsonSerializer.Deserialize<Dictionary<string, TrackedModInfo>>(await File.ReadAllTextAsync(ManifestFile(instanceId)), LauncherJson.File) ?? []
            : [];

    private Task WriteManifestAsync(string instanceId, Dictionary<string, TrackedModInfo> manifest) =>
        File.WriteAllTextAsync(ManifestFile(instanceId), JsonSerializer.Serialize(manifest, LauncherJson.File));
}
