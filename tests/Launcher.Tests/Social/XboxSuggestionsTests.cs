/*
 * Tests the backend calls for Xbox friend suggestions and friend requests, and the direct Xbox
 * Live call that adds a player to the people list. FakeBackend records each call as its method and
 * path, bearer token and body. The raw FakeHttp client records the full HttpRequestMessage,
 * including headers.
 */
using System.Net;
using Launcher.Core.Authentication;
using Launcher.Tests.Backend;

namespace Launcher.Tests.Social;

public class XboxSuggestionsTests
{
    [Fact]
    public async Task Suggestions_and_requests_go_to_the_backend_with_the_xbox_header()
    {
        var backend = new FakeBackend()
            .On("POST /api/friends/xbox-suggestions", """
                {"suggestions":[{"xuid":"x1","uuid":"u1","username":"Alex","gamertag":"AlexGT","isPremium":true,"relationship":"pending_in"}],
                 "incoming":[{"xuid":"x2","display_name":"Bo"}]}
                """)
            .On("POST /api/friends/requests", "")
            .On("POST /api/friends/requests/u1/accept", "");
        var api = backend.Client();

        // The Xbox authorization header is sent as authHeader in the JSON body, next to the
        // backend bearer token.
        var resp = (await api.GetXboxSuggestionsAsync("jwt", "XBL3.0 x=h;t"))!;
        await api.SendFriendRequestAsync("jwt", "u3");
        await api.AcceptFriendRequestAsync("jwt", "u1");

        Assert.Equal(new XboxSuggestion("x1", "u1", "Alex", "AlexGT", true, "pending_in"), resp.Suggestions!.Single());
        Assert.Equal(new XboxIncomingRequest("x2", "Bo"), resp.Incoming!.Single());
        // Accepting a request posts no body at all, so its recorded body is null.
        Assert.Equal(
            [("POST /api/friends/xbox-suggestions", "jwt", """{"authHeader":"XBL3.0 x=h;t"}"""),
             ("POST /api/friends/requests", "jwt", """{"uuid":"u3"}"""),
             ("POST /api/friends/requests/u1/accept", "jwt", null)],
            backend.Requests);
    }

    [Fact]
    public async Task Adding_on_xbox_puts_the_player_on_the_people_list()
    {
        // The Xbox call succeeds with 204 and no content.
        var xbox = new FakeHttp(_ => new HttpResponseMessage(HttpStatusCode.NoContent));

        await new XboxSocialClient(xbox.Client()).AddFriendAsync("XBL3.0 x=h;t", "2535");

        var request = xbox.Requests.Single().Request;
        // Adding a friend is a PUT to the caller's people list with the xuid in the path.
        Assert.Equal((HttpMethod.Put, "https://social.xboxlive.com/users/me/people/xuid(2535)"), (request.Method, request.RequestUri!.ToString()));
        Assert.Equal("XBL3.0 x=h;t", request.Headers.GetValues("Authorization").Single());
        // The Xbox header is passed unchanged, with contract version 2.
        Assert.Equal("2", request.Headers.GetValues("x-xbl-contract-version").Single());
    }
}
