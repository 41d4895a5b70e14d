using System.Net.Http.Json;
using Launcher.Core.Accounts;
using Launcher.Core.Security;

namespace Launcher.Core.Worlds;

/// <summary>Proves to the Worlds API that the account owns its Minecraft Java identity and links it.</summary>
public interface IWorldsJavaIdentityProofService
{
    Task<WorldsIdentity> VerifyAsync(Account account, string bearer, CancellationToken ct);
}

/// <summary>The Java identity proof of Minecraft servers: the signed-in Microsoft account joins the challenge's
/// server id at Mojang's session server, and the Worlds API checks that join. The Minecraft access token goes
/// to Mojang only.</summary>
public sealed class WorldsJavaIdentityProofService : IWorldsJavaIdentityProofService
{
    public const string JoinUrl = "https://sessionserver.mojang.com/session/minecraft/join";

    private readonly IWorldsClient _client;
    private readonly IAccountStore _accounts;
    private readonly ITokenStore _tokens;
    private readonly HttpClient _http;

    public WorldsJavaIdentityProofService(IWorldsClient client, IAccountStore accounts, ITokenStore tokens, HttpClient http)
    {
        _client = client;
        _accounts = accounts;
        _tokens = tokens;
        _http = http;
    }

    /// <summary>The account that plays Java for <paramref name="account"/>: a backend account's linked
    /// Microsoft account, else the account itself.</summary>
    public static string JavaAccountId(Account account) => account.LinkedMicrosoftAccountId ?? account.Id;

    public async Task<WorldsIdentity> VerifyAsync(Account account, string bearer, CancellationToken ct)
    {
        var java = _accounts.GetById(JavaAccountId(account));
        var accessToken = java is null ? null : _tokens.GetMinecraftAccessToken(java.Id);
        if (java is null || accessToken is null)
        {
            throw new WorldsApiException("identity_required",
                "Sign in with the Microsoft account that owns Minecraft: Java Edition first.", null);
        }

        var challenge = await _client.CreateJavaChallengeAsync(bearer, ct).ConfigureAwait(false);
        using (var join = await _http.PostAsJsonAsync(JoinUrl,
            new { accessToken, selectedProfile = java.Uuid.Replace("-", ""), serverId = challenge.ServerId }, ct).ConfigureAwait(false))
        {
            join.EnsureSuccessStatusCode();
        }

        return await _client.CompleteJavaChallengeAsync(bearer, challenge.ChallengeId, java.Username, ct).ConfigureAwait(false);
    }
}
