/*
 * Keeps three kinds of launcher secret as Windows generic credentials, one per secret kind and
 * account id: the PellaTia session token, the Microsoft refresh token and the Minecraft access
 * token. Every public getter and setter goes through Read or Write, and both name the credential
 * with Target. Writing a null secret deletes the credential instead of storing it.
 */
using Launcher.Core.Security;
using Meziantou.Framework.Win32;

namespace Launcher.App.Security;

/// <summary>
/// Windows Credential Manager-backed <see cref="ITokenStore"/> (Meziantou.Framework.Win32.CredentialManager),
/// one generic credential per secret under the target "pellatia-launcher:&lt;kind&gt;/&lt;id&gt;".
/// </summary>
public sealed class WindowsTokenStore : ITokenStore
{
    /// <summary>
    /// Every credential is stored under this user name. Reads look a credential up by its target
    /// alone and return only its password.
    /// </summary>
    private const string UserName = "pellatia";

    public string? GetPellaTiaToken(string pellaTiaAccountId) => Read("pellatia-token", pellaTiaAccountId);

    public void SetPellaTiaToken(string pellaTiaAccountId, string? token) => Write("pellatia-token", pellaTiaAccountId, token);

    public string? GetMicrosoftRefreshToken(string accountId) => Read("ms-refresh", accountId);

    public void SetMicrosoftRefreshToken(string accountId, string? refreshToken) => Write("ms-refresh", accountId, refreshToken);

    public string? GetMinecraftAccessToken(string accountId) => Read("mc-access", accountId);

    public void SetMinecraftAccessToken(string accountId, string? accessToken) => Write("mc-access", accountId, accessToken);

    /// <summary>
    /// Builds the credential name from the secret kind and the id, so the same id under different
    /// kinds never collides. For example, Target("ms-refresh", "a1") gives
    /// "pellatia-launcher:ms-refresh/a1".
    /// </summary>
    private static string Target(string kind, string id) => $"pellatia-launcher:{kind}/{id}";

    /// <summary>
    /// A null credential gives a null secret through the null-conditional access.
    /// </summary>
    private static string? Read(string kind, string id) => CredentialManager.ReadCredential(Target(kind, id))?.Password;

    private static void Write(string kind, string id, string? secret)
    {
        // A null secret means "forget it": the credential is deleted and nothing is written.
        if (secret is null)
        {
            // Deleting a missing credential is swallowed, so clearing twice is harmless.
            try { CredentialManager.DeleteCredential(Target(kind, id)); }
            catch { }
            return;
        }

        // Stores the secret as the credential's password with LocalMachine persistence, so it is
        // kept beyond the current logon session.
        CredentialManager.WriteCredential(Target(kind, id), UserName, secret, CredentialPersistence.LocalMachine);
    }
}
