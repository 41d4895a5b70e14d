using Launcher.Core.Accounts;

namespace Launcher.Core.Minecraft;

/// <summary>What the launcher knows about PellaTia's own servers and how addresses compare.</summary>
public static class PellaTiaServerPolicy
{
    /// <summary>The PellaTia hardcore SMP.</summary>
    public const string HardcoreAddress = "play.smp.example";

    private const string HardcoreName = "PellaTia Hardcore";

    /// <summary>The address the SMP is joined at: one for every account type.</summary>
    public static string JoinAddressFor(AccountType? accountType) => HardcoreAddress;

    /// <summary>Lower-case, trimmed, without a trailing dot or the default port 25565; null when blank.</summary>
    public static string? CanonicalAddress(string? address)
    {
        var canonical = address?.Trim().ToLowerInvariant();
        if (canonical?.EndsWith(":25565", StringComparison.Ordinal) == true)
        {
            canonical = canonical[..^6];
        }

        canonical = canonical?.TrimEnd('.');
        return string.IsNullOrEmpty(canonical) ? null : canonical;
    }

    public static bool SameServer(string? a, string? b) => CanonicalAddress(a) == CanonicalAddress(b);

    public static bool IsHardcore(string? address) => CanonicalAddress(address) == HardcoreAddress;

    /// <summary>The display name of a PellaTia server; null for any other address.</summary>
    public static string? DisplayName(string? address) => IsHardcore(address) ? HardcoreName : null;
}
