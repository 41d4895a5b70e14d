using System.Net;

namespace Launcher.Core.MinecraftServices;

public enum MojangNameStatus
{
    Unknown,
    Free,
    Taken,
}

/// <summary>Whether a Java profile holds a name, from Mojang's public name lookup. Never throws: anything but a clear
/// answer is <see cref="MojangNameStatus.Unknown"/>.</summary>
public static class MojangNameCheck
{
    public const string LookupUrl = "https://api.mojang.com/users/profiles/minecraft/";

    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static async Task<MojangNameStatus> CheckAsync(string name, HttpClient? http = null)
    {
        try
        {
            using var response = await (http ?? DefaultHttp).GetAsync(LookupUrl + Uri.EscapeDataString(name)).ConfigureAwait(false);
            return response.StatusCode switch
            {
                HttpStatusCode.OK => MojangNameStatus.Taken,
                HttpStatusCode.NotFound or HttpStatusCode.NoContent => MojangNameStatus.Free,
                _ => MojangNameStatus.Unknown,
            };
        }
        catch (Exception)
        {
            return MojangNameStatus.Unknown;
        }
    }
}
