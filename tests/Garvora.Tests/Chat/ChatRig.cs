using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Chat;
using Garvora.Chat.Guest;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Chat;

/// <summary>The operator signed in on moto's Cognito with the backend stand-in (<see cref="AuthRig"/>), and the
/// operator inbox joined as the app joins it: controller → API → HTTP transport, and the guest-chat socket
/// (its address set to the stand-in on this machine).</summary>
internal sealed class ChatRig : IAsyncDisposable
{
    public const string Me = "anna@garvora.test";
    public static readonly GuestChatLocation Cafe = new("loc-cafe", "Cafe", "cafe");
    public static readonly GuestChatLocation Bar = new("loc-bar", "Bar", "bar");

    public required AuthRig Auth { get; init; }
    public required HttpClient Http { get; init; }
    public required GuestInboxController Inbox { get; init; }
    public required string ApiBase { get; init; }

    public static async Task<ChatRig> StartAsync(bool signedIn = true)
    {
        var auth = await AuthRig.StartAsync();
        var session = (signedIn ? await auth.OwnerAsync() : auth.Create()).Sessions;
        var http = auth.Http();
        var inbox = new GuestInboxController(
            new GuestChatApi(new HttpGuestChatTransport(session, http)),
            new GuestChatSocket(session, () => new UriBuilder(auth.BackendUrl) { Scheme = "ws", Path = "/ws" }.ToString(),
                () => session.Brand.AdminWebBase));
        return new ChatRig { Auth = auth, Http = http, Inbox = inbox, ApiBase = session.Brand.ApiBase };
    }

    /// <summary>A visitor writes on the location's website; returns the conversation id.</summary>
    public async Task<string> GuestWritesAsync(GuestChatLocation loc, string visitorId, string name, string text)
    {
        var r = await Http.PostAsJsonAsync(ApiBase + "/api/v1/chat/start", new JsonObject
        {
            ["domain"] = loc.Domain, ["locationId"] = loc.Id, ["content"] = text,
            ["visitor"] = new JsonObject { ["visitorId"] = visitorId, ["name"] = name, ["channel"] = "widget" },
        });
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<JsonObject>())!["conversationId"]!.GetValue<string>();
    }

    /// <summary>Starts the inbox on both locations (the café first) and opens the conversation.</summary>
    public async Task OpenAsync(string conversationId)
    {
        await Inbox.StartAsync(Me, [Cafe, Bar]);
        await Inbox.OpenAsync(conversationId);
    }

    public static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    public async ValueTask DisposeAsync()
    {
        await Inbox.DisposeAsync();
        await Auth.DisposeAsync();
        Http.Dispose();
    }
}
