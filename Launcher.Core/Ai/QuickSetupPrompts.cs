using System.Text.Json;
using System.Text.RegularExpressions;
using Launcher.Core.Config;
using Launcher.Core.Minecraft;

namespace Launcher.Core.Ai;

/// <summary>The context lines the quick setup puts in front of (or after) the player's words for the model.</summary>
public static partial class QuickSetupPrompts
{
    /// <summary>Lines of the crashed game's log sent for a diagnosis.</summary>
    private const int LogTailLines = 60;

    /// <summary>The context for building a setup that plays together with a friend's; false for a name
    /// that can't be a Minecraft player name (3 to 16 letters, digits or underscores).</summary>
    public static bool TryBuildMatchSetupContext(string friendName, out string context)
    {
        var valid = PlayerName().IsMatch(friendName ?? "");
        context = valid
            ? $"[Context] The player wants a setup that can play together with their friend \"{friendName}\": the same Minecraft version, loader and required client mods. Ask what the friend plays if you can't tell, then propose a new instance."
            : "";
        return valid;
    }

    /// <summary>The context for diagnosing a crash: the instance, the exit code and the end of its log.</summary>
    public static string BuildCrashDiagnosisContext(string name, string instanceId, int exitCode)
    {
        var log = Path.Combine(LauncherPaths.InstancesDir, instanceId, "logs", "latest.log");
        var tail = File.Exists(log) ? string.Join("\n", File.ReadLines(log).TakeLast(LogTailLines)) : "(no log found)";
        return $"[Context] The game of instance \"{name}\" (id {instanceId}) crashed with exit code {exitCode}. " +
               $"Explain the likely cause in plain words and propose a fix for this instance.\nEnd of its log:\n{tail}";
    }

    /// <summary>The player's message with its target in front: the selected instance, or a new one (on the
    /// chosen Minecraft version, when one is pinned).</summary>
    public static string BuildModifyContext(string text, string? instanceId, string? name, string? descriptor, string? version)
    {
        var target = string.IsNullOrEmpty(instanceId)
            ? "a new instance" + (version is null ? "" : $" on Minecraft {version}")
            : $"the existing instance \"{name}\" (id {instanceId}, {descriptor}); use mode existing_instance";
        return $"[Context] Target: {target}.\n\n{text}";
    }

    /// <summary>The player's saved game preferences as one fixed-schema line, required mods by name.</summary>
    public static string BuildPreferencesContext(bool minimap, bool fullbright, string language, MusicPreference music,
        IReadOnlyList<RequiredModSpec> requiredMods, IReadOnlyList<string> conflicts) =>
        $"\n[Preferences] minimap={OnOff(minimap)}; fullbright={OnOff(fullbright)}; language={language}; music={music}; " +
        $"required_mods={List(requiredMods.Select(m => m.Name))}; conflicts={List(conflicts)}";

    private static string OnOff(bool value) => value ? "on" : "off";

    private static string List(IEnumerable<string> items) => string.Join(", ", items.DefaultIfEmpty("none"));

    [GeneratedRegex("^[A-Za-z0-9_]{3,16}$")]
    private static partial Regex PlayerName();
}

/// <summary>Takes the follow-up suggestions out of a reply: a <c>&lt;suggestions&gt;</c> block with one per line.</summary>
public static partial class SuggestionParser
{
    private const int Max = 4;

    /// <summary>The reply without the block (an unclosed block runs to the end), and the suggestions in it
    /// (list marks trimmed, blank lines dropped, at most four).</summary>
    public static (string Cleaned, IReadOnlyList<string> Extracted) Extract(string reply)
    {
        var match = Block().Match(reply);
        if (!match.Success)
        {
            return (reply, []);
        }

        var suggestions = match.Groups[1].Value.Split('\n')
            .Select(l => l.Trim().TrimStart('-', '*', '•').Trim())
            .Where(l => l.Length > 0)
            .Take(Max)
            .ToList();
        return ((reply[..match.Index] + reply[(match.Index + match.Length)..]).Trim(), suggestions);
    }

    [GeneratedRegex(@"<suggestions>(.*?)(?:</suggestions>|$)", RegexOptions.Singleline)]
    private static partial Regex Block();
}

/// <summary>A one-line, language-neutral account of a tool call for the approval card.</summary>
public static class ToolCallSummary
{
    /// <summary>E.g. "set_instance_memory · instance_id: a1 · memory_max_mb: 6144".</summary>
    public static string Describe(string toolName, JsonElement input) =>
        input.ValueKind != JsonValueKind.Object
            ? toolName
            : string.Join(" · ", input.EnumerateObject().Select(p => $"{p.Name}: {Value(p.Value)}").Prepend(toolName));

    private static string Value(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
}
