namespace Launcher.Core.Authentication;

/// <summary>Xbox Live's social API for the player an Xbox auth header (<see cref="XboxSocialContext.AuthHeader"/>)
/// signs in.</summary>
public sealed class XboxSocialClient
{
    public const string BaseUrl = "https://social.xboxlive.com/";

    private readonly HttpClient _http;

    public XboxSocialClient(HttpClient http) => _http = http;

    /// <summary>Adds the player <paramref name="xuid"/> to the people list: a friend request, or its acceptance
    /// when they asked first.</summary>
    public async Task AddFriendAsync(string xboxAuthHeader, string xuid)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{BaseUrl}users/me/people/xuid({xuid})");
        request.Headers.TryAddWithoutValidation("Authorization", xboxAuthHeader);
        request.Headers.Add("x-xbl-contract-version", "2");
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }
}
