/*
 * Keeps one API key as a single generic Windows credential under a fixed target. Reads return its
 * password or null, writes replace it, and clearing swallows every exception, including the one
 * for a missing entry.
 */
using Launcher.Core.Security;
using Meziantou.Framework.Win32;

namespace Launcher.App.Security;

/// <summary>
/// Windows Credential Manager-backed <see cref="IAnthropicKeyStore"/> (Meziantou.Framework.Win32.CredentialManager).
/// Stored as generic persist credential at target "pellatia-launcher:anthropic/api-key".
/// </summary>
public sealed class WindowsAnthropicKeyStore : IAnthropicKeyStore
{
    private const string Target = "pellatia-launcher:anthropic/api-key";
    private const string UserName = "pellatia";

    public string? GetKey()
    {
        return CredentialManager.ReadCredential(Target)?.Password;
    }

    public void SetKey(string key) =>
        CredentialManager.WriteCredential(Target, UserName, key, CredentialPersistence.LocalMachine);

    public void ClearKey()
    {
        try { CredentialManager.DeleteCredential(Target); }
        catch { }
    }

    /// <summary>
    /// Does a full credential read on each access, so a stored empty password counts as no key.
    /// </summary>
    public bool HasKey => !string.IsNullOrEmpty(GetKey());
}
