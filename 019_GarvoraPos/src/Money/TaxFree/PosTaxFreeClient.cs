using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.TaxFree;

public static class PosTaxFreeReceipts
{
    /// <summary>
    /// Yields the cell only when it is a non-empty string; an index out of range, a non-string or
    /// "" gives null.
    /// </summary>
    private static string? Str(IReadOnlyList<object?> r, int i)
        => i >= 0 && i < r.Count && r[i] is string s && s.Length > 0 ? s : null;

    /// <summary>
    /// Numeric cells and invariant-culture numeric strings become double; null, DBNull, other types
    /// or an index out of range give 0, so "12.5" gives 12.5 and "abc" gives 0.
    /// </summary>
    private static double Num(IReadOnlyList<object?> r, int i)
        => i >= 0 && i < r.Count ? r[i] switch
        {
            long l => l,
            int n => n,
            double d => d,
            decimal m => (double)m,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => 0,
        } : 0;

    /// <summary>
    /// Null when the cell is empty, the text is not valid JSON, or its root is not an object (an
    /// array, say).
    /// </summary>
    private static JsonObject? Json(IReadOnlyList<object?> r, int i)
    {
        var s = Str(r, i);
        if (s is null) return null;
        try { return JsonNode.Parse(s) as JsonObject; } catch (JsonException) { return null; }
    }

    /// <summary>
    /// NaN and infinities become 0 rather than reaching the decimal cast.
    /// </summary>
    private static decimal Dec(double d) => double.IsFinite(d) ? (decimal)d : 0m;

