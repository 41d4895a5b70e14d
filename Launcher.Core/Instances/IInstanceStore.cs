namespace Launcher.Core.Instances;

/// <summary>The stored instances, one folder each.</summary>
public interface IInstanceStore
{
    /// <summary>Raised after every write.</summary>
    event EventHandler? Changed;

    /// <summary>All instances, oldest first.</summary>
    Task<IReadOnlyList<Instance>> ListAsync(CancellationToken ct = default);

    Task<Instance?> GetAsync(string id);

    /// <summary>Creates the instance with a new id, colour and game directory.</summary>
    Task<Instance> CreateAsync(CreateInstanceRequest request, CancellationToken ct = default);

    /// <exception cref="KeyNotFoundException">No instance has this id.</exception>
    Task<Instance> UpdateAsync(string id, InstanceUpdate update);

    /// <summary>Replaces the pending install; null clears it.</summary>
    Task SetPendingInstallAsync(string id, PendingInstall? pending);
}
