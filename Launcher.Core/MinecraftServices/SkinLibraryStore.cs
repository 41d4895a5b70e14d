using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Core.Config;
using Launcher.Core.Json;

namespace Launcher.Core.MinecraftServices;

/// <param name="Variant">"classic" or "slim".</param>
/// <param name="AddedAt">Unix milliseconds.</param>
public sealed record SkinLibraryEntry(string Id, string? Name, string? Variant, string? SourceUrl, long AddedAt);

/// <summary>The skins worn before, kept on disk for any account to wear again.</summary>
public interface ISkinLibraryStore
{
    /// <summary>Newest first.</summary>
    Task<IReadOnlyList<SkinLibraryEntry>> ListAsync();

    /// <summary>Adds the skin; the same PNG added again keeps its first entry.</summary>
    Task AddAsync(byte[] png, string variant, string? name, string? sourceUrl);

    string PngPath(string id);

    /// <summary>The PNG, or null when its file is gone.</summary>
    Task<byte[]?> ReadPngAsync(string id);

    Task RemoveAsync(string id);

    Task RenameAsync(string id, string name);
}

/// <summary>One PNG per skin, named by its content hash, and <c>library.json</c> with the entries, in one folder
/// (by default <c>skin-library</c> under the data folder).</summary>
public sealed class SkinLibraryStore : ISkinLibraryStore
{
    private readonly string _dir;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SkinLibraryStore(string? dir = null) => _dir = dir ?? Path.Combine(LauncherPaths.DataDir, "skin-library");

    private string IndexFile => Path.Combine(_dir, "library.json");

    public async Task<IReadOnlyList<SkinLibraryEntry>> ListAsync() =>
        (await EditAsync(null)).OrderByDescending(e => e.AddedAt).ToList();

    public Task AddAsync(byte[] png, string variant, string? name, string? sourceUrl)
    {
        var id = Convert.ToHexStringLower(SHA256.HashData(png))[..16];
        return EditAsync(entries =>
        {
            if (entries.All(e => e.Id != id))
            {
                File.WriteAllBytes(PngPath(id), png);
                entries.Add(new SkinLibraryEntry(id, name, variant, sourceUrl, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            }
        });
    }

    public string PngPath(string id) => Path.Combine(_dir, id + ".png");

    public async Task<byte[]?> ReadPngAsync(string id) =>
        File.Exists(PngPath(id)) ? await File.ReadAllBytesAsync(PngPath(id)) : null;

    public Task RemoveAsync(string id) => EditAsync(entries =>
    {
        entries.RemoveAll(e => e.Id == id);
        File.Delete(PngPath(id));
    });

    public Task RenameAsync(string id, string name) => EditAsync(entries =>
    {
        var index = entries.FindIndex(e => e.Id == id);
        if (index >= 0)
        {
            entries[index] = entries[index] with { Name = name };
        }
    });

    /// <summary>One edit at a time: reads the entries and, with an <paramref name="edit"/>, runs it and writes them
    /// back.</summary>
    private async Task<List<SkinLibraryEntry>> EditAsync(Action<List<SkinLibraryEntry>>? edit)
    {
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_dir);
            var entries = File.Exists(IndexFile)
                ? JsonSerializer.Deserialize<List<SkinLibraryEntry>>(await File.ReadAllTextAsync(IndexFile), LauncherJson.File) ?? []
                : [];
            if (edit is not null)
            {
                edit(entries);
                await File.WriteAllTextAsync(IndexFile, JsonSerializer.Serialize(entries, LauncherJson.File));
            }

            return entries;
        }
        finally
        {
            _gate.Release();
        }
    }
}
