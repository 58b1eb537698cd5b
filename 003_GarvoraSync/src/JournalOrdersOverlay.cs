/*
 * Builds the live order view by laying queued per-order patches over the committed order data. The
 * list form of Apply rebases each committed row's status against its patch. It then appends
 * summary rows built from queued create payloads whose order id has no committed row. The detail
 * form of Apply rebases the order status and each line's workflow status. Created pairs each such
 * synthesized row with a detail read from its create payload. Patch keys are upper-cased order
 * ids, so committed ids are upper-cased before every lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;

namespace Garvora.Sync;

/// <summary>
/// staff-orders.json = the user's committed orders ∪ this device's queued ones.
/// Disjoint by OrderId, so union is a fold, never a conflict (D42).
/// </summary>
public static class JournalOrdersOverlay
{
    public static IReadOnlyList<OrderSummary> Apply(IReadOnlyList<OrderSummary> canon,
        IReadOnlyDictionary<string, OrderOverlay.Patch> patches, Func<string, string>? locationOf = null)
    {
        // With no patches the same list instance comes back untouched.
        if (patches.Count == 0) return canon;
        var rows = canon.Select(o =>
            patches.TryGetValue(o.OrderId.ToUpperInvariant(), out var p) ? o with
            {
                Status = OrderOverlay.RebaseStatus(o.Status, p)
            } : o);
        // queued creates with no canon row = pending/shadow (D42)
        var canonIds = canon.Select(o => o.OrderId.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
        // Creates whose id already has a committed row are left out so they are not listed twice;
        // FromCreate returning null drops a row entirely.
        var pending = OrderOverlay.CreatedNotInCanon(patches, canonIds)
            .Select(p => FromCreate(p, locationOf)).OfType<OrderSummary>();
        // Committed rows keep their order, and pending creates follow in patch order.
        var res = new List<OrderSummary>();
        res.AddRange(rows);
        res.AddRange(pending);
        return res;
    }

    public static OrderFile Apply(OrderFile detail, OrderOverlay.Patch? patch)
    {
        // A null patch returns the detail unchanged.
        if (patch is null) return detail;
        return detail with
        {
            Status = detail.Status is { } s ? OrderOverlay.RebaseStatus(s, patch) : null,
            Items = detail.Items.Select((item, i) =>
            {
                // Lookup tries the stable LineId first, then the positional key the patch uses for
                // index-based changes, e.g. the third item tries "idx-2"; if neither matches, mine
                // is null and RebaseLine keeps the committed status.
                var mine = patch.Lines.GetValueOrDefault(item.LineId)
                           ?? patch.Lines.GetValueOrDefault($"idx-{i}");
                return item with { WorkflowStatus = OrderOverlay.RebaseLine(item.WorkflowStatus, mine) };
            }).ToList()
        };
    }

    public static IReadOnlyList<(OrderSummary Row, OrderFile Detail)> Created(IEnumerable<string> notIn,
        IReadOnlyDictionary<string, OrderOverlay.Patch> patches, Func<string, string>? locationOf = null)
    {
        // Upper-casing makes the exclusion case-insensitive, matching the patch keys.
        var canonIds = notIn.Select(s => s.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
        var list = new List<(OrderSummary, OrderFile)>();
        foreach (var p in OrderOverlay.CreatedNotInCanon(patches, canonIds))
        {
            // Creates that cannot yield a summary row, or carry no payload, are skipped.
            if (FromCreate(p, locationOf) is not { } row || p.CreatePayload is not { } pl) continue;
            // The detail takes OrderId and LocationId from the row so both halves agree even when
            // the payload lacks them; if deserialization fails the pair is still added, with a
            // null detail.
            var detail = GarvoraJson.TryDeserialize<OrderFile>(JsonText.Write(pl), out var d) && d is not null
                ? d with { OrderId = row.OrderId, LocationId = row.LocationId } : null;
            list.Add((row, detail!));
        }
        return list;
    }

    /// <summary>
    /// Returns null when there is no create payload or no location id from the payload, the patch,
    /// or locationOf.
    /// </summary>
    internal static OrderSummary? FromCreate(OrderOverlay.Patch p, Func<string, string>? locationOf)
    {
        if (p.CreatePayload is not { } pl) return null;
        // A missing or non-array items value is treated as no items.
        var items = pl["items"] as JsonArray ?? [];
        var lines = items.OfType<JsonObject>().ToList();
        var refs = new List<ItemIdRef>();
        foreach (var it in lines)
        {
            // Items with neither itemId nor id are left out of the refs.
            if ((JsonText.Str(it, "itemId") ?? JsonText.Str(it, "id")) is not { } iid) continue;
            // Quantity falls back from quantity to qty to 1, then is rounded up with a floor of 1:
            // 2.3 gives 3, 0 gives 1.
            var qty = CopyJson.Number(it["quantity"]) ?? CopyJson.Number(it["qty"]) ?? 1;
            refs.Add(new ItemIdRef { Id = iid, Qty = Math.Max(1, (int)Math.Ceiling(qty)) });
        }
        // support/pos creates carry no scope (D49) — attribute to the active establishment.
        if ((JsonText.Str(pl, "locationId") ?? p.LocationId ?? locationOf?.Invoke(p.DomainFolder)) is not { } locationId)
            return null;
        var waiter = pl["waiter"] as JsonObject;
        // A payload total wins; otherwise line totals are summed over every item object, including
        // those skipped above, with a missing total counted as 0.
        var total = CopyJson.Number(pl["totalPrice"]) ?? lines.Sum(it => CopyJson.Number(it["totalPrice"]) ?? 0);
        return new OrderSummary(
            // support/pos create bodies carry no orderId — the path id is the truth (D49)
            OrderId: JsonText.Str(pl, "orderId") ?? p.OrderId,
            OrderNumber: OrderNumber(pl["orderNumber"]),
            LocationId: locationId,
            Status: OrderOverlay.RebaseStatus(JsonText.Str(pl, "status") ?? "new", p),
            TotalAmount: total,
            UnconfirmedAmount: 0,
            SessionStart: JsonText.Str(pl, "createdAt") ?? JsonText.Str(pl, "placedAt"),
            UpdatedAt: JsonText.Str(pl, "updatedAt") ?? JsonText.Str(pl, "createdAt"),
            QrCode: JsonText.Str(pl, "qrCode"),
            QrCodeName: JsonText.Str(pl, "qrCodeName"),
            ItemsCount: (int)Math.Ceiling(refs.Sum(r => r.Qty)),
            WaiterCallActive: false,
            ItemIds: refs,
            InterfaceLanguage: JsonText.Str(pl, "interfaceLanguage"),
            OrderType: JsonText.Str(pl, "orderType"),
            CustomerName: JsonText.Str(pl, "customerName"),
            PaymentMethod: JsonText.Str(pl, "paymentMethod"),
            TipAmount: 0,
            WaiterSub: JsonText.Str(waiter, "sub") ?? JsonText.Str(pl, "waiterSub"),
            WaiterName: JsonText.Str(waiter, "name") ?? JsonText.Str(pl, "waiterName"));
    }

    /// <summary>
    /// A string is parsed as an invariant integer ("12" gives 12, anything unparsable gives 0);
    /// other nodes go through CopyJson.Int, defaulting to 0.
    /// </summary>
    private static int OrderNumber(JsonNode? n) => n is JsonValue v
        && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? (int.TryParse(v.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0)
            : CopyJson.Int(n) ?? 0;
}
