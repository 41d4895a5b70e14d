using Launcher.Core.Config;

namespace Launcher.Core.Minecraft;

/// <summary>A client mod a server may require: its Modrinth slug, name and what it is for.</summary>
public sealed record RequiredModSpec(string Slug, string Name, string Category);

/// <summary>The server-required client mods the player can pick in the game preferences.</summary>
public static class RequiredModCatalog
{
    /// <summary>The mod a wanted minimap brings (<see cref="GamePreferences.Minimap"/>).</summary>
    private static readonly RequiredModSpec Minimap = new("xaeros-minimap", "Xaero's Minimap", "minimap");

    public static IReadOnlyList<RequiredModSpec> All { get; } =
    [
        new("simple-voice-chat", "Simple Voice Chat", "voice"),
        new("plasmo-voice", "Plasmo Voice", "voice"),
        new("emotecraft", "Emotecraft", "emotes"),
        new("journeymap", "JourneyMap", "minimap"),
    ];

    /// <summary>The catalog's slugs among <paramref name="slugs"/> (any casing), once each, in catalog order.</summary>
    public static IReadOnlyList<string> NormalizeSlugs(IEnumerable<string> slugs) =>
        Resolve(slugs.ToList()).Select(s => s.Slug).ToList();

    /// <summary>The catalog entries of these slugs; unknown slugs are left out.</summary>
    public static IReadOnlyList<RequiredModSpec> Resolve(IReadOnlyList<string> slugs) =>
        All.Where(s => slugs.Contains(s.Slug, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>The entries of the player's picked mods, then the minimap when wanted.</summary>
    public static IEnumerable<RequiredModSpec> Picked(GamePreferences preferences) =>
        Resolve(preferences.RequiredMods).Concat(preferences.Minimap ? [Minimap] : []);

    /// <summary>One line per purpose served twice by the picked mods (the wanted minimap included),
    /// e.g. "voice: Simple Voice Chat, Plasmo Voice".</summary>
    public static IReadOnlyList<string> FindConflicts(GamePreferences preferences) =>
        Picked(preferences)
            .GroupBy(s => s.Category)
            .Where(g => g.Count() > 1)
            .Select(g => $"{g.Key}: {string.Join(", ", g.Select(s => s.Name))}")
            .ToList();
}
