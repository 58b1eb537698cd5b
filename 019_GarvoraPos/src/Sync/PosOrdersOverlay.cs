using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Sync;

namespace Garvora.Pos.Sync;

/// <summary>
/// The Active-Orders + Today journal overlay driver. The operator's pending changes are kept
/// visible while a copy has not caught up. The pure reconciliation is
/// <see cref="OrderOverlay"/>; this class turns its patches into <see cref="OrderSummary"/>
/// overlays. An order created offline that has not shipped yet is shown from its own journal
/// payload.
/// </summary>
public static class PosOrdersOverlay
{
    /// <summary>The Active-Orders polling seam: applies <paramref name="patches"/> (keyed by the
    /// upper-case order id) to a connected poll's summaries.</summary>
    /// <returns>null when <paramref name="patches"/> is empty — the reads keep the raw
    /// network result.</returns>
    public static Func<IReadOnlyList<OrderSummary>, IReadOnlyList<OrderSummary>>? Overlay(
        IReadOnlyDictionary<string, OrderOverlay.Patch> patches, Func<string, string?>? locationOf = null) =>
        patches.Count == 0 ? null : canon => Apply(canon, patches, locationOf);

    /// <summary>
    /// Applies patches to a summary list (the Today replay's path, which builds its own list):
    /// patched canon orders take the patch's status (rebased — <see cref="OrderOverlay.RebaseStatus"/>)
    /// and sticky HandedOver; created-offline journal orders append (patch-aware,
    /// <see cref="OrderOverlay.CreatedNotInCanon"/>).
    /// </summary>
    public static IReadOnlyList<OrderSummary> Apply(IReadOnlyList<OrderSummary> canon,
        IReadOnlyDictionary<string, OrderOverlay.Patch> patches, Func<string, string?>? locationOf = null)
    {
        // Returns the same list instance when there is nothing to apply.
        if (patches.Count == 0)
        {
            return canon;
        }
        // Ids are compared upper-cased and ordinally, matching the patch keys, so case differences
        // in canon ids still match.
        var seen = canon.Select(static o => o.OrderId.ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);
        // HandedOver is sticky: once either the copy or the patch says handed over, it stays true.
        var merged = canon.Select(o => patches.TryGetValue(o.OrderId.ToUpperInvariant(), out var p)
            ? o with { Status = OrderOverlay.RebaseStatus(o.Status, p), HandedOver = o.HandedOver || p.HandedOver }
            : o);
        // Offline creates already present in the copy are excluded, so an order is never listed
        // twice; creates without a usable summary are dropped.
        var created = OrderOverlay.CreatedNotInCanon(patches, seen).Select(p => FromCreate(p, locationOf))
            .OfType<OrderSummary>();
        // Canon orders keep their order and come first; offline creates follow.
        var list = new List<OrderSummary>();
        list.AddRange(merged);
        list.AddRange(created);
        return list;
    }

