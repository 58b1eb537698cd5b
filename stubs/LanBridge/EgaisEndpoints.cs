// EGAIS part of the LAN bridge stand-in: the PC agent in front of the EGAIS transport module (UTM),
// which can't be had here. The terminal pairs with the same bridge (POST /pair, role "egais") and
// calls it under the pairing token plus an offline grant (X-Garvora-Grant): the UTM's state
// (GET /egais/status), the incoming waybills not yet answered (GET /egais/waybills), the
// acceptance act for one (POST /egais/waybill/act, idempotent by its opId), the balances the
// accepted waybills brought in less what was written off (GET /egais/rests), a write-off act
// (POST /egais/writeoff, idempotent by its opId) and the status of a sent document (GET
// /egais/doc-status). In memory; nothing reaches EGAIS: a document sent is queued in the module and
// counts as accepted once the module is connected. Waybills arrive through Deliver, as the module
// would receive them; Connected is the module's link, switched as the module would lose it.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.LanBridge.Stub;

/// <summary>The transport module's side of the stand-in: waybills received and acts sent.</summary>
public sealed class EgaisUtm
{
    internal readonly ConcurrentDictionary<string, JsonObject> Waybills = new(StringComparer.Ordinal);
    internal readonly ConcurrentDictionary<string, JsonObject> ActsByOp = new(StringComparer.Ordinal);
    internal readonly ConcurrentDictionary<string, JsonObject> WriteoffsByOp = new(StringComparer.Ordinal);

    /// <summary>Whether the module reaches EGAIS; while it doesn't, documents stay queued.</summary>
    public bool Connected { get; set; } = true;

