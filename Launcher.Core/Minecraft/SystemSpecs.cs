/*
 * Reports the machine's total memory in megabytes and its logical core count as seen by the .NET
 * runtime, returned as an already-completed task.
 */
namespace Launcher.Core.Minecraft;

/// <summary>The machine's hardware, as far as the game settings care.</summary>
public sealed record SystemSpecs(long TotalMemoryMb, int LogicalCores);

public interface ISystemSpecsProvider
{
    Task<SystemSpecs> GetAsync(CancellationToken ct = default);
}

public sealed class SystemSpecsProvider : ISystemSpecsProvider
{
    /// <summary>
    /// Dividing by 1024 * 1024 truncates, so 16.5 GiB reports as 16896 MB.
    /// </summary>
    public Task<SystemSpecs> GetAsync(CancellationToken ct = default) =>
        Task.FromResult(new SystemSpecs(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024), Environment.ProcessorCount));
}
