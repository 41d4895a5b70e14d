using System.Globalization;
using Launcher.Core.Ai;
using Launcher.Core.Config;

namespace Launcher.Core.Minecraft;

/// <summary>Game options to write into an instance's <c>options.txt</c>; null members stay as they are.</summary>
public sealed record GameConfigPlan
{
    /// <summary>A Minecraft locale such as "pl_pl".</summary>
    public string? Language { get; set; }

    public int? GuiScale { get; set; }

    public double? Gamma { get; set; }

    public int? RenderDistance { get; set; }

    public int? SimulationDistance { get; set; }

    public int? MaxFps { get; set; }

    public bool? VSync { get; set; }

    /// <summary>"fast", "fancy" or "fabulous".</summary>
    public string? Graphics { get; set; }

    /// <summary>"all", "decreased" or "minimal".</summary>
    public string? Particles { get; set; }

    public double? EntityDistanceScaling { get; set; }

    /// <summary>0 to 1.</summary>
    public double? MusicVolume { get; set; }

    /// <summary>Skips the accessibility onboarding, the tutorial hints and the multiplayer warning.</summary>
    public bool SkipFirstRunScreens { get; set; }

    /// <summary>Turns shaders on in Iris.</summary>
    public bool EnableShaders { get; set; }
}

/// <summary>Turns the player's preferences, the hardware and a proposal into game options and mods.</summary>
public static class GameConfigPlanner
{
    // Iris and Oculus, by Modrinth slug and project id.
    private static readonly string[] ShaderLoaders = ["iris", "YL57xq9U", "oculus", "GchcoXML"];

    /// <summary>The options of a new instance: the proposal's settings, then the preferences on top
    /// (language, music, brightness, the graphics profile or one picked for the hardware).</summary>
    public static GameConfigPlan? ComposeForNewInstance(GamePreferences preferences, string? language, SystemSpecs? specs, ModpackProposal proposal)
    {
        var plan = ComposeForExistingInstance(proposal) ?? new GameConfigPlan();
        plan.SkipFirstRunScreens = true;
        plan.Language = preferences.GameLanguage ?? MinecraftLocales.FromLauncherCulture(language);
        if (preferences.Music != MusicPreference.Unmodified)
        {
            plan.MusicVolume = preferences.Music == MusicPreference.Off ? 0 : 1;
        }

        if (preferences.Fullbright)
        {
            plan.Gamma = 1.0;
        }

        var profile = preferences.Graphics != GraphicsProfile.Auto ? preferences.Graphics
            : specs is null ? GraphicsProfile.Auto
            : specs.TotalMemoryMb >= 16000 && specs.LogicalCores >= 8 ? GraphicsProfile.High
            : specs.TotalMemoryMb >= 8000 ? GraphicsProfile.Medium
            : GraphicsProfile.Low;
        (int View, int Simulation, string Graphics, string Particles, double Entities)? settings = profile switch
        {
            GraphicsProfile.Low => (6, 5, "fast", "minimal", 0.75),
            GraphicsProfile.Medium => (10, 8, "fancy", "decreased", 1.0),
            GraphicsProfile.High => (16, 12, "fancy", "all", 1.0),
            _ => null,
        };
        if (settings is { } s)
        {
            (plan.RenderDistance, plan.SimulationDistance, plan.Graphics, plan.Particles, plan.EntityDistanceScaling) =
                (s.View, s.Simulation, s.Graphics, s.Particles, s.Entities);
        }

        return plan;
    }

    /// <summary>The settings the proposal asks for, with shaders on when it brings a shader loader or
    /// pack; null when it asks for nothing.</summary>
    public static GameConfigPlan? ComposeForExistingInstance(ModpackProposal proposal)
    {
        var plan = proposal.Target.GameConfig is { } asked ? asked with { } : null;
        if (proposal.Mods.Any(m => m.Kind == "shader" || ShaderLoaders.Contains(m.ProjectId, StringComparer.OrdinalIgnoreCase)))
        {
            plan ??= new GameConfigPlan();
            plan.EnableShaders = true;
        }

        return plan;
    }

    /// <summary>Puts the player's required mods (and a minimap when wanted) first in a proposal for a
    /// modded instance, each once, with <paramref name="label"/> as the reason.</summary>
    public static ModpackProposal EnsurePreferredMods(ModpackProposal proposal, GamePreferences preferences, string label)
    {
        if (string.IsNullOrEmpty(proposal.Target.Loader) || string.Equals(proposal.Target.Loader, "vanilla", StringComparison.OrdinalIgnoreCase))
        {
            return proposal;
        }

        var missing = RequiredModCatalog.Picked(preferences)
            .Where(spec => !proposal.Mods.Any(m => string.Equals(m.ProjectId, spec.Slug, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.Title, spec.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(spec => new ProposedMod("modrinth", spec.Slug, null, spec.Name, null, "mod", label))
            .ToList();
        return missing.Count == 0 ? proposal : proposal with { Mods = [.. missing, .. proposal.Mods] };
    }

    /// <summary>Writes the plan into <c>options.txt</c> (other lines kept) and, for shaders, Iris's config.</summary>
    public static void WriteOptions(GameConfigPlan plan, string gameDir)
    {
        var file = Path.Combine(gameDir, "options.txt");
        var options = File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.Split(':', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
            : [];
        void Set(string key, object? value)
        {
            if (value is not null)
            {
                options[key] = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
            }
        }

        Set("lang", plan.Language);
        Set("guiScale", plan.GuiScale);
        Set("gamma", plan.Gamma);
        Set("renderDistance", plan.RenderDistance);
        Set("simulationDistance", plan.SimulationDistance);
        Set("maxFps", plan.MaxFps);
        Set("enableVsync", plan.VSync);
        Set("graphicsMode", plan.Graphics switch { "fast" => 0, "fancy" => 1, "fabulous" => 2, _ => null });
        Set("particles", plan.Particles switch { "all" => 0, "decreased" => 1, "minimal" => 2, _ => null });
        Set("entityDistanceScaling", plan.EntityDistanceScaling);
        Set("soundCategory_music", plan.MusicVolume);
        if (plan.SkipFirstRunScreens)
        {
            (options["onboardAccessibility"], options["tutorialStep"], options["skipMultiplayerWarning"], options["joinedFirstServer"]) =
                ("false", "none", "true", "true");
        }

        Directory.CreateDirectory(gameDir);
        File.WriteAllLines(file, options.Select(o => $"{o.Key}:{o.Value}"));
        if (plan.EnableShaders)
        {
            Directory.CreateDirectory(Path.Combine(gameDir, "config"));
            File.WriteAllText(Path.Combine(gameDir, "config", "iris.properties"), "enableShaders=true\n");
        }
    }
}
