/*
 * Builds the JSON request bodies for supplier search and payment posting, and turns a search
 * response into supplier cards. Search asks for the supplier role from offset zero with a small
 * limit. Parsing keeps only entries that have both an id and a display name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

public static partial class SupplierPayables
{
    /// <summary>Supplier search request: search term, supplier role, first page.</summary>
    public static JsonObject SearchBody(string? locationId, string query, int limit = 8) =>
        new()
        {
            ["locationId"] = locationId,
            ["filters"] = new JsonObject { ["search"] = query.Trim(), ["role"] = "supplier" },
            ["offset"] = 0,
            ["limit"] = limit,
        };

    /// <summary>
    /// Supplier payment request: date format yyyy-MM-dd; idempotency key — paymentRef.
    /// </summary>
    public static JsonObject PaymentBody(string? locationId, PayablePayment p)
    {
        // The amount is sent as an integer in minor units, as computed by PaymentFor.
        var o = new JsonObject
        {
            ["locationId"] = locationId,
            ["counterpartyId"] = p.CounterpartyId,
            ["kind"] = "payment",
            ["amountMinor"] = p.AmountMinor,
            ["paymentRef"] = p.PaymentRef,
            ["date"] = p.Date
        };
        // A null note omits the "note" key rather than sending null.
        if (p.Note is not null)
            o["note"] = p.Note;
        return o;
    }

    public static IReadOnlyList<SupplierCard> ParseCards(JsonNode? data)
    {
        // A missing or non-array "items" value yields an empty list.
        if (data?["items"] is not JsonArray items) return Array.Empty<SupplierCard>();
        var list = new List<SupplierCard>();
        foreach (var i in items)
        {
            var id = i?["id"] is JsonValue vid && vid.TryGetValue<string>(out var sid) ? sid.Trim() : "";
            var name = i?["displayName"] is JsonValue vn && vn.TryGetValue<string>(out var sn) ? sn.Trim() : "";
            // Entries whose trimmed id or displayName is missing, non-string or empty are skipped.
            if (id.Length > 0 && name.Length > 0)
                list.Add(new SupplierCard(id, name));
        }

        return list;
    }
}
