using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.SupportDiag;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Core;

[Collection(AuthCollection.Name)]
public sealed class DiagSendFlowTests
{
    private const string Id = "dg_self0001";

    /// <summary>The flow as the till composes it: the diag API over the signed-in session's id token and transport.</summary>
    private static DiagSendFlow Flow(AuthServices owner, HttpClient http) => new(new DiagHttpApi(async ct =>
        new DiagAuth(owner.Sessions.Brand.ApiBase, await owner.Sessions.CurrentIdTokenAsync(ct)), http), "pos-windows");

    [Fact]
    public async Task A_self_send_registers_uploads_the_pos_part_and_completes()
    {
        await using var rig = await AuthRig.StartAsync();
        var owner = await rig.OwnerAsync();
        using var http = rig.Http();
        var api = owner.Sessions.Brand.ApiBase;
        string? id = null;

        var outcome = await Flow(owner, http).SelfAsync("printer jams", withBridge: false,
            new DiagDevice("pos-windows", "Till 1"), api, i => $$"""{"for":"{{id = i}}"}""", bridge: null);

        Assert.Equal(new DiagResult.SelfSent("R-1", null), DiagResult.Of(outcome));
        using var get = new HttpRequestMessage(HttpMethod.Get, $"{api}/remote/diag/{id}");
        get.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await owner.Sessions.CurrentIdTokenAsync());
        var arrived = JsonNode.Parse(await (await http.SendAsync(get)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;
        Assert.Equal("printer jams", (string?)arrived["note"]);
        Assert.Equal("Till 1", (string?)arrived["device"]!["name"]);
        Assert.Equal($$"""{"for":"{{id}}"}""", (string?)arrived["uploads"]!["pos"]);
        Assert.Equal(("done", "sent"), ((string?)arrived["state"], (string?)arrived["partStatus"]!["pos"]));
    }

    [Fact]
    public async Task A_self_send_with_the_service_down_fails_as_unreachable_naming_the_api_host()
    {
        await using var rig = await AuthRig.StartAsync();
        var owner = await rig.OwnerAsync();
        await rig.StopBackendAsync();
        using var http = rig.Http();
        var api = owner.Sessions.Brand.ApiBase;

        var outcome = await Flow(owner, http).SelfAsync(null, false, new DiagDevice("pos-windows"), api, _ => "{}", null);

        Assert.Equal(new DiagSendOutcome.Failed("network", 0, null), outcome);
        var row = DiagSelfReport.Of(outcome, bridgeRequested: false, api, DateTimeOffset.UnixEpoch);
        Assert.Equal(DiagReasonKind.Network, row.FailureKind);
        Assert.Equal(new Uri(api).Host, row.ApiHost);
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
