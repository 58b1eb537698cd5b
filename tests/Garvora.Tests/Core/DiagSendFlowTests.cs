using System.Text.Json.Nodes;
using Garvora.Core.SupportDiag;

namespace Garvora.Tests.Core;

public sealed class DiagSendFlowTests
{
    private const string Id = "dg_self0001";

    private static DiagSendFlow Flow(string apiBase, HttpClient http) =>
        new(new DiagHttpApi(_ => Task.FromResult<DiagAuth?>(new DiagAuth(apiBase, "tok")), http), "pos-windows");

    [Fact]
    public async Task A_self_send_registers_uploads_the_pos_part_and_completes()
    {
        using var server = new LoopbackServer(r => r.Path switch
        {
            "/remote/diag/self" => (200, $$"""{"id":"{{Id}}","ref":"R-77","uploadTicket":"t1"}"""),
            _ => (200, "{}"),
        });
        using var http = new HttpClient();

        var outcome = await Flow(server.BaseUrl, http).SelfAsync("printer jams", withBridge: false,
            new DiagDevice("pos-windows", "Till 1"), server.BaseUrl, id => $$"""{"for":"{{id}}"}""", bridge: null);

        Assert.Equal(new DiagResult.SelfSent("R-77", null), DiagResult.Of(outcome));
        var self = await server.NextAsync(r => r.Path == "/remote/diag/self");
        Assert.Equal("Bearer tok", self.Authorization);
        Assert.Equal("printer jams", (string?)JsonNode.Parse(self.Body)!["note"]);
        var part = await server.NextAsync(r => r.Method == "PUT");
        Assert.Equal($"/remote/diag/{Id}/part/pos", part.Path);
        Assert.Equal($$"""{"for":"{{Id}}"}""", part.Body);
        var complete = await server.NextAsync(r => r.Path.EndsWith("/complete"));
        Assert.Equal("sent", (string?)JsonNode.Parse(complete.Body)!["parts"]!["pos"]);
    }

    [Fact]
    public async Task A_refused_self_send_fails_with_the_servers_code_and_status()
    {
        using var server = new LoopbackServer(_ => (429, """{"error":"Rate Limited","retryAfterSec":30}"""));
        using var http = new HttpClient();

        var outcome = await Flow(server.BaseUrl, http).SelfAsync(null, false, new DiagDevice("pos-windows"),
            server.BaseUrl, _ => "{}", null);

        Assert.Equal(new DiagSendOutcome.Failed("rate_limited", 429, 30), outcome);
        var row = DiagSelfReport.Of(outcome, bridgeRequested: false, server.BaseUrl, DateTimeOffset.UnixEpoch);
        Assert.Equal(DiagReasonKind.RateLimited, row.FailureKind);
        Assert.Equal("127.0.0.1", row.ApiHost);
    }

    [Fact]
    public void An_upload_base_from_the_server_is_used_only_on_the_api_host_and_the_requests_path()
    {
        const string api = "https://api.garvora-com.example";
        Assert.Equal(api + "/remote/diag/" + Id, DiagSendFlow.ResolveUploadBase(api + "/remote/diag/" + Id + "/", api, Id));
        Assert.Equal(api + "/remote/diag/" + Id, DiagSendFlow.ResolveUploadBase("https://evil.example/remote/diag/" + Id, api, Id));
        Assert.Equal(api + "/remote/diag/" + Id, DiagSendFlow.ResolveUploadBase("http://api.garvora-com.example/remote/diag/" + Id, api, Id));
    }
}
