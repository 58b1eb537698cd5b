// Stand-in for the cloud's order pipeline, which can't be had here: the service that turns the signal
// files clients put into the orders bucket into the documents they read back. On S3 (here moto, over
// plain HTTP through the client it is given) DrainAsync applies every waiting signal in the order it
// was written, then deletes it; Start runs it on its own.
// An order create stores the canon {DOMAIN}/{ID}.order.json; an order update sets the order's fields (an
// object key by key), changes lines by lineId (itemChanges; removed drops the line), appends lines
// (appendItems), settles a kitchen print claim (kitchenPrintOp) into kitchenPrints, keeps a message to the kitchen
// (kitchenMsgOp, KitchenMsgSignals.cs) in kitchenMsgs, keeps a tender's adjustment (paymentAdjustOp,
// PaymentAdjustSignals.cs) in posPayment.adjustments, and is refused when
// expectStatus differs from the canon's status; an accept (the order put in progress, its lines accepted, naming
// who accepts) of an order another already accepted (acceptedBy) is refused, and the owner's live sockets are told who holds it
// (order:accept_conflict); a courier lifecycle command (courierLifecycleCmd) is
// judged against the order's courier and its courierLifecycle block and applied there or refused. A
// reservation create or update lands in the owner's users/{owner}/reservations.json in the data bucket. A
// folio signal ({DOMAIN}/{folioId}.folio.update.json) and an order charged to a room are applied to the owner's
// folios (FolioSignals.cs).
// Items sent with changedLineIds are a line patch: those lines replaced or added, removedLineIds dropped.
// An order that names no location takes the one its signal's command scope names (_cmd.scope.locationId).
// For every order signal it keeps the owner's order list (users/{owner}/orders.user.json in the data
// bucket, one shorthand row per order). Given the backend's API base, it writes every signal's verdict
// there as its operation's receipt (PUT /admin/storage/ops/{id}, read back at GET), hands it the owner's
// order list (PUT /admin/orders/aggregate/{owner}, served by /admin/orders/list) and posts each order
// change to the owner's live sockets (POST /orders/events: order:new for a new order, else order:updated); after each drain it keeps the locations' receipts mirrors
// from the receipts the backend recorded (ReceiptsMirror.cs), builds the analytics the back office asked (AnalyticsMirror.cs),
// hands over the couriers' presence, tracks and proofs (CourierMirror.cs) and, on each reservation change, the owner's
// reservations (PUT /admin/reservations/aggregate/{owner}). The row carries the order's handedOver as ho. After the
// orders it applies the owner's menu and venue signals and publishes each venue's menu (MenuCanon.cs), and applies the
// owner's codes signals to its codes.json (CodesSignals.cs).
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub(HttpClient http, Uri s3, string ordersBucket, string dataBucket, string ownerId,
    Uri? api = null)
{

    private const string LifecycleKey = "courierLifecycleCmd";
    private readonly SemaphoreSlim _draining = new(1, 1);

    /// <summary>Signals refused, as "key: reason".</summary>
    public List<string> Refused { get; } = [];

    /// <summary>Runs the pipeline on its own, as the cloud does: what lands in the bucket is applied within a
    /// moment. Disposing stops it.</summary>
    public IAsyncDisposable Start(int everyMs = 100)
    {
        var stop = new CancellationTokenSource();
        var loop = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try { await DrainAsync(); }
                catch (Exception e) when (e is HttpRequestException or IOException) { }
                try { await Task.Delay(everyMs, stop.Token); } catch (OperationCanceledException) { }
            }
        });
        return new Running(stop, loop);
    }

    private sealed class Running(CancellationTokenSource stop, Task loop) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await stop.CancelAsync();
            await loop;
            stop.Dispose();
        }
    }

    public async Task DrainAsync()
    {
        await _draining.WaitAsync();
        try { await DrainOnceAsync(); }
        finally { _draining.Release(); }
    }

    private async Task DrainOnceAsync()
    {
        var list = XDocument.Parse(await TextAsync(Url(ordersBucket, "") + "?list-type=2"));
        var signals = list.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => SignalName().Match(e.Value))
            .Where(m => m.Success).OrderBy(m => m.Groups["sid"].Value, StringComparer.Ordinal).ToList();
        foreach (var m in signals)
        {
            var body = JsonNode.Parse(await TextAsync(Url(ordersBucket, m.Value)))!.AsObject();
            body.Remove("chainId");
            var operationId = (body["_cmd"] as JsonObject)?["operationId"]?.GetValue<string>();
            // A journaled signal names its location in the command's scope; an order that names none takes it.
            var location = ((body["_cmd"] as JsonObject)?["scope"] as JsonObject)?["locationId"]?.GetValue<string>();
            body.Remove("_cmd");
            var id = m.Groups["id"].Value;
            var create = m.Groups["action"].Value == "create";
            string? refusal;
            if (m.Groups["kind"].Value == "folio") refusal = await FolioAsync(id, body);
            else if (m.Groups["kind"].Value == "rsv")
            {
                refusal = await ReservationAsync(id, body, create);
                await PutAsync(ordersBucket, $"{m.Groups["dir"].Value.ToUpperInvariant()}/{id.ToUpperInvariant()}.rsv.result.json", new JsonObject
                {
                    ["status"] = refusal is null ? "applied" : "rejected", ["rsvId"] = id, ["action"] = m.Groups["action"].Value,
                    ["processedAt"] = DateTime.UtcNow.ToString("O"), ["reason"] = refusal,
                }, publicRead: true);
            }
            else
            {
                var canonKey = $"{m.Groups["dir"].Value}/{id}.order.json";
                var canon = create ? new JsonObject { ["orderId"] = id } : await ReadAsync(ordersBucket, canonKey);
                refusal = canon is null ? "order_not_found" : await AcceptLostAsync(id, canon, body) ?? Apply(canon, body);
                if (refusal is null && location is not null) canon!["locationId"] ??= location;
                if (refusal is null)
                {
                    canon!["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                    await PutAsync(ordersBucket, canonKey, canon, publicRead: true);
                    await ListAsync(id, canon, create);
                    await RoomChargeAsync(id, canon);
                }
            }
            if (refusal is not null) Refused.Add(m.Value + ": " + refusal);
            await ReceiptAsync(operationId, refusal);
            (await SendAsync(HttpMethod.Delete, Url(ordersBucket, m.Value))).EnsureSuccessStatusCode();
        }
        // The owner's data-bucket files, listed once for the menu and venue signals and the codes signals.
        var owned = await OwnerDataKeysAsync();
        await DrainCanonAsync(owned);
        await DrainCodesAsync(owned);
        await MirrorReceiptsAsync();
        await BuildAnalyticsAsync();
        await MirrorCouriersAsync();
    }

    /// <summary>A signal's verdict as its operation's receipt; nothing for a signal that names no operation.</summary>
    private async Task ReceiptAsync(string? operationId, string? refusal)
    {
        if (operationId is not null)
            await ApiAsync(HttpMethod.Put, "admin/storage/ops/" + Uri.EscapeDataString(operationId), new JsonObject
            {
                ["state"] = refusal is null ? "applied" : "rejected",
                ["result"] = refusal is null ? new JsonObject() : new JsonObject { ["code"] = refusal },
            });
    }

    /// <summary>An accept of an order another already holds loses the race: the owner's sockets hear who holds it.</summary>
    private async Task<string?> AcceptLostAsync(string id, JsonObject canon, JsonObject signal)
    {
        var accept = Str(signal["status"]) == "in_progress" && signal["acceptedBy"] is JsonObject by
            && (signal["itemChanges"] as JsonArray ?? []).All(l => Str(l?["workflowStatus"]) == "accepted");
        if (!accept || canon["acceptedBy"] is not JsonObject holder || Str(holder["sub"]) == Str(signal["acceptedBy"]?["sub"])) return null;
        await ApiAsync(HttpMethod.Post, "orders/events", new JsonObject
        {
            ["type"] = "order:accept_conflict", ["data"] = new JsonObject { ["orderId"] = id, ["acceptedBy"] = holder.DeepClone() },
        });
        return "accept_conflict";
    }

    private static string? Apply(JsonObject canon, JsonObject signal)
    {
        if (signal["expectStatus"]?.GetValue<string>() is { } expect && expect != canon["status"]?.GetValue<string>())
            return "status_changed";
        if (signal[LifecycleKey] is JsonObject lifecycle)
        {
            if (CourierLifecycle(canon, lifecycle) is { } code) return "courier_lifecycle_" + code;
            canon["orderRevision"] = (canon["orderRevision"]?.GetValue<int>() ?? 0) + 1;
            return null;
        }
        var items = canon["items"] as JsonArray ?? [];
        canon["items"] = items;
        JsonObject? LineOf(string? lineId) => items.OfType<JsonObject>().FirstOrDefault(l => Str(l["lineId"]) == lineId);
        foreach (var (key, value) in signal)
        {
            switch (key)
            {
                case "expectStatus": break;
                case "itemChanges":
                    foreach (var change in value!.AsArray().OfType<JsonObject>())
                    {
                        var line = LineOf(Str(change["lineId"]));
                        if (line is null) continue;
                        if (change["removed"]?.GetValue<bool>() == true) { items.Remove(line); continue; }
                        foreach (var (k, v) in change) if (k != "lineId") line[k] = v?.DeepClone();
                    }
                    break;
                // Items that come with changedLineIds are a line patch: the changed lines are taken from them by
                // lineId (replaced or added), removedLineIds drop lines, the other lines stay.
                case "items" when signal["changedLineIds"] is JsonArray changed:
                    foreach (var id in (signal["removedLineIds"] as JsonArray ?? []).Select(Str))
                        items.Remove(LineOf(id));
                    foreach (var line in value!.AsArray().OfType<JsonObject>().Where(l => changed.Select(Str).Contains(Str(l["lineId"]))))
                    {
                        var at = LineOf(Str(line["lineId"]));
                        if (at is null) items.Add(line.DeepClone()); else items[items.IndexOf(at)] = line.DeepClone();
                    }
                    break;
                case "appendItems":
                    foreach (var item in value!.AsArray()) items.Add(item?.DeepClone());
                    break;
                case "kitchenPrintOp": ClaimKitchenPrint(canon, value!.AsObject()); break;
                case "kitchenMsgOp": KitchenMsg(canon, value!.AsObject()); break;
                case "paymentAdjustOp" when PaymentAdjust(canon, value!.AsObject()) is { } refused: return refused;
                case "paymentAdjustOp": break;
                // The courier's action token tells take from give-back; it is not an order field.
                case "courierAction": break;
                // A till's payment settles the order: the cloud marks its payment paid.
                case "posPayment": Merge(canon, key, value); canon["paymentStatus"] = "paid"; break;
                default: Merge(canon, key, value); break;
            }
        }
        canon["orderRevision"] = (canon["orderRevision"]?.GetValue<int>() ?? 0) + 1;
        return null;
    }

    /// <summary>An object is merged key by key (a pickup stamps courier.pickedUpAt and keeps the courier); anything
    /// else replaces the field.</summary>
    private static void Merge(JsonObject into, string key, JsonNode? value)
    {
        if (value is JsonObject patch && into[key] is JsonObject target)
            foreach (var (k, v) in patch) Merge(target, k, v);
        else into[key] = value?.DeepClone();
    }

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>Judges a courier lifecycle command against the order and applies it to its courierLifecycle
    /// block; returns the refusal code, or null once applied.</summary>
    private static string? CourierLifecycle(JsonObject order, JsonObject cmd)
    {
        var courier = order["courier"] as JsonObject ?? [];
        var status = Str(order["status"]).ToLowerInvariant();
        if (Str(courier["sub"]) != Str(cmd["holderSub"]) || Str(courier["takenAt"]) != Str(cmd["takenAt"]))
            return "stale_assignment";
        if (status is "delivered" or "cancelled" or "rejected" or "refunded" || Str(courier["deliveredAt"]).Length > 0)
            return "order_closed";
        if (Str(courier["pickedUpAt"]).Length == 0) return "not_picked_up";

        var block = order["courierLifecycle"] is JsonObject b && Str(b["holderSub"]) == Str(cmd["holderSub"])
            && Str(b["takenAt"]) == Str(cmd["takenAt"])
            ? b
            : new JsonObject { ["v"] = 1, ["holderSub"] = Str(cmd["holderSub"]), ["takenAt"] = Str(cmd["takenAt"]), ["phase"] = "", ["attempts"] = new JsonArray() };
        var phase = Str(block["phase"]);
        if (block["attempts"] is not JsonArray attempts) block["attempts"] = attempts = [];
        var open = phase == "unavailable"
            ? attempts.OfType<JsonObject>().LastOrDefault(a => Str(a["decision"]).Length == 0)
            : null;
        var now = Now();
        switch (Str(cmd["type"]))
        {
            case "customer_unavailable":
                if (phase == "returning") return "return_open";
                if (open is not null) return "attempt_open";
                attempts.Add(new JsonObject
                {
                    ["id"] = Str(cmd["id"]), ["reason"] = Str(cmd["reason"]) is { Length: > 0 } r ? r : "other",
                    ["note"] = cmd["note"]?.DeepClone(), ["at"] = now, ["bySub"] = Str(cmd["holderSub"]), ["waitMin"] = 5,
                    ["waitUntil"] = DateTimeOffset.UtcNow.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                });
                block["phase"] = "unavailable";
                break;
            case "retry_delivery":
                if (open is null || Str(open["id"]) != Str(cmd["attemptId"])) return "no_open_attempt";
                Decide(open, "retry");
                block["phase"] = "";
                break;
            case "return_to_venue":
                if (phase == "returning") return "return_open";
                if (open is not null && Str(open["id"]) != Str(cmd["attemptId"])) return "attempt_open";
                if (open is not null) Decide(open, "return");
                block["phase"] = "returning";
                block["return"] = new JsonObject
                {
                    ["id"] = Str(cmd["id"]), ["reason"] = Str(cmd["reason"]) is { Length: > 0 } rr ? rr : "other",
                    ["note"] = cmd["note"]?.DeepClone(), ["at"] = now, ["bySub"] = Str(cmd["holderSub"]),
                    ["fromStatus"] = status, ["attemptId"] = cmd["attemptId"]?.DeepClone(),
                    ["holderSub"] = Str(cmd["holderSub"]), ["holderName"] = courier["name"]?.DeepClone(),
                    ["takenAt"] = Str(cmd["takenAt"]), ["pickedUpAt"] = courier["pickedUpAt"]?.DeepClone(),
                };
                order["status"] = "returning";
                break;
            default:
                return "invalid_command";
        }
        if (block.Parent is null) order["courierLifecycle"] = block;
        return null;

        void Decide(JsonObject attempt, string decision)
        {
            attempt["decision"] = decision;
            attempt["decisionId"] = Str(cmd["id"]);
            attempt["decidedAt"] = now;
            attempt["decidedBySub"] = Str(cmd["holderSub"]);
        }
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

    /// <summary>The order's shorthand row in the owner's order list, the list handed to the backend, and the
    /// change posted to the owner's live sockets: a new order as <c>order:new</c> with its number, location, item count
    /// and total (015's <c>BusinessPush.FromOrderAlert</c>), any other change as <c>order:updated</c>.</summary>
    private async Task ListAsync(string id, JsonObject canon, bool create)
    {
        var key = $"users/{ownerId}/orders.user.json";
        var list = await ReadAsync(dataBucket, key) ?? [];
        list[id] = new JsonObject
        {
            ["o"] = canon["orderNumber"]?.ToString(), ["lo"] = canon["locationId"]?.DeepClone(), ["st"] = canon["status"]?.DeepClone(),
            ["t"] = canon["totalAmount"]?.DeepClone() ?? (canon["items"] as JsonArray)?.Sum(i => i?["totalPrice"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0),
            ["v"] = canon["updatedAt"]?.DeepClone(), ["ot"] = canon["orderType"]?.DeepClone(), ["q"] = canon["qrCode"]?.DeepClone(),
            ["qn"] = canon["qrCodeName"]?.DeepClone(), ["pm"] = canon["paymentMethod"]?.DeepClone(), ["ps"] = canon["paymentStatus"]?.DeepClone(),
            ["ic"] = (canon["items"] as JsonArray)?.Count, ["ho"] = canon["handedOver"]?.DeepClone(),
        };
        // The courier's list reads the same row under its long names.
        var row = list[id]!.AsObject();
        foreach (var (compact, name) in new[] { ("o", "orderNumber"), ("lo", "locationId"), ("st", "status"), ("t", "totalPrice"), ("v", "updatedAt"), ("ot", "orderType") })
            row[name] = row[compact]?.DeepClone();
        await PutAsync(dataBucket, key, list);
        await ApiAsync(HttpMethod.Put, "admin/orders/aggregate/" + Uri.EscapeDataString(ownerId), list);
        var data = new JsonObject { ["orderId"] = id, ["status"] = canon["status"]?.DeepClone() };
        if (create)
            foreach (var (name, compact) in new[] { ("orderNumber", "o"), ("locationId", "lo"), ("itemCount", "ic"), ("totalAmount", "t") })
                data[name] = row[compact]?.DeepClone();
        await ApiAsync(HttpMethod.Post, "orders/events", new JsonObject { ["type"] = create ? "order:new" : "order:updated", ["data"] = data });
    }

    /// <summary>A call to the backend as the pipeline makes it, on the owner's behalf, and its answer; nothing without an
    /// API base.</summary>
    private async Task<JsonNode?> ApiAsync(HttpMethod method, string path, JsonObject? body)
    {
        if (api is null) return null;
        using var request = new HttpRequestMessage(method, new Uri(new Uri(api.ToString().TrimEnd('/') + "/"), path))
        {
            Content = body is null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The owner named by an unsigned token, as the backend stand-in reads its callers.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            new JsonObject { ["sub"] = ownerId }.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".");
        using var reply = (await http.SendAsync(request)).EnsureSuccessStatusCode();
        return await reply.Content.ReadAsStringAsync() is { Length: > 0 } text ? JsonNode.Parse(text) : null;
    }

    private async Task<string?> ReservationAsync(string id, JsonObject body, bool create)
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
        else if (current is null) return "reservation_not_found";
        else foreach (var (k, v) in body) current[k] = v?.DeepClone();
        file["updatedAt"] = DateTime.UtcNow.ToString("O");
        await PutAsync(dataBucket, key, file);
        await ApiAsync(HttpMethod.Put, "admin/reservations/aggregate/" + Uri.EscapeDataString(ownerId), file);
        return null;
    }

    /// <summary>A document of the owner's data bucket, as the backend stand-in reads it; null when there is none.</summary>
    public Task<JsonObject?> ReadDataAsync(string key) => ReadAsync(dataBucket, key);

    /// <summary>A document written whole to the owner's data bucket, as the backend stand-in writes it.</summary>
    public Task PutDataAsync(string key, JsonObject doc) => PutAsync(dataBucket, key, doc);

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

    [GeneratedRegex(@"^(?<dir>.+)/(?<sid>\d+_[0-9A-Z]{5})\.(?<id>[^/]+?)\.(?<kind>order|rsv|folio)\.(?<action>create|update)\.json$")]
    private static partial Regex SignalName();
}
