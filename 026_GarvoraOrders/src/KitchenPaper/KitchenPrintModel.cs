/*
 * Holds a station claim and a pending print batch. The claim serializes to JSON with its lines in
 * list order, and "base" passes through KitchenJson.Num so an integral value such as 3 is written
 * without a decimal point.
 */
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

public sealed record KitchenPrintClaimOp(
    string StationId, string OpId, double Base, string By, string At,
    System.Collections.Generic.IReadOnlyList<KitchenCanonLine> L)
{
    /// <summary>Claim body: stationId, opId, base, by, optionally at, then the lines.</summary>
    public JsonObject ToJson(bool withAt = true)
    {
        var o = new JsonObject {
            ["stationId"] = StationId, ["opId"] = OpId, ["base"] = KitchenJson.Num(Base), ["by"] = By,
        };
        // When withAt is false, "at" is left out and "l" directly follows "by".
        if (withAt) o["at"] = At;
        o["l"] = new JsonArray(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(L, x => (JsonNode?)x.ToJson())));
        return o;
    }
}

public sealed record KitchenPendingBatch(
    string BatchId, int BatchNo,
    System.Collections.Generic.IReadOnlyList<KitchenTicketLine> Lines,
    System.Collections.Generic.IReadOnlyList<KitchenTicketLine> Voids,
    JsMap<KitchenLedgerLine> Next);
