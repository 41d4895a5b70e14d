using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core.Json;

public static class LauncherJson
{
    /// <summary>The backend's and the socket's wire format: camelCase names, read case-insensitively,
    /// enums as camelCase strings, nulls left out.</summary>
    public static JsonSerializerOptions Wire { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>snake_case JSON of outside APIs (Modrinth, the AI model's tool input).</summary>
    public static JsonSerializerOptions Snake { get; } = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>The launcher's own files on disk: the same names, indented.</summary>
    public static JsonSerializerOptions File { get; } = new(Wire) { WriteIndented = true };
}
