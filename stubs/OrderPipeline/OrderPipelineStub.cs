// Stand-in for the cloud's order pipeline, which can't be had here: the service that turns the signal
// files clients put into the orders bucket into the documents they read back. On S3 (here moto, over
// plain HTTP through the client it is given) DrainAsync applies every waiting signal in the order it
// was written, then deletes it.
// An order create stores the canon {DOMAIN}/{ID}.order.json; an order update sets the order's fields,
// changes lines by lineId (itemChanges; removed drops the line), appends lines (appendItems), settles a
// kitchen print claim (kitchenPrintOp) into kitchenPrints, and is refused when expectStatus differs from
// the canon's status. A reservation create or update lands in the owner's users/{owner}/reservations.json
// in the data bucket.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub(HttpClient http, Uri s3, string ordersBucket, string dataBucket, string ownerId)
{

    /// <summary>Signals refused, as "key: reason".</summary>
    public List<string> Refused { get; } = [];

    public async Task DrainAsync()
    {
        var list = XDocument.Parse(await TextAsync(Url(ordersBucket, "") + "?list-type=2"));
        var signals = list.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => SignalName().Match(e.Value))
            .Where(m => m.Success).OrderBy(m => m.Groups["sid"].Value, StringComparer.Ordinal).ToList();
        foreach (var m in signals)
        {
            var body = JsonNode.Parse(await TextAsync(Url(ordersBucket, m.Value)))!.AsObject();
            body.Remove("chainId");
            var id = m.Groups["id"].Value;
            var create = m.Groups["action"].Value == "create";
            if (m.Groups["kind"].Value == "rsv") await ReservationAsync(id, body, create);
            else
            {
                var canonKey = $"{m.Groups["dir"].Value}/{id}.order.json";
                var canon = create ? new JsonObject { ["orderId"] = id } : await ReadAsync(ordersBucket, canonKey);
                var refusal = canon is null ? "order_not_found" : Apply(canon, body);
                if (refusal is null) await PutAsync(ordersBucket, canonKey, canon!, publicRead: true);
                else Refused.Add(m.Value + ": " + refusal);
            }
            (await SendAsync(HttpMethod.Delete, Url(ordersBucket, m.Value))).EnsureSuccessStatusCode();
        }
    }

    private static string? Apply(JsonObject canon, JsonObject signal)
    {
        if (signal["expectStatus"]?.GetValue<string>() is { } expect && expect != canon["status"]?.GetValue<string>())
            return "status_changed";
        var items = canon["items"] as JsonArray ?? [];
        canon["items"] = items;
        foreach (var (key, value) in signal)
        {
            switch (key)
            {
                case "expectStatus": break;
                case "itemChanges":
                    foreach (var change in value!.AsArray().OfType<JsonObject>())
                    {
                        var line = items.OfType<JsonObject>().FirstOrDefault(l => l["lineId"]?.GetValue<string>() == change["lineId"]?.GetValue<string>());
                        if (line is null) continue;
                        if (change["removed"]?.GetValue<bool>() == true) { items.Remove(line); continue; }
                        foreach (var (k, v) in change) if (k != "lineId") line[k] = v?.DeepClone();
                    }
                    break;
                case "appendItems":
                    foreach (var item in value!.AsArray()) items.Add(item?.DeepClone());
                    break;
                case "kitchenPrintOp": ClaimKitchenPrint(canon, value!.AsObject()); break;
                default: canon[key] = value?.DeepClone(); break;
            }
        }
        canon["orderRevision"] = (canon["orderRevision"]?.GetValue<int>() ?? 0) + 1;
        return null;
    }

    /// <summary>The claim made against the station's current fence wins and advances it; a claim on an
    /// older fence is lost and leaves the entry as it is.</summary>
    private static void ClaimKitchenPrint(JsonObject canon, JsonObject op)
    {
        var prints = canon["kitchenPrints"] as JsonObject ?? [];
        canon["kitchenPrints"] = prints;
        var station = op["stationId"]!.GetValue<string>();
        var entry = prints[station] as JsonObject;
        var n = entry?["n"]?.GetValue<double>() ?? 0;
        var ops = entry?["ops"]?.DeepClone() as JsonArray ?? [];
        var opId = op["opId"]!.GetValue<string>();
        if (ops.OfType<JsonObject>().Any(o => o["opId"]?.GetValue<string>() == opId) || n != op["base"]!.GetValue<double>()) return;
        ops.Add(new JsonObject { ["opId"] = opId, ["by"] = op["by"]?.DeepClone(), ["n"] = n + 1 });
        prints[station] = new JsonObject
        {
            ["n"] = n + 1, ["at"] = op["at"]?.DeepClone(), ["by"] = op["by"]?.DeepClone(), ["opId"] = opId,
            ["ops"] = ops, ["l"] = op["l"]?.DeepClone(),
        };
    }

    private async Task ReservationAsync(string id, JsonObject body, bool create)
    {
        var key = $"users/{ownerId}/reservations.json";
        var file = await ReadAsync(dataBucket, key) ?? new JsonObject { ["version"] = 1, ["locations"] = new JsonObject() };
        var locations = file["locations"]!.AsObject();
        var current = locations.Select(l => l.Value?[id] as JsonObject).FirstOrDefault(r => r is not null);
        if (create)
        {
            var location = body["locationId"]!.GetValue<string>();
            if (locations[location] is not JsonObject at) locations[location] = at = [];
            at[id] = body;
        }
        else if (current is null) { Refused.Add(id + ": reservation_not_found"); return; }
        else foreach (var (k, v) in body) current[k] = v?.DeepClone();
        file["updatedAt"] = DateTime.UtcNow.ToString("O");
        await PutAsync(dataBucket, key, file);
    }

    private async Task<JsonObject?> ReadAsync(string bucket, string key)
    {
        using var reply = await SendAsync(HttpMethod.Get, Url(bucket, key));
        if (reply.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        reply.EnsureSuccessStatusCode();
        return JsonNode.Parse(await reply.Content.ReadAsStringAsync()) as JsonObject;
    }

    private async Task<string> TextAsync(string url)
    {
        using var reply = await SendAsync(HttpMethod.Get, url);
        return await reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    /// <summary>The canon is a public document, as the clients read it by its public link.</summary>
    private async Task PutAsync(string bucket, string key, JsonObject doc, bool publicRead = false) =>
        (await SendAsync(HttpMethod.Put, Url(bucket, key), new StringContent(doc.ToJsonString(), Encoding.UTF8, "application/json"),
            publicRead)).EnsureSuccessStatusCode();

    /// <summary>The pipeline works with the account's own rights (moto takes the credential as given).</summary>
    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content = null, bool publicRead = false)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.TryAddWithoutValidation("Authorization",
            "AWS4-HMAC-SHA256 Credential=pipeline/20240101/us-east-1/s3/aws4_request, SignedHeaders=host, Signature=0");
        if (publicRead) request.Headers.Add("x-amz-acl", "public-read");
        return http.SendAsync(request);
    }

    private string Url(string bucket, string key) =>
        new Uri(s3, bucket + "/" + string.Join('/', key.Split('/').Select(Uri.EscapeDataString))).ToString().TrimEnd('/');

    [GeneratedRegex(@"^(?<dir>.+)/(?<sid>\d+_[0-9A-Z]{5})\.(?<id>[^/]+?)\.(?<kind>order|rsv)\.(?<action>create|update)\.json$")]
    private static partial Regex SignalName();
}
