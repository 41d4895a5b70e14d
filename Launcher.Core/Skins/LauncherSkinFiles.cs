using System.Text.Json;
using Launcher.Core.Accounts;
using Launcher.Core.Config;
using Launcher.Core.Json;

namespace Launcher.Core.Skins;

/// <summary>The launcher's own copy of each account's skin.</summary>
public static class LauncherSkinFiles
{
    public static string DefaultSkinsDir => Path.Combine(LauncherPaths.DataDir, "skins");

    /// <summary>Writes <c>&lt;account id&gt;.png</c> and, beside it, <c>&lt;account id&gt;.json</c> with the name,
    /// variant and time.</summary>
    public static void SaveForAccount(string dir, Account account, byte[] png, string variant, DateTimeOffset at)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, account.Id + ".png"), png);
        File.WriteAllText(Path.Combine(dir, account.Id + ".json"), JsonSerializer.Serialize(
            new { account.Username, variant, updatedAt = at.ToUnixTimeMilliseconds() }, LauncherJson.File));
    }
}
