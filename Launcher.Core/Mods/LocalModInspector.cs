/*
 * Reads a mod jar as a zip, pulls out what its Fabric, Quilt or Forge metadata declares, and
 * decides whether a Minecraft version fits those declarations. Inspect parses fabric.mod.json and
 * quilt.mod.json as JSON and META-INF/mods.toml as TOML. It collects every Minecraft version
 * requirement from all three and takes name and version from the first source that has them.
 * MatchesMinecraft turns each requirement into alternatives of (operator, bound) conditions
 * through Alternatives and evaluates them with Compare. The evaluation uses three-valued logic,
 * where null means some version could not be read as numbers.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Tomlyn;
using Tomlyn.Model;

namespace Launcher.Core.Mods;

/// <summary>What a jar declares about itself in <c>fabric.mod.json</c>, <c>quilt.mod.json</c> or <c>META-INF/mods.toml</c>.</summary>
/// <param name="MinecraftDependencies">The Minecraft versions it declares, as written (each one alone suffices).</param>
public sealed record LocalModInfo(bool HasFabric, bool HasQuilt, bool HasForge, string? Name, string? Version, string[] MinecraftDependencies)
{
    public bool IsUnrecognized => !HasFabric && !HasQuilt && !HasForge;
}

public static partial class LocalModInspector
{
    /// <exception cref="InvalidDataException">Not a zip.</exception>
    public static LocalModInfo Inspect(Stream jar)
    {
        // leaveOpen keeps the caller's stream alive after the archive is disposed, so the caller
        // still owns and closes it. A stream that is not a zip throws here.
        using var zip = new ZipArchive(jar, ZipArchiveMode.Read, leaveOpen: true);
        var fabric = Json(zip, "fabric.mod.json");
        // Only the quilt_loader object is kept, and its presence is not what sets HasQuilt below.
        var quilt = Json(zip, "quilt.mod.json")?["quilt_loader"];
        var forge = zip.GetEntry("META-INF/mods.toml") is { } entry ? Toml(entry) : null;
        // Only the first [[mods]] table supplies the Forge name and version.
        var mod = (forge?.TryGetValue("mods", out var mods) == true ? mods as TomlTableArray : null)?.FirstOrDefault();

        // Fabric's depends.minecraft may be a single string or an array; both end up in the list.
        List<string> dependencies = [.. Strings(fabric?["depends"]?["minecraft"])];
        foreach (var dependency in quilt?["depends"] as JsonArray ?? [])
        {
            // Quilt dependency entries that are plain strings rather than objects are skipped.
            if (dependency is JsonObject { } o && (string?)o["id"] == "minecraft")
            {
                dependencies.AddRange(Strings(o["versions"]));
            }
        }

        // Forge dependencies are a table keyed by mod id, each holding an array of tables. Entries
        // from every mod in the jar are kept when their modId is minecraft and their versionRange
        // is a string.
        if (forge?.TryGetValue("dependencies", out var forgeDependencies) == true && forgeDependencies is TomlTable byMod)
        {
            dependencies.AddRange(byMod.Values.OfType<TomlTableArray>().SelectMany(d => d)
                .Where(d => d.TryGetValue("modId", out var id) && id as string == "minecraft")
                .Select(d => d.TryGetValue("versionRange", out var range) ? range as string : null).OfType<string>());
        }

        // HasQuilt depends only on the file being present, so a quilt.mod.json without
        // quilt_loader still counts. Name and version fall back from Fabric to Quilt to Forge, and
        // duplicate requirements are dropped.
        return new LocalModInfo(fabric is not null, zip.GetEntry("quilt.mod.json") is not null, forge is not null,
            (string?)fabric?["name"] ?? (string?)quilt?["metadata"]?["name"] ?? Value(mod, "displayName"),
            (string?)fabric?["version"] ?? (string?)quilt?["version"] ?? Value(mod, "version"),
            [.. dependencies.Distinct()]);
    }

    /// <summary>Whether <paramref name="minecraftVersion"/> fits one of the declared versions (Fabric/Quilt predicates such
    /// as <c>1.20.x</c>, <c>&gt;=1.20 &lt;1.21</c>, <c>~1.20.1</c>; Forge ranges such as <c>[1.20,1.21)</c>); null when
    /// nothing is declared or a version can't be read.</summary>
    public static bool? MatchesMinecraft(IEnumerable<string> dependencies, string minecraftVersion)
    {
        var all = dependencies.ToList();
        // Results are combined with nullable OR: any true gives true, otherwise any null gives
        // null, otherwise false. For example, ["23w13a", "1.20.x"] against 1.20.1 is true, but
        // ["23w13a"] alone is null.
        return all.Count == 0 ? null : all.Aggregate((bool?)false, (any, d) => any | Matches(d, minecraftVersion));
    }

    private static bool? Matches(string dependency, string version)
    {
        bool? any = false;
        // Alternatives are OR-ed and the conditions inside one alternative are AND-ed. An
        // alternative with no conditions, such as the one produced for "*", is true.
        foreach (var conditions in Alternatives(dependency.Trim()))
        {
            bool? all = true;
            foreach (var (op, bound) in conditions)
            {
                // Under nullable AND, an unreadable bound makes the alternative null unless
                // another condition is already false. No operator, or "=", falls to the
                // exact-match arm.
                all &= Compare(version, bound) is not { } c ? null
                    : op switch { ">=" => c >= 0, ">" => c > 0, "<=" => c <= 0, "<" => c < 0, _ => c == 0 };
            }

            any |= all;
        }

        return any;
    }

    private static IEnumerable<List<(string Op, string Bound)>> Alternatives(string dependency)
    {
        // In a Maven-style range, each bracketed group is its own alternative. For example,
        // [1.20,1.21) gives >=1.20 and <1.21, [1.20.1] gives =1.20.1, and (,1.21) gives only <1.21
        // because its low end is empty.
        if (dependency.StartsWith('[') || dependency.StartsWith('('))
        {
            foreach (Match m in MavenRange().Matches(dependency))
            {
                var (low, high) = (m.Groups["low"].Value.Trim(), m.Groups["high"].Value.Trim());
                List<(string, string)> range = m.Groups["comma"].Success ? [] : [("=", low)];
                if (m.Groups["comma"].Success && low.Length > 0)
                {
                    range.Add((m.Groups["open"].Value == "[" ? ">=" : ">", low));
                }

                if (high.Length > 0)
                {
                    range.Add((m.Groups["close"].Value == "]" ? "<=" : "<", high));
                }

                yield return range;
            }

            yield break;
        }

        List<(string, string)> conditions = [];
        // Space-separated predicates form a single alternative, and all of them must hold.
        foreach (var m in dependency.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => Predicate().Match(p)))
        {
            var (op, bound) = (m.Groups[1].Value, m.Groups[2].Value);
            var parts = bound.Split('.');
            var wildcard = Array.FindIndex(parts, p => p is "x" or "X" or "*");
            // A leading wildcard or "any" puts no limit on the version, so it adds no condition.
            if (wildcard == 0 || bound == "any")
            {
                continue;
            }

            // Three worked cases: 1.20.x has its wildcard at index 2, so it becomes >=1.20 and
            // <1.21. ~1.20.1 bumps the second part to give >=1.20.1 and <1.21, and ^1.20 bumps the
            // first part to give >=1.20 and <2. Without a wildcard, ~ or ^, the operator and bound
            // stay as written.
            string? below = wildcard > 0 ? Bump(parts, wildcard - 1) : op == "~" ? Bump(parts, Math.Min(1, parts.Length - 1)) : op == "^" ? Bump(parts, 0) : null;
            conditions.Add((below is null ? op : ">=", wildcard > 0 ? string.Join('.', parts[..wildcard]) : bound));
            if (below is not null)
            {
                conditions.Add(("<", below));
            }
        }

        yield return conditions;
    }

    /// <summary>
    /// Increments part i and drops everything after it; for example, parts 1, 20, 1 with i = 1 give
    /// 1.21. A non-numeric part is kept unchanged.
    /// </summary>
    private static string Bump(string[] parts, int i) =>
        string.Join('.', parts[..i].Append(int.TryParse(parts[i], out var n) ? (n + 1).ToString() : parts[i]));

    /// <summary>Compares the numeric parts (missing ones count as 0; a "-pre"/"+build" suffix is ignored); null when one isn't numeric.</summary>
    private static int? Compare(string a, string b)
    {
        if (Numbers(a) is not { } x || Numbers(b) is not { } y)
        {
            return null;
        }

        // For example, 1.20 equals 1.20.0, and 1.20.1 is greater than 1.20.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            if (x.ElementAtOrDefault(i).CompareTo(y.ElementAtOrDefault(i)) is var c and not 0)
            {
                return c;
            }
        }

        return 0;
    }

    private static int[]? Numbers(string version)
    {
        // 1.20.1-pre1 reads as 1, 20, 1. An empty string or a part like 23w13a makes the whole
        // result null.
        var parts = version.Split('-', '+')[0].Split('.');
        return parts.All(p => int.TryParse(p, out _)) ? [.. parts.Select(int.Parse)] : null;
    }

    private static JsonNode? Json(ZipArchive zip, string name)
    {
        if (zip.GetEntry(name) is not { } entry)
        {
            return null;
        }

        using var stream = entry.Open();
        // Malformed JSON throws from JsonNode.Parse, which ends the whole inspection.
        return JsonNode.Parse(stream);
    }

    private static TomlTable Toml(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open());
        return TomlSerializer.Deserialize<TomlTable>(reader.ReadToEnd())!;
    }

    /// <summary>
    /// A lone string value gives one item and any other node gives none. Null elements of an array
    /// are dropped.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? node) => node switch
    {
        JsonArray array => array.Select(n => (string?)n).OfType<string>(),
        JsonValue value when value.TryGetValue<string>(out var text) => [text],
        _ => [],
    };

    private static string? Value(TomlTable? table, string key) => table?.TryGetValue(key, out var value) == true ? value as string : null;

    [GeneratedRegex(@"(?<open>[\[(])(?<low>[^,\])]*)(?<comma>,(?<high>[^\])]*))?(?<close>[\])])")]
    private static partial Regex MavenRange();

    [GeneratedRegex(@"^(>=|<=|>|<|=|~|\^)?(.*)$")]
    private static partial Regex Predicate();
}
