/*
 * Generic fake HTTP handler: a test supplies a function that builds each response, and every
 * request is stored with its body text before that function runs.
 */
using System.Net;
using System.Text;

namespace Launcher.Tests;

/// <summary>Stands for an outside server: answers each request from <see cref="Respond"/> and records it.</summary>
public sealed class FakeHttp : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

    public FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> respond) => _respond = respond;

    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    public HttpClient Client() => new(this);

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // The lock keeps requests sent concurrently from corrupting the list.
        lock (Requests)
        {
            Requests.Add((request, body));
        }

        return _respond(request);
    }
}