    /// <summary>Balances by f2RegId: what accepted acts took in (the waybill's quantity, or the act's
    /// real one) less the marks written off.</summary>
    internal Dictionary<string, (JsonObject Position, double Qty)> Rests()
    {
        var rests = new Dictionary<string, (JsonObject Position, double Qty)>(StringComparer.Ordinal);
        foreach (var act in ActsByOp.Values.Where(a => (string?)a["decision"] != "Rejected"))
            foreach (var p in (act["waybill"]?["positions"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var reg = (string?)p["f2RegId"] ?? "";
                var real = (act["positions"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(x => (string?)x["identity"] == (string?)p["identity"]);
                var qty = Num(real?["realQuantity"] ?? p["quantity"]);
                rests[reg] = (p, rests.GetValueOrDefault(reg).Qty + qty);
            }
        foreach (var pos in WriteoffsByOp.Values.SelectMany(w => (w["positions"] as JsonArray ?? []).OfType<JsonObject>()))
            if (rests.TryGetValue((string?)pos["f2RegId"] ?? "", out var r)) rests[(string)pos["f2RegId"]!] = (r.Position, r.Qty - Num(pos["quantity"]));
        return rests;
    }

    internal static double Num(JsonNode? n) =>
        double.TryParse((string?)n, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0;

    /// <summary>A waybill the module received, keyed by its wbRegId; the terminal lists it until it is answered.</summary>
    public void Deliver(JsonObject waybill) => Waybills[(string)waybill["wbRegId"]!] = (JsonObject)waybill.DeepClone();

    /// <summary>Acts sent, in no particular order.</summary>
    public IReadOnlyList<JsonObject> Acts => ActsByOp.Values.ToList();
}

public static class EgaisEndpoints
{
    public const string GrantHeader = "X-Garvora-Grant";

    /// <param name="paired">Whether a request carries a token this bridge handed out.</param>
    public static EgaisUtm MapEgaisEndpoints(this WebApplication app, Func<HttpRequest, bool> paired)
    {
        var utm = new EgaisUtm();
        var gate = new object();

        IResult? Refuse(HttpRequest req) =>
            !paired(req) ? Results.Json(new JsonObject { ["error"] = "not paired" }, statusCode: 401)
            : string.IsNullOrWhiteSpace(req.Headers[GrantHeader]) ? Results.Json(new JsonObject { ["code"] = "egais_grant_missing", ["error"] = "no grant" }, statusCode: 403)
            : null;

        app.MapGet("/egais/status", (HttpRequest req) => Refuse(req) ?? Results.Json(new JsonObject
        {
            ["connected"] = utm.Connected ? "true" : "false", ["message"] = utm.Connected ? "" : "UTM is not connected to EGAIS",
        }));

        app.MapGet("/egais/waybills", (HttpRequest req) => Refuse(req) ?? Results.Json(new JsonObject
        {
            ["waybills"] = new JsonArray(utm.Waybills.Values.Select(w => (JsonNode?)w.DeepClone()).ToArray()),
        }));

        app.MapPost("/egais/waybill/act", async (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject act || (string?)act["opId"] is not { Length: > 0 } opId)
                return Results.Json(new JsonObject { ["error"] = "bad act" }, statusCode: 400);
            lock (gate)
            {
                // A resent act (same opId) answers with the document already queued.
                if (utm.ActsByOp.TryGetValue(opId, out var earlier)) return Results.Json(Reply(earlier, true));
                if (!utm.Waybills.TryRemove((string?)act["wbRegId"] ?? "", out var waybill))
                    return Results.Json(new JsonObject { ["code"] = "waybill_unknown", ["error"] = "no such waybill" }, statusCode: 409);
                var sent = (JsonObject)act.DeepClone();
                sent["identity"] = "act-" + (utm.ActsByOp.Count + 1);
                sent["transportId"] = Guid.NewGuid().ToString();
                sent["waybill"] = waybill.DeepClone();
                sent["accepted"] = utm.Connected;
                utm.ActsByOp[opId] = sent;
                return Results.Json(Reply(sent, false));
            }
        });

        app.MapGet("/egais/rests", (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["balances"] = new JsonArray(utm.Rests().Where(r => r.Value.Qty > 1e-9).Select(r => (JsonNode?)new JsonObject
                    {
                        ["f2RegId"] = r.Key, ["alcCode"] = (string?)r.Value.Position["alcCode"], ["fullName"] = (string?)r.Value.Position["fullName"],
                        ["capacity"] = (string?)r.Value.Position["capacity"],
                        ["quantity"] = r.Value.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    }).ToArray()),
                });
        });

        // A write-off act takes its marks off the balances; a batch it names must hold them.
        app.MapPost("/egais/writeoff", async (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject act || (string?)act["opId"] is not { Length: > 0 } opId)
                return Results.Json(new JsonObject { ["error"] = "bad act" }, statusCode: 400);
            lock (gate)
            {
                if (utm.WriteoffsByOp.TryGetValue(opId, out var earlier)) return Results.Json(Reply(earlier, true, "ActWriteOff_v3"));
                var rests = utm.Rests();
                foreach (var pos in (act["positions"] as JsonArray ?? []).OfType<JsonObject>())
                    if (rests.GetValueOrDefault((string?)pos["f2RegId"] ?? "").Qty < EgaisUtm.Num(pos["quantity"]) - 1e-9)
                        return Results.Json(new JsonObject { ["code"] = "egais_rest_short", ["error"] = "not on balance: " + (string?)pos["f2RegId"] }, statusCode: 409);
                var sent = (JsonObject)act.DeepClone();
                sent["identity"] = "wo-" + (utm.WriteoffsByOp.Count + 1);
                sent["transportId"] = Guid.NewGuid().ToString();
                sent["accepted"] = utm.Connected;
                utm.WriteoffsByOp[opId] = sent;
                return Results.Json(Reply(sent, false, "ActWriteOff_v3"));
            }
        });

        // A queued document is handed on, and so accepted, once the module is connected.
        app.MapGet("/egais/doc-status", (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            lock (gate)
            {
                var doc = utm.ActsByOp.Values.Concat(utm.WriteoffsByOp.Values).FirstOrDefault(a => (string?)a["identity"] == req.Query["identity"]
                    && (string?)a["transportId"] == req.Query["transportId"]);
                if (doc is not null && utm.Connected) doc["accepted"] = true;
                var accepted = (bool?)doc?["accepted"] == true;
                return Results.Json(new JsonObject
                {
                    ["found"] = doc is null ? "false" : "true", ["accepted"] = accepted ? "true" : "false",
                    ["comment"] = doc is null ? "" : accepted ? "Документ успешно принят" : "Документ ожидает отправки",
                });
            }
        });

        return utm;
    }

    private static JsonObject Reply(JsonObject act, bool duplicate, string docType = "WayBillAct_v4") => new()
    {
        ["queued"] = "true", ["docType"] = docType, ["identity"] = (string?)act["identity"],
        ["transportId"] = (string?)act["transportId"], ["duplicate"] = duplicate ? "true" : "false",
    };
}
