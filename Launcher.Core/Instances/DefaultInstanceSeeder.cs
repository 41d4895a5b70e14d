using Launcher.Core.Minecraft;

namespace Launcher.Core.Instances;

/// <summary>The vanilla instance a first run starts with.</summary>
public static class DefaultInstanceSeeder
{
    public const string DefaultName = "Minecraft";

    /// <summary>On first run (no instances yet) creates a vanilla instance on the latest release.</summary>
    public static async Task SeedAsync(IInstanceStore instances, IVersionService versions, CancellationToken ct = default)
    {
        if ((await instances.ListAsync(ct)).Count > 0)
        {
            return;
        }

        var latest = (await versions.GetReleasesAsync()).FirstOrDefault();
        if (latest is not null)
        {
            await instances.CreateAsync(new CreateInstanceRequest { Name = DefaultName, Version = latest.Id }, ct);
        }
    }

    /// <summary>True for the seeded vanilla instance while it has never been played or given anything to install.</summary>
    public static bool IsUnplayedDefault(Instance instance) =>
        instance.Name == DefaultName && string.IsNullOrEmpty(instance.Loader) && instance.LastPlayed is null && instance.PendingInstall is null;
}
