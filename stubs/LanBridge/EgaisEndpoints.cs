// EGAIS part of the LAN bridge stand-in: the PC agent in front of the EGAIS transport module (UTM),
// which can't be had here. The terminal pairs with the same bridge (POST /pair, role "egais") and
// calls it under the pairing token plus an offline grant (X-Garvora-Grant): the UTM's state
// (GET /egais/status), the incoming waybills not yet answered (GET /egais/waybills), the
// acceptance act for one (POST /egais/waybill/act, idempotent by its opId) and the status of a
// sent act (GET /egais/doc-status). In memory; nothing reaches EGAIS, and a sent act counts as
// accepted once it names a waybill the module holds. Waybills arrive through Deliver, as the
// module would receive them.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.LanBridge.Stub;

/// <summary>The transport module's side of the stand-in: waybills received and acts sent.</summary>
public sealed class EgaisUtm
{
    internal readonly ConcurrentDictionary<string, JsonObject> Waybills = new(StringComparer.Ordinal);
    internal readonly ConcurrentDictionary<string, JsonObject> ActsByOp = new(StringComparer.Ordinal);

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

        app.MapGet("/egais/status", (HttpRequest req) => Refuse(req) ?? Results.Json(new JsonObject { ["connected"] = "true", ["message"] = "" }));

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
                if (!utm.Waybills.TryRemove((string?)act["wbRegId"] ?? "", out _))
                    return Results.Json(new JsonObject { ["code"] = "waybill_unknown", ["error"] = "no such waybill" }, statusCode: 409);
                var sent = (JsonObject)act.DeepClone();
                sent["identity"] = "act-" + (utm.ActsByOp.Count + 1);
                sent["transportId"] = Guid.NewGuid().ToString();
                utm.ActsByOp[opId] = sent;
                return Results.Json(Reply(sent, false));
            }
        });

        app.MapGet("/egais/doc-status", (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            var act = utm.ActsByOp.Values.FirstOrDefault(a => (string?)a["identity"] == req.Query["identity"]
                && (string?)a["transportId"] == req.Query["transportId"]);
            return Results.Json(new JsonObject
            {
                ["found"] = act is null ? "false" : "true", ["accepted"] = act is null ? "false" : "true",
                ["comment"] = act is null ? "" : "Документ успешно принят",
            });
        });

        return utm;
    }

    private static JsonObject Reply(JsonObject act, bool duplicate) => new()
    {
        ["queued"] = "true", ["docType"] = "WayBillAct_v4", ["identity"] = (string?)act["identity"],
        ["transportId"] = (string?)act["transportId"], ["duplicate"] = duplicate ? "true" : "false",
    };
}