    /// <summary>Local receipt log, newest first. Works on the pre-tax-free layouts as well
    /// (optional columns are detected from the schema, not hard-coded).</summary>
    public static IReadOnlyList<TaxFreeReceipt> Read(IReceiptsDb db, string locationId)
    {
        // Index 1 of each table_info row is the column name; these sets drive the optional-column
        // detection.
        var head = db.Rows("PRAGMA table_info(receipts)").Select(r => Str(r, 1) ?? "").ToHashSet(StringComparer.Ordinal);
        var items = db.Rows("PRAGMA table_info(receipt_items)").Select(r => Str(r, 1) ?? "").ToHashSet(StringComparer.Ordinal);
        var extra = new[] { "tax", "seller", "tax_free", "origin_location_id", "void" }.Where(head.Contains).ToList();
        // Optional columns present keep this fixed order and follow the nine fixed columns, so
        // each index is 9 plus its place among those present: with only seller and void, seller is
        // read at 9 and void at 10.
        var at = extra.Select((c, i) => (c, i)).ToDictionary(x => x.c, x => 9 + x.i);
        var snap = items.Contains("snapshot");

        var rows = new Dictionary<string, List<TaxFreeReceiptItem>>(StringComparer.Ordinal);
        // Ordering by idx keeps each receipt's item list in line order; the snapshot lands at
        // index 7 only when that column exists.
        foreach (var r in db.Rows("SELECT receipt_id, idx, item_id, name, qty, line_total, ref_idx" + (snap ? ", snapshot" : "") + " FROM receipt_items ORDER BY idx"))
        {
            var s = snap ? Json(r, 7) : null;
            // VAT rate of the line from the snapshot's tax profile; rows without a profile give null.
            var vat = ((s?["taxProfile"] as JsonObject)?["vat"] as JsonValue)?.TryGetValue(out string? rate) == true ? rate : null;
            var blocked = PosTaxFree.S(s, "egaisMark") is not null
                || ((s?["egaisPours"] as JsonArray) is { Count: > 0 });
            var receipt = Str(r, 0) ?? "";
            // Items are grouped by receipt id, with a missing id grouped under "".
            if (!rows.TryGetValue(receipt, out var b)) rows[receipt] = b = new List<TaxFreeReceiptItem>();
            // ref_idx is set only when cell 6 exists and is neither null nor DBNull, so absent
            // references stay null instead of becoming 0.
            b.Add(new TaxFreeReceiptItem(
                (int)Num(r, 1), Str(r, 3) ?? "", Str(r, 2), Num(r, 4), Dec(Num(r, 5)),
                PosTaxFree.S(s, "itemType"), vat, blocked, r.Count > 6 && r[6] is not null and not DBNull ? (int)Num(r, 6) : null));
        }

        // Descending number, then descending id to break ties, gives newest first.
        var sel = "SELECT id, number, type, location_id, issued_at, currency, total, original_receipt_id, reason"
                  + string.Concat(extra.Select(c => ", " + c)) + " FROM receipts ORDER BY number DESC, id DESC";
        var result = new List<TaxFreeReceipt>();
        foreach (var r in db.Rows(sel))
        {
            var id = Str(r, 0) ?? "";
            TaxFreeReceiptTax? tax = null;
            // Tax exists only when the column exists and holds a JSON object; inclusive is true
            // only for a JSON boolean true, and non-object entries in lines are skipped.
            if (at.TryGetValue("tax", out var ti) && Json(r, ti) is { } t)
            {
                var total = PosTaxFree.M(t["total"]);
                var inclusive = t["inclusive"] is JsonValue jv && jv.TryGetValue(out bool inc) && inc;
                tax = new TaxFreeReceiptTax(total, inclusive,
                    (t["lines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(l => PosTaxFree.M(l["ratePct"])).ToList());
            }
            var seller = at.TryGetValue("seller", out var si) ? Json(r, si) : null;
            // The tax_free column holds plain text, wrapped as a JSON string value before
            // ParseMark.
            TaxFreeMark? mark = at.TryGetValue("tax_free", out var mi) && Str(r, mi) is { } mm
                ? PosTaxFree.ParseMark(JsonValue.Create(mm)) : null;
            // Voided only when the void column holds an object with an opId.
            var voided = at.TryGetValue("void", out var vi) && Json(r, vi) is { } v && PosTaxFree.S(v, "opId") is not null;
            // Fallbacks: type "sale", location the requested locationId, and an empty item list
            // for receipts with no item rows.
            result.Add(new TaxFreeReceipt(
                id, (int)Num(r, 1), Str(r, 2) ?? "sale", Str(r, 3) ?? locationId, Str(r, 4) ?? "", Str(r, 5), Dec(Num(r, 6)),
                rows.GetValueOrDefault(id) ?? new List<TaxFreeReceiptItem>(),
                tax, PosTaxFree.S(seller, "legalName"), PosTaxFree.S(seller, "taxIdValue"), PosTaxFree.S(seller, "legalAddress"),
                mark, Str(r, 7), at.TryGetValue("origin_location_id", out var oi) ? Str(r, oi) : null, false, voided));
        }
        return result;
    }
}

/// <summary>Client for /receipts (issue/void). Failures carry the server's error code.</summary>
public sealed class PosTaxFreeClient
{
    public PosTaxFreeClient(MoneyPost post) => this.post = post;
    private readonly MoneyPost post;

    /// <summary>
    /// Issue and void differ only in the body; both go through SendAsync.
    /// </summary>
    public Task<TaxFreeMark> IssueAsync(JsonObject body, CancellationToken ct = default) => SendAsync(body, ct);
    public Task<TaxFreeMark> VoidAsync(JsonObject body, CancellationToken ct = default) => SendAsync(body, ct);

    private async Task<TaxFreeMark> SendAsync(JsonObject body, CancellationToken ct)
    {
        // The write gate is checked before any request goes out.
        Garvora.Pos.Design.Session.PosWriteGate.Current.Ensure(Garvora.Pos.Design.Session.PosWritePoint.Receipt, nameof(SendAsync));
        JsonObject r;
        // Staff API errors map through ErrorOf with status and error code; any other error becomes
        // "failed"; cancellation propagates unchanged.
        try { r = await post("/receipts", body, ct).ConfigureAwait(false); }
        catch (Garvora.Orders.Data.StaffApiException ex) { throw new TaxFreeException(PosTaxFree.ErrorOf(ex.Status, ex.ErrorCode), ex); }
        catch (Exception ex) when (ex is not OperationCanceledException) { throw new TaxFreeException("failed", ex); }
        // A reply without a parsable taxFree mark also counts as "failed".
        return PosTaxFree.ParseMark(r["taxFree"]) ?? throw new TaxFreeException("failed");
    }
}

/// <summary>The issue/void failure, carrying its error code.</summary>
public sealed class TaxFreeException(string code, Exception? inner = null)
    : Exception("tax-free: " + code, inner)
{
    public string Code { get; } = code;
}
