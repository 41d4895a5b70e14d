/*
 * Builds a Modrinth pack from an instance's game directory on a background thread. It collects the
 * files under the Included paths, hashes each one with SHA-1, and asks Modrinth which hashes it
 * knows. A known file is listed in the index with its download, and every other file is copied
 * into the zip under overrides/. The index is written last with the game and loader dependencies,
 * and the result counts downloaded versus packed files.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Core.Instances;
using Launcher.Core.Json;
using Launcher.Core.Minecraft;
using Launcher.Core.Mods.Modrinth;

namespace Launcher.Core.Mods;

/// <summary>Packs the instance's mods, resource and shader packs, config and options; <c>modrinth.index.json</c> names
/// the game version and the loader with its version (the newest stable build when the instance pins none).</summary>
public sealed class MrpackExporter : IMrpackExporter
{
    /// <summary>What a pack takes from the game directory.</summary>
    private static readonly string[] Included = ["mods", "resourcepacks", "shaderpacks", "config", "options.txt"];

    private readonly IInstanceStore _instances;
    private readonly IModrinthClient _modrinth;
    private readonly ILoaderService _loaders;

    public MrpackExporter(IInstanceStore instances, IModrinthClient modrinth, ILoaderService loaders)
    {
        _instances = instances;
        _modrinth = modrinth;
        _loaders = loaders;
    }

    public Task<ExportResult> ExportAsync(string instanceId, string path, MrpackExportOptions options, IProgress<ExportProgress> progress) =>
        Task.Run(async () =>
        {
            var instance = await _instances.GetAsync(instanceId) ?? throw new KeyNotFoundException($"No instance '{instanceId}'.");
            // Folders are walked recursively and options.txt is taken when it exists as a file; a
            // missing path contributes nothing.
            var files = Included.Select(p => Path.Combine(instance.GameDir, p))
                .SelectMany(p => Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories) : File.Exists(p) ? [p] : [])
                .ToList();
            var hashes = new List<string>();
            foreach (var file in files)
            {
                // Progress is reported before each file, so the fraction is the share already
                // done: with 4 files it goes 0, 0.25, 0.5, 0.75. An empty list reports nothing
                // here.
                progress.Report(new ExportProgress("hashing", files.Count, (double)hashes.Count / files.Count));
                await using var stream = File.OpenRead(file);
                // Hashes stay in the same order as files, so index i pairs each file with its hash
                // in the writing loop below.
                hashes.Add(Convert.ToHexStringLower(await SHA1.HashDataAsync(stream)));
            }

            progress.Report(new ExportProgress("resolving", 0, 0));
            var known = await _modrinth.GetVersionsByHashesAsync(hashes);
            var dependencies = new Dictionary<string, string> { ["minecraft"] = instance.Version };
            // The loader is added only when the instance's loader name parses, ignoring case, to a
            // non-vanilla kind and a version is found. A pinned version wins; otherwise the first
            // loader with Stable true is taken, else the first one listed.
            if (Enum.TryParse<LoaderKind>(instance.Loader, true, out var kind) && kind != LoaderKind.Vanilla
                && (instance.LoaderVersion ?? (await _loaders.GetLoadersAsync(instance.Version, kind)).OrderByDescending(l => l.Stable).FirstOrDefault()?.Version) is { } loaderVersion)
            {
                // Any kind other than Fabric and Quilt is written under the forge key.
                dependencies[kind switch { LoaderKind.Fabric => "fabric-loader", LoaderKind.Quilt => "quilt-loader", _ => "forge" }] = loaderVersion;
            }

            var downloads = new List<object>();
            // File.Create replaces any existing file at path. The zip is completed when the lambda
            // ends and the archive is disposed.
            using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
            for (var i = 0; i < files.Count; i++)
            {
                progress.Report(new ExportProgress("writing", files.Count, (double)i / files.Count));
                // Index and override paths use forward slashes whatever the platform separator is.
                var relative = Path.GetRelativePath(instance.GameDir, files[i]).Replace('\\', '/');
                // A file is linked only if the version found by its hash also lists a file with
                // that exact sha1; otherwise it is packed as an override.
                if (known.GetValueOrDefault(hashes[i])?.Files.FirstOrDefault(f => f.Hashes.GetValueOrDefault("sha1") == hashes[i]) is { } download)
                {
                    downloads.Add(new { path = relative, download.Hashes, downloads = new[] { download.Url }, fileSize = download.Size });
                }
                else
                {
                    zip.CreateEntryFromFile(files[i], "overrides/" + relative);
                }
            }

            await using (var index = zip.CreateEntry("modrinth.index.json").Open())
            {
                await JsonSerializer.SerializeAsync(index, new
                {
                    formatVersion = 1, game = "minecraft", versionId = "1.0.0", name = instance.Name, files = downloads, dependencies,
                }, LauncherJson.File);
            }

            // For example, 10 files of which 7 are known give 7 downloads and 3 overrides.
            return new ExportResult(downloads.Count, files.Count - downloads.Count);
        });
}
