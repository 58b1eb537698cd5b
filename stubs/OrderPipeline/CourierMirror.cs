// Stand-in for the cloud's courier read model, which can't be had here: after each drain, when the orders bucket
// changed, the pipeline hands the backend stand-in (PUT /admin/courier/mirror/{owner}) what the courier mode (012,
// through 011's TrackingRepository) wrote there: each courier's presence (couriers/{owner}/{sub}.track.json), each
// order's track ({DOMAIN}/{ORDER}.track.json), each proof-of-delivery photo ({DOMAIN}/pod/{ORDER}.jpg, as its link in
// the bucket), and the owner's orders that name a courier (their location, status and courier block); the backend
// serves /courier/presence, /courier/track and /courier/pod from it (CourierEndpoints.cs).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private string? _courierListing;

    private async Task MirrorCouriersAsync()
    {
        if (api is null) return;
        var contents = XDocument.Parse(await TextAsync(Url(ordersBucket, "") + "?list-type=2")).Descendants()
            .Where(e => e.Name.LocalName == "Contents")
            .Select(e => (Key: e.Elements().First(x => x.Name.LocalName == "Key").Value,
                Tag: e.Elements().FirstOrDefault(x => x.Name.LocalName == "ETag")?.Value ?? "")).ToList();
        var listing = string.Join("\n", contents.Select(c => c.Key + " " + c.Tag));
        if (listing == _courierListing) return;
        var listed = await ReadAsync(dataBucket, $"users/{ownerId}/orders.user.json") ?? [];
        JsonObject presence = [], tracks = [], pods = [];
        var orders = new JsonArray();
        foreach (var (key, _) in contents)
        {
            if (key.StartsWith($"couriers/{ownerId}/", StringComparison.Ordinal) && key.EndsWith(".track.json", StringComparison.Ordinal))
                presence[key[($"couriers/{ownerId}/".Length)..^".track.json".Length]] = await ReadAsync(ordersBucket, key);
            else if (CourierKey().Match(key) is { Success: true } m)
            {
                var at = m.Groups["dir"].Value.ToUpperInvariant() + "/" + m.Groups["id"].Value.ToUpperInvariant();
                switch (m.Groups["kind"].Value)
                {
                    case "track": tracks[at] = await ReadAsync(ordersBucket, key); break;
                    case "pod": pods[at] = Url(ordersBucket, key); break;
                    case "order" when listed.ContainsKey(m.Groups["id"].Value) && await ReadAsync(ordersBucket, key) is { } canon
                        && canon["courier"] is JsonObject courier:
                        orders.Add(new JsonObject
                        {
                            ["orderId"] = m.Groups["id"].Value, ["domain"] = m.Groups["dir"].Value, ["locationId"] = canon["locationId"]?.DeepClone(),
                            ["status"] = canon["status"]?.DeepClone(), ["courier"] = courier.DeepClone(),
                        });
                        break;
                }
            }
        }
        await ApiAsync(HttpMethod.Put, "admin/courier/mirror/" + Uri.EscapeDataString(ownerId), new JsonObject
        {
            ["presence"] = presence, ["tracks"] = tracks, ["pods"] = pods, ["orders"] = orders,
        });
        _courierListing = listing;
    }

    [GeneratedRegex(@"^(?:(?<dir>[^/]+)/(?<id>[^/]+)\.(?<kind>track|order)\.json|(?<dir>[^/]+)/(?<kind>pod)/(?<id>[^/]+)\.jpg)$")]
    private static partial Regex CourierKey();
}
