using System.Text.Json;
using Launcher.Core.Config;
using Launcher.Core.Json;

namespace Launcher.Core.Instances;

/// <summary>One folder per instance under <see cref="LauncherPaths.InstancesDir"/>, holding its
/// <c>instance.json</c>. Every read comes from disk, so callers never share an object with the store.</summary>
public sealed class InstanceStore : IInstanceStore
{
    private const string FileName = "instance.json";
    private static readonly string[] Colors = ["#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#E91E63", "#009688"];

    private readonly string _root;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public InstanceStore(string? root = null)
    {
        _root = root ?? LauncherPaths.InstancesDir;
    }

    public event EventHandler? Changed;

    public async Task<IReadOnlyList<Instance>> ListAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_root))
        {
            return [];
        }

        var all = new List<Instance>();
        foreach (var dir in Directory.GetDirectories(_root))
        {
            if (await ReadAsync(Path.GetFileName(dir), ct) is { } instance)
            {
                all.Add(instance);
            }
        }

        return all.OrderBy(i => i.CreatedAt).ToList();
    }

    public Task<Instance?> GetAsync(string id) => ReadAsync(id, default);

    public async Task<Instance> CreateAsync(CreateInstanceRequest request, CancellationToken ct = default)
    {
        var count = Directory.Exists(_root) ? Directory.GetDirectories(_root).Length : 0;
        var instance = new Instance
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = request.Name,
            Color = Colors[count % Colors.Length],
            Version = request.Version,
            Loader = request.Loader,
            LoaderVersion = request.LoaderVersion,
            MemoryMax = request.MemoryMax ?? MemoryDefaults.PickMaxMb(),
            JoinServer = request.JoinServer,
            PendingInstall = request.PendingInstall,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        return await WriteAsync(() => Task.FromResult<Instance?>(instance), ct);
    }

    public Task<Instance> UpdateAsync(string id, InstanceUpdate update) =>
        ChangeAsync(id, i => i with
        {
            JavaPath = update.ClearJavaPath ? null : update.JavaPath ?? i.JavaPath,
            JoinServer = update.JoinServer ?? i.JoinServer,
            LastPlayed = update.LastPlayed ?? i.LastPlayed,
            MemoryMax = update.MemoryMax ?? i.MemoryMax,
        });

    public Task SetPendingInstallAsync(string id, PendingInstall? pending) =>
        ChangeAsync(id, i => i with { PendingInstall = pending });

    private Task<Instance> ChangeAsync(string id, Func<Instance, Instance> change) =>
        WriteAsync(async () => await ReadAsync(id, default) is { } i ? change(i) : null, default);

    private async Task<Instance?> ReadAsync(string id, CancellationToken ct)
    {
        var dir = Path.Combine(_root, id);
        var file = Path.Combine(dir, FileName);
        if (!PathSafety.IsSafeSegment(id) || !File.Exists(file))
        {
            return null;
        }

        var instance = JsonSerializer.Deserialize<Instance>(await File.ReadAllTextAsync(file, ct), LauncherJson.File);
        return instance is null ? null : instance with { GameDir = dir };
    }

    /// <summary>Reads (through <paramref name="make"/>) and writes under one lock, so no update is lost.</summary>
    private async Task<Instance> WriteAsync(Func<Task<Instance?>> make, CancellationToken ct)
    {
        Instance instance;
        string dir;
        await _gate.WaitAsync(ct);
        try
        {
            instance = await make() ?? throw new KeyNotFoundException("No such instance.");
            dir = Path.Combine(_root, instance.Id);
            Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(Path.Combine(dir, FileName), JsonSerializer.Serialize(instance, LauncherJson.File), ct);
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return instance with { GameDir = dir };
    }
}
