using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Backend;
using Garvora.Chat;
using Garvora.Chat.Guest;
using Garvora.Core.Config;
using Garvora.Core.Session;
using Microsoft.AspNetCore.Builder;

namespace Garvora.Tests.Chat;

/// <summary>The signed-in operator's session: a bearer token, and the brand whose API, socket and
/// admin web bases point at the backend stand-in.</summary>
internal sealed class ChatSession(string? token, string apiBase) : ISessionProviding
{
    public BrandInfo Brand { get; } = new("garvora.test", apiBase, apiBase.Replace("http://", "ws://") + "/ws",
        BrandCircuit.Aws, "", "", "", "", "", "", apiBase, "");
    public Task<bool> IsSignedInAsync(CancellationToken ct = default) => Task.FromResult(token is not null);
    public Task<string?> CurrentUserSubAsync(CancellationToken ct = default) => Task.FromResult(token);
    public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => Task.FromResult(token);
    public Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default) => Task.FromResult(token);
    public Task<string?> CurrentRoleAsync(CancellationToken ct = default) => Task.FromResult<string?>("owner");
    public Task<string?> CurrentNameAsync(CancellationToken ct = default) => Task.FromResult(token);
    public Task<string?> CurrentEmailAsync(CancellationToken ct = default) => Task.FromResult(token);
}

/// <summary>The backend stand-in on a free port and the operator inbox joined to it as the app
/// joins it: controller → API → HTTP transport, and the guest-chat socket.</summary>
internal sealed class ChatRig : IAsyncDisposable
{
    public const string Me = "anna@garvora.test";
    public static readonly GuestChatLocation Cafe = new("loc-cafe", "Cafe", "cafe");
    public static readonly GuestChatLocation Bar = new("loc-bar", "Bar", "bar");

    public required WebApplication App { get; init; }
    public required HttpClient Http { get; init; }
    public required GuestInboxController Inbox { get; init; }
    public required string ApiBase { get; init; }

    public static async Task<ChatRig> StartAsync(string? token = "operator-token")
    {
        var (app, baseUrl) = await BackendHost.StartAsync();
        var apiBase = baseUrl.ToString().TrimEnd('/');
        var session = new ChatSession(token, apiBase);
        var http = new HttpClient();
        var inbox = new GuestInboxController(
            new GuestChatApi(new HttpGuestChatTransport(session, http)),
            new GuestChatSocket(session, () => session.Brand.WsUrl, () => session.Brand.AdminWebBase));
        return new ChatRig { App = app, Http = http, Inbox = inbox, ApiBase = apiBase };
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
        await App.DisposeAsync();
        Http.Dispose();
    }
}
