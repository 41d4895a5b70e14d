/*
 * Fakes the backend as an HttpMessageHandler behind a real PellaTiaApiClient. Tests register
 * canned answers keyed by method and path, the client sends through SendAsync, and the handler
 * records every call for later assertions. MemoryTokenStore keeps tokens in a dictionary so
 * session tests can seed and inspect them without touching disk.
 */
using System.Net;
using Launcher.Core.Authentication;
using Launcher.Core.Security;

namespace Launcher.Tests.Backend;

/// <summary>Stands for the backend: records each request and answers the canned JSON of its
/// "METHOD /path?query" (404 for anything else).</summary>
public sealed class FakeBackend : HttpMessageHandler
{
    /// <summary>
    /// One tuple per request in send order, so tests index it by call position. Bearer holds only
    /// the Authorization parameter and is null when no header was set.
    /// </summary>
    public List<(string Call, string? Bearer, string? Body)> Requests { get; } = [];

    public Dictionary<string, (HttpStatusCode Status, string Json)> Answers { get; } = [];

    public FakeBackend On(string call, string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        // Assigning through the indexer replaces an earlier answer for the same call, which lets a
        // test change the reply partway through.
        Answers[call] = (status, json);
        return this;
    }

    public PellaTiaApiClient Client() => new(new HttpClient(this), "https://backend.test");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // PathAndQuery drops the host, so the key is, for example, "GET
        // /api/players/u2/profile?limit=120" whatever base address the client was given.
        var call = $"{request.Method} {request.RequestUri!.PathAndQuery}";
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((call, request.Headers.Authorization?.Parameter, body));
        // Calls with no registered answer get 404 with an empty body.
        var (status, json) = Answers.TryGetValue(call, out var answer) ? answer : (HttpStatusCode.NotFound, "");
        return new HttpResponseMessage(status) { Content = new StringContent(json) };
    }
}

/// <summary>An <see cref="ITokenStore"/> in memory.</summary>
public sealed class MemoryTokenStore : ITokenStore
{
    private readonly Dictionary<string, string> _tokens = [];

    /// <summary>
    /// The prefixes keep the three token kinds apart, so one id can hold a token of each kind
    /// without collisions.
    /// </summary>
    public string? GetPellaTiaToken(string pellaTiaAccountId) => Get("pellatia:" + pellaTiaAccountId);

    public void SetPellaTiaToken(string pellaTiaAccountId, string? token) => Set("pellatia:" + pellaTiaAccountId, token);

    public string? GetMicrosoftRefreshToken(string accountId) => Get("refresh:" + accountId);

    public void SetMicrosoftRefreshToken(string accountId, string? refreshToken) => Set("refresh:" + accountId, refreshToken);

    public string? GetMinecraftAccessToken(string accountId) => Get("minecraft:" + accountId);

    public void SetMinecraftAccessToken(string accountId, string? accessToken) => Set("minecraft:" + accountId, accessToken);

    private string? Get(string key) => _tokens.GetValueOrDefault(key);

    private void Set(string key, string? value)
    {
        // Setting null deletes the entry, so a later Get returns null just as for a key that was
        // never set.
        if (value is null)
        {
            _tokens.Remove(key);
        }
        else
        {
            _tokens[key] = value;
        }
    }
}
