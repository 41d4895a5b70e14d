namespace Launcher.Core.Instances;

public static class MemoryDefaults
{
    /// <summary>The default maximum heap: a quarter of the machine's memory in 512 MB steps, 1–8 GB.</summary>
    public static int PickMaxMb()
    {
        var totalMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        return (int)Math.Clamp(totalMb / 4 / 512 * 512, 1024, 8192);
    }
}