    /// <summary>
    /// An <see cref="OrderSummary"/> for an offline-created order still in its journal payload:
    /// flat keys plus an optional nested waiter. Null when the patch carries no create payload
    /// or no location can be resolved.
    /// </summary>
    internal static OrderSummary? FromCreate(OrderOverlay.Patch p, Func<string, string?>? locationOf)
    {
        var b = p.CreatePayload;
        if (b is null)
        {
            return null;
        }
        // A missing or non-array items value counts as no items.
        var items = b["items"] as JsonArray ?? [];
        var refs = items.OfType<JsonObject>().ToList();
        var itemIds = new List<ItemIdRef>();
        foreach (var it in refs)
        {
            var id = Str(it, "itemId") ?? Str(it, "id");
            if (id is not null)
            {
                // Quantity falls back to 1 when neither key holds a number, so each identified
                // item counts at least once.
                itemIds.Add(new ItemIdRef { Id = id, Qty = Num(it, "quantity") ?? Num(it, "qty") ?? 1 });
            }
        }
        // The payload's location wins, then the resolver, then the patch's location; without any
        // the order cannot be placed and is skipped.
        var folder = Str(b, "locationId") ?? (locationOf?.Invoke(p.DomainFolder) ?? p.LocationId);
        if (folder is null)
        {
            return null;
        }
        // The payload's own status is rebased through the patch too.
        var status = OrderOverlay.RebaseStatus(Str(b, "status") ?? "new", p);
        if (b["waiter"] is JsonObject w)
        {
            // The nested waiter's fields win over the flat waiterSub and waiterName keys.
            return new OrderSummary(
                Str(b, "orderId") ?? p.OrderId,
                OrderNumberOf(b),
                folder,
                status,
                Num(b, "totalPrice") ?? items.OfType<JsonObject>().Sum(it => Num(it, "totalPrice") ?? 0),
                0,
                Str(b, "createdAt") ?? Str(b, "placedAt"),
                Str(b, "updatedAt") ?? Str(b, "createdAt"),
                Str(b, "qrCode"),
                Str(b, "qrCodeName"),
                (int)Math.Ceiling(itemIds.Sum(r => r.Qty)),
                false,
                itemIds,
                Str(b, "interfaceLanguage"),
                Str(b, "orderType"),
                Str(b, "customerName"),
                Str(b, "paymentMethod"),
                0,
                Str(w, "sub") ?? Str(b, "waiterSub"),
                Str(w, "name") ?? Str(b, "waiterName"),
                Str(b, "paymentStatus"),
                null,
                Str(b, "source"),
                IsTrue(b["handedOver"]) || p.HandedOver,
                Int(b, "guests"));
        }
        // No nested waiter: the flat waiter keys apply.
        return new OrderSummary(
            Str(b, "orderId") ?? p.OrderId, OrderNumberOf(b), folder, status,
            Num(b, "totalPrice") ?? items.OfType<JsonObject>().Sum(it => Num(it, "totalPrice") ?? 0),
            0, Str(b, "createdAt") ?? Str(b, "placedAt"),
            Str(b, "updatedAt") ?? Str(b, "createdAt"), Str(b, "qrCode"),
            Str(b, "qrCodeName"), (int)Math.Ceiling(itemIds.Sum(r => r.Qty)), false, itemIds,
            Str(b, "interfaceLanguage"), Str(b, "orderType"), Str(b, "customerName"),
            Str(b, "paymentMethod"), 0, Str(b, "waiterSub"), Str(b, "waiterName"),
            Str(b, "paymentStatus"), null, Str(b, "source"),
            IsTrue(b["handedOver"]) || p.HandedOver, Int(b, "guests"));
    }

    /// <summary>
    /// A string number is parsed first; an unparsable string falls back to the numeric form, and 0
    /// when neither exists.
    /// </summary>
    private static int OrderNumberOf(JsonObject b)
    {
        var raw = Str(b, "orderNumber");
        return raw is not null
            ? int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : Int(b, "orderNumber") ?? 0
            : Int(b, "orderNumber") ?? 0;
    }

    /// <summary>
    /// Only JSON strings count; a number under the key yields null, not its text.
    /// </summary>
    private static string? Str(JsonObject? o, string k) =>
        o?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    private static double? Num(JsonObject o, string k)
    {
        if (o[k] is not JsonValue v)
        {
            return null;
        }
        switch (v.GetValueKind())
        {
            // Numeric strings are parsed with the invariant culture, so "12.5" reads the same
            // under any locale.
            case JsonValueKind.String:
                return double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                    ? n
                    : null;
            case JsonValueKind.Number:
                if (v.TryGetValue<double>(out var d))
                {
                    return d;
                }
                // Covers values held as a JsonElement, where the typed double read fails.
                return v.TryGetValue<JsonElement>(out var je) && je.TryGetDouble(out var fd) ? fd : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only JSON numbers are accepted; numeric strings and fractional or out-of-range values give
    /// null.
    /// </summary>
    private static int? Int(JsonObject o, string k)
    {
        if (o[k] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number)
        {
            return null;
        }
        if (v.TryGetValue<int>(out var i))
        {
            return i;
        }
        if (v.TryGetValue<JsonElement>(out var je) && je.TryGetInt32(out var ei))
        {
            return ei;
        }
        return v.TryGetValue<long>(out var l) && l is >= int.MinValue and <= int.MaxValue ? (int)l : null;
    }

    /// <summary>
    /// Accepts a JSON true or the exact string "true"; "True" or 1 count as false.
    /// </summary>
    private static bool IsTrue(JsonNode? n) =>
        n is JsonValue v && (v.GetValueKind() == JsonValueKind.True
                             || v.GetValueKind() == JsonValueKind.String && v.GetValue<string>() == "true");
}
