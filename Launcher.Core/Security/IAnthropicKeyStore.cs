namespace Launcher.Core.Security;

/// <summary>The player's own Anthropic API key for the AI quick setup.</summary>
public interface IAnthropicKeyStore
{
    string? GetKey();

    void SetKey(string key);

    void ClearKey();

    bool HasKey { get; }
}
