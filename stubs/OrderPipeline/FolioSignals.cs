// The order pipeline stand-in's folio side (see OrderPipelineStub.cs): the folio.* signals a till puts in the
// orders bucket ({DOMAIN}/{folioId}.folio.update.json, written by 019's FolioRepository) applied to the owner's
// folios, users/{owner}/folios.json in the data bucket ({locationId: [folio]}), which FolioRepository reads back.
// "hold" puts the hold in the folio's holds by holdId, "charge" its charge in its charges by id, "pay" the payment
// (or payments) in its payments, "settle" the same and closes the folio. An order saved with a folioId is a room
// charge: its total stands on that folio as the charge named by the order's id. An unknown folio or op is refused.
using System.Text.Json.Nodes;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private async Task<string?> FolioAsync(string folioId, JsonObject signal)
    {
        var (file, folio) = await FolioOfAsync(folioId);
        if (folio is null) return "folio_not_found";
        switch (Str(signal["op"]))
        {
            case "hold" when signal["hold"] is JsonObject hold:
                Upsert(folio, "holds", "holdId", hold);
                break;
            case "charge" when signal["charge"] is JsonObject charge:
                Upsert(folio, "charges", "id", charge);
                break;
            case "pay" or "settle":
                var payments = signal["payments"] as JsonArray ?? (signal["payment"] is JsonObject one ? [one.DeepClone()] : []);
                foreach (var p in payments.OfType<JsonObject>()) Upsert(folio, "payments", "id", p);
                if (Str(signal["op"]) == "settle") folio["status"] = "closed";
                break;
            default:
                return "unknown_folio_op";
        }
        await PutAsync(dataBucket, FoliosKey, file!);
        return null;
    }

    private async Task RoomChargeAsync(string orderId, JsonObject canon)
    {
        if (Str(canon["folioId"]) is not { Length: > 0 } folioId) return;
        var (file, folio) = await FolioOfAsync(folioId);
        if (folio is null) return;
        var total = canon["totalAmount"] is JsonValue t && t.TryGetValue<double>(out var amount) ? amount
            : (canon["items"] as JsonArray ?? []).Sum(i => i?["totalPrice"] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0);
        Upsert(folio, "charges", "id", new JsonObject { ["id"] = orderId, ["amount"] = total, ["orderNumber"] = canon["orderNumber"]?.DeepClone() });
        await PutAsync(dataBucket, FoliosKey, file!);
    }

    private string FoliosKey => $"users/{ownerId}/folios.json";

    private async Task<(JsonObject? File, JsonObject? Folio)> FolioOfAsync(string folioId)
    {
        var file = await ReadAsync(dataBucket, FoliosKey);
        var folio = file?.Select(l => l.Value as JsonArray ?? []).SelectMany(a => a.OfType<JsonObject>())
            .FirstOrDefault(f => Str(f["id"]) == folioId);
        return (file, folio);
    }

    private static void Upsert(JsonObject folio, string list, string key, JsonObject row)
    {
        if (folio[list] is not JsonArray rows) folio[list] = rows = [];
        var at = rows.OfType<JsonObject>().ToList().FindIndex(r => Str(r[key]) == Str(row[key]));
        if (at < 0) rows.Add(row.DeepClone());
        else rows[at] = row.DeepClone();
    }
}
