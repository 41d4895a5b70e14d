/*
 * Client for the Worlds backend: each public method maps one endpoint onto SendAsync with a bearer
 * token and an optional JSON body. Accepting an invitation also sends an idempotency key.
 * SendAsync serializes the body with LauncherJson.Wire and sends it relative to the client's base
 * address. It either deserializes the answer into the requested type or throws WorldsApiException,
 * built from the error body or, failing that, from the status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Core.Json;

namespace Launcher.Core.Worlds;

/// <summary>The Worlds API over HTTP: JSON in the backend's wire format, errors as
/// <c>{"code","message","requestId"}</c>.</summary>
public sealed class WorldsClient : IWorldsClient
{
    public const string BaseAddress = "https://api.pellatia.net/api/worlds/";

    private readonly HttpClient _http;

    public WorldsClient(HttpClient http)
    {
        _http = http;
        // The base address is set only when the injected HttpClient has none. The trailing slash
        // makes relative paths such as worlds append after the last segment instead of replacing
        // it.
        _http.BaseAddress ??= new Uri(BaseAddress);
    }

    public Task<WorldsPage<WorldsSummary>> ListWorldsAsync(string bearer, CancellationToken ct) =>
        SendAsync<WorldsPage<WorldsSummary>>(HttpMethod.Get, "worlds", bearer, null, ct);

    public Task<WorldsPage<WorldsIdentity>> ListIdentitiesAsync(string bearer, CancellationToken ct) =>
        SendAsync<WorldsPage<WorldsIdentity>>(HttpMethod.Get, "identities", bearer, null, ct);

    public Task<WorldsStatus> GetStatusAsync(string bearer, string worldId, CancellationToken ct) =>
        SendAsync<WorldsStatus>(HttpMethod.Get, $"worlds/{Segment(worldId)}/status", bearer, null, ct);

    public Task<WorldsAccessGrant> GetAccessGrantAsync(string bearer, string worldId, string grantId, CancellationToken ct) =>
        SendAsync<WorldsAccessGrant>(HttpMethod.Get, $"worlds/{Segment(worldId)}/access-grants/{Segment(grantId)}", bearer, null, ct);

    // The invitation token is a secret, so it travels in the body, never in the address.
    public Task<WorldsInvitationPreview> ResolveInvitationAsync(string bearer, string token, CancellationToken ct) =>
        SendAsync<WorldsInvitationPreview>(HttpMethod.Post, "invitations/resolve", bearer, new { token }, ct);

    /// <summary>
    /// The answer is read as a JsonElement only so the shared error handling runs; its content is
    /// discarded.
    /// </summary>
    public Task AcceptInvitationAsync(string bearer, string token, WorldsInvitationAcceptRequest request, string idempotencyKey, CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, "invitations/accept", bearer,
            new { token, request.IdentityLinkId, request.EndpointId }, ct, idempotencyKey);

    public Task<WorldsLaunchSession> CreateLaunchSessionAsync(string bearer, WorldsLaunchSelection selection, CancellationToken ct) =>
        SendAsync<WorldsLaunchSession>(HttpMethod.Post, $"worlds/{Segment(selection.WorldId)}/launch-sessions", bearer,
            new { selection.EndpointId, selection.IdentityLinkId }, ct);

    public Task<WorldsLaunchAuthorization> AuthorizeLaunchAsync(string bearer, string worldId, string launchSessionId, CancellationToken ct) =>
        SendAsync<WorldsLaunchAuthorization>(HttpMethod.Post,
            $"worlds/{Segment(worldId)}/launch-sessions/{Segment(launchSessionId)}/authorize", bearer, null, ct);

    public Task<WorldsJavaChallenge> CreateJavaChallengeAsync(string bearer, CancellationToken ct) =>
        SendAsync<WorldsJavaChallenge>(HttpMethod.Post, "identities/minecraft-java/challenges", bearer, null, ct);

    public Task<WorldsIdentity> CompleteJavaChallengeAsync(string bearer, string challengeId, string profileName, CancellationToken ct) =>
        SendAsync<WorldsIdentity>(HttpMethod.Post, $"identities/minecraft-java/challenges/{Segment(challengeId)}/complete", bearer,
            new { profileName }, ct);

    /// <summary>
    /// Escaping keeps an id containing / or ? from changing the path it is placed in.
    /// </summary>
    private static string Segment(string value) => Uri.EscapeDataString(value);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string bearer, object? body, CancellationToken ct, string? idempotencyKey = null)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body, options: LauncherJson.Wire),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (idempotencyKey is not null)
        {
            // The header is added only when a key is passed, and only AcceptInvitationAsync passes
            // one.
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            ErrorBody? error = null;
            // An empty or non-JSON error body leaves error null, so the code and message fall back
            // to the status.
            try { error = JsonSerializer.Deserialize<ErrorBody>(text, LauncherJson.Wire); }
            catch (JsonException) { }

            var status = (int)response.StatusCode;
            // For example, a 503 with an HTML body throws code http_503, a message built from the
            // status and reason phrase, and no request id.
            throw new WorldsApiException(error?.Code ?? $"http_{status}",
                error?.Message ?? $"The Worlds service answered {status} {response.ReasonPhrase}.", error?.RequestId);
        }

        // An empty success body returns default, which is null for reference types. Otherwise the
        // JSON is deserialized, and invalid JSON throws JsonException.
        return text.Length == 0 ? default! : JsonSerializer.Deserialize<T>(text, LauncherJson.Wire)!;
    }

    private sealed record ErrorBody(string? Code, string? Message, string? RequestId);
}
