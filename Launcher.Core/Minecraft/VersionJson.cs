using System.Text.Json.Nodes;

namespace Launcher.Core.Minecraft;

/// <summary>Reading Mojang's version JSON: rules, loader profiles on top of their game version, library paths.</summary>
public static class VersionJson
{
    /// <summary>The operating system as the rules name it.</summary>
    public static string OsName { get; } = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>No rules allow; otherwise the last rule that matches this machine decides, and none
    /// matching disallows. Of the features (demo user, custom resolution...) none is on.</summary>
    public static bool Allows(JsonNode? rules)
    {
        if (rules is not JsonArray list)
        {
            return true;
        }

        var allowed = false;
        foreach (var rule in list)
        {
            var os = rule?["os"];
            var matches = (os?["name"] is null || (string?)os["name"] == OsName)
                && (os?["arch"] is null || ((string?)os["arch"] == "x86") == !Environment.Is64BitProcess)
                && (rule?["features"] is not JsonObject features || features.All(f => (bool?)f.Value == false));
            if (matches)
            {
                allowed = (string?)rule?["action"] == "allow";
            }
        }

        return allowed;
    }

    /// <summary>The arguments of an <c>arguments.game</c> or <c>arguments.jvm</c> list that apply here.</summary>
    public static IEnumerable<string> Arguments(JsonNode? list)
    {
        foreach (var argument in list as JsonArray ?? [])
        {
            if (argument is JsonValue plain)
            {
                yield return (string)plain!;
            }
            else if (Allows(argument?["rules"]))
            {
                var value = argument?["value"];
                foreach (var item in value as JsonArray ?? [])
                {
                    yield return (string)item!;
                }

                if (value is JsonValue single)
                {
                    yield return (string)single!;
                }
            }
        }
    }

    /// <summary>A loader profile over the version it inherits from: its libraries first, replacing the
    /// parent's of the same group, name and classifier; its arguments after the parent's; its other fields winning.</summary>
    public static JsonObject Merge(JsonObject parent, JsonObject child)
    {
        var merged = (JsonObject)parent.DeepClone();
        foreach (var (key, value) in child)
        {
            merged[key] = key switch
            {
                "libraries" => new JsonArray([.. Items(value), .. Items(parent[key]).Where(l => Items(value).All(c => LibraryKey(c) != LibraryKey(l)))]),
                "arguments" => new JsonObject
                {
                    ["game"] = new JsonArray([.. Items(parent[key]?["game"]), .. Items(value?["game"])]),
                    ["jvm"] = new JsonArray([.. Items(parent[key]?["jvm"]), .. Items(value?["jvm"])]),
                },
                _ => value?.DeepClone(),
            };
        }

        merged.Remove("inheritsFrom");
        return merged;
    }

    /// <summary>"group:artifact:version[:classifier]" as a path under the libraries folder.</summary>
    public static string MavenPath(string name)
    {
        var parts = name.Split(':');
        var file = $"{parts[1]}-{parts[2]}{(parts.Length > 3 ? "-" + parts[3] : "")}.jar";
        return string.Join('/', [.. parts[0].Split('.'), parts[1], parts[2], file]);
    }

    private static string LibraryKey(JsonNode? library)
    {
        var parts = ((string?)library?["name"] ?? "").Split(':');
        return parts.Length < 2 ? "" : $"{parts[0]}:{parts[1]}{(parts.Length > 3 ? ":" + parts[3] : "")}";
    }

    private static IEnumerable<JsonNode?> Items(JsonNode? list) => (list as JsonArray ?? []).Select(n => n?.DeepClone());
}
