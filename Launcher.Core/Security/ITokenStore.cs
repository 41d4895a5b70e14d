namespace Launcher.Core.Security;

/// <summary>The secrets kept per account, outside the account file. Setting null deletes.</summary>
public interface ITokenStore
{
    /// <summary>The backend's session token for a backend account id.</summary>
    string? GetPellaTiaToken(string pellaTiaAccountId);

    void SetPellaTiaToken(string pellaTiaAccountId, string? token);

    /// <summary>The Microsoft refresh token of a Microsoft account, by account id.</summary>
    string? GetMicrosoftRefreshToken(string accountId);

    void SetMicrosoftRefreshToken(string accountId, string? refreshToken);

    /// <summary>The Minecraft services access token the game is started with, by account id.</summary>
    string? GetMinecraftAccessToken(string accountId);

    void SetMinecraftAccessToken(string accountId, string? accessToken);
}
