namespace Garvora.Orders.Taking;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Signals;

/// <summary>
/// The shared half of "take an order": the pure data transforms and the one-order send. They decide which
/// items and categories are visible, how a selection becomes a <see cref="TicketLine"/>, what the order JSON
/// looks like, and how it is written. Pure functions unless named Async.
/// </summary>
public static class TakingLogic
{
    // ---- menu shaping ---------------------------------------------------------------------------------

    /// <summary>An item is shown when it isn't stop-listed and its status is still orderable.</summary>
    public static bool IsAvailable(CdnMenuItem i)
    {
        if (i.Stoplist) return false;
        // A missing or empty status counts as orderable, the same as "active" or "available".
        return i.Status is null or "" or "active" or "available";
    }

    /// <summary>Visible categories, sorted by their order, each filtered to its available items (by their order);
    /// then a trailing synthetic category for any uncategorized items. Empty categories are dropped.</summary>
    public static IReadOnlyList<CdnCategory> VisibleCategories(CdnMenu menu)
    {
        // Items are filtered and sorted inside each category before empty categories are dropped,
        // so a category whose items are all stop-listed disappears.
        var cats = menu.Categories
            .Where(c => c.Status is null or "" or "active")
            .Select(c => c with { Items = c.Items.Where(IsAvailable).OrderBy(i => i.SortOrder).ToList() })
            .Where(c => c.Items.Count > 0)
            .OrderBy(c => c.SortOrder)
            .ToList();
        var unsorted = menu.Uncategorized.Where(IsAvailable).ToList();
        // The trailing bucket has an empty id and name; it is added only when at least one
        // uncategorized item is available, and its items keep their menu order rather than being
        // sorted.
        if (unsorted.Count > 0) cats.Add(new CdnCategory { Id = "", Name = "", Items = unsorted });
        return cats;
    }

    // ---- lines ----------------------------------------------------------------------------------------

    /// <summary>Adds a configured item as a line, using the item's default choice when the caller gives none.
    /// Picking the exact same configuration as an existing line merges (qty += qty) instead of adding a
    /// duplicate: same product with the same modifications is one line.</summary>
    public static IReadOnlyList<TicketLine> Add(IReadOnlyList<TicketLine> lines, CdnMenuItem item,
        ItemChoice? choice = null, double qty = 1, Func<string>? lineId = null)
    {
        // With no choice given, the item's defaults are used, so a plain tap and an explicit
        // default selection build the same configuration and merge.
        var c = choice ?? ItemChoice.Defaults(item);
        var names = new Dictionary<string, string>();

        // Variants: one chosen option per group, with its price and name.
        var variants = new Dictionary<string, string>();
        var variantPrices = new Dictionary<string, double>();
        foreach (var (group, v) in c.Variants)
        {
            variants[group] = v.Id;
            // Prices and names are keyed by option id, not group; two groups that share an option
            // id overwrite each other here.
            variantPrices[v.Id] = v.Price;
            names[v.Id] = v.Name;
        }

        var addons = c.Addons.Select(a => a.Id).ToList();
        // ToDictionary throws on a repeated addon id, so a choice must not list the same addon
        // twice.
        var addonPrices = c.Addons.ToDictionary(a => a.Id, a => a.Price);
        foreach (var a in c.Addons) names[a.Id] = a.Name;

        // Groups with no chosen options are dropped, so an empty group and an absent group compare
        // equal in SameConfig.
        var modifiers = c.Modifiers.Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value.Select(o => o.Id).ToList());
        // Zero-priced options are left out, so a modifier that costs nothing has no price entry;
        // keys are "group:optionId", e.g. "sauce:bbq" -> 1.5.
        var modifierPrices = c.Modifiers.SelectMany(kv => kv.Value.Where(o => o.Price != 0)
            .Select(o => (key: kv.Key + ":" + o.Id, price: o.Price))).ToDictionary(x => x.key, x => x.price);
        foreach (var opt in c.Modifiers.Values.SelectMany(v => v)) names[opt.Id] = opt.Name;

        var line = new TicketLine
        {
            LineId = lineId?.Invoke() ?? SignalFile.RandomBase36(5),
            ItemId = item.Id,
            Name = item.Name,
            Quantity = qty,
            SoldByWeight = item.SoldByWeight ?? false,
            ItemPrice = item.Price,
            Variants = variants,
            VariantPrices = variantPrices,
            Addons = addons,
            AddonPrices = addonPrices,
            Modifiers = modifiers,
            ModifierPrices = modifierPrices,
            OptionNames = names,
        };

        // Merge into an existing line with the identical configuration (never a weighed one; never a companion).
        var same = lines.FirstOrDefault(l => !l.SoldByWeight && !l.IsCompanion && SameConfig(l, line));
        // Only the first matching line takes the added quantity; the new line built above is then
        // discarded, along with its generated id.
        return same is not null
            ? lines.Select(l => l == same ? l with { Quantity = l.Quantity + qty } : l).ToList()
            : [.. lines, line];
    }

    /// <summary>True when two lines are the same product with the same variants/addons/modifiers — the
    /// "same item + same modifications" rule <see cref="Add"/> merges on.</summary>
    private static bool SameConfig(TicketLine a, TicketLine b) =>
        a.ItemId == b.ItemId && a.Note == b.Note && a.Course == b.Course && a.GuestNo == b.GuestNo
        && Key(a.Variants) == Key(b.Variants)
        && string.Join(",", a.Addons.Order()) == string.Join(",", b.Addons.Order())
        && string.Join(";", a.Modifiers.OrderBy(k => k.Key).Select(kv => kv.Key + "=" + string.Join(",", kv.Value.Order())))
           == string.Join(";", b.Modifiers.OrderBy(k => k.Key).Select(kv => kv.Key + "=" + string.Join(",", kv.Value.Order())))
        && Key(a.ModifierPrefixes) == Key(b.ModifierPrefixes);

    /// <summary>
    /// Keys are sorted before joining, so two dictionaries with the same pairs in a different
    /// insertion order give the same key; e.g. {size=L, milk=oat} and {milk=oat, size=L} both
    /// become "milk=oat;size=L".
    /// </summary>
    private static string Key(IReadOnlyDictionary<string, string> d) =>
        string.Join(";", d.OrderBy(k => k.Key).Select(kv => kv.Key + "=" + kv.Value));

    /// <summary>Sets a line's quantity; 0 (or less) removes it.</summary>
    public static IReadOnlyList<TicketLine> SetQuantity(IReadOnlyList<TicketLine> lines, string lineId, double qty)
        => qty <= 0 ? lines.Where(l => l.LineId != lineId).ToList()
                    : lines.Select(l => l.LineId == lineId ? l with { Quantity = qty } : l).ToList();

    /// <summary>Sets a line's free-text note (trimmed; empty clears it).</summary>
    public static IReadOnlyList<TicketLine> SetNote(IReadOnlyList<TicketLine> lines, string lineId, string? note)
        => lines.Select(l => l.LineId == lineId
            ? l with { Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() } : l).ToList();

    /// <summary>The order total is the sum of line totals.</summary>
    public static double Total(IEnumerable<TicketLine> lines) => lines.Sum(l => l.LineTotal);

    /// <summary>The table's auto-applied service fee, as the shape orders carry, or null when it has none
    /// (nothing is written in that case).</summary>
    public static ServiceFee? TableServiceFee(TableCode? table)
        => table is { ServiceFeeEnabled: true }
            ? new ServiceFee { Enabled = true, Type = table.ServiceFeeType, Value = table.ServiceFeeValue }
            : null;

    /// <summary>Order creation body: id, line items, lifecycle status "new", timestamps, "qrCode" = the table's
    /// code id, optional notes/guests/serviceFee/tax/waiter. <c>createdVia: "pos"</c> marks origin.</summary>
    public static JsonObject CreatePayload(string orderId, IEnumerable<TicketLine> lines, string nowIso, string locale,
        TableCode? table, string? notes, int? guests, StaffIdentity? me,
        AddOnTaxRule? addOnTax = null, string currency = "GEL", TicketCharges? charges = null)
    {
        // Materialised once because the lines are read twice, for the items array and again for
        // the subtotal.
        var ls = lines as IReadOnlyCollection<TicketLine> ?? [.. lines];
        var body = new JsonObject
        {
            ["orderId"] = orderId,
            ["items"] = new JsonArray([.. ls.Select(l => (JsonNode)l.ToOrderItemJson())]),
            ["createdAt"] = nowIso,
            ["updatedAt"] = nowIso,
            ["placedAt"] = nowIso,
            ["status"] = "new",
            ["orderType"] = "dine-in",
            ["interfaceLanguage"] = locale,
            ["createdVia"] = "pos",
        };
        if (table is not null) body["qrCode"] = table.Id;
        // Whitespace-only notes are not written; non-empty notes are stored trimmed.
        if (notes?.Trim() is { Length: > 0 } n) body["notes"] = n;
        if (guests is int g) body["guests"] = g;
        // One fee field: the given charges' fee when provided, else the table's auto-applied service fee.
        // Null when neither applies — nothing written either way.
        var fee = charges is not null ? charges.Fee : TableServiceFee(table);
        if (fee is not null)
            body["serviceFee"] = new JsonObject { ["enabled"] = true, ["type"] = fee.Type, ["value"] = fee.Value };
        // Add-on tax amount — one value from one formula.
        if (addOnTax is not null)
        {
            // The service charge is computed on the subtotal after the check discount, rounded to
            // two places, so the tax sees the same fee base the bill does; e.g. subtotal 50.00 and
            // discount 5.00 give a base of 45.00.
            var subtotal = Ticket.Subtotal(ls);
            var discount = charges?.CheckDiscount ?? 0;
            var amount = AddOnTax.OfRule(addOnTax, subtotal, discount,
                Ticket.ServiceCharge(BillMoney.Round2(subtotal - discount), fee), currency);
            // No tax field is written when the rule yields no amount.
            if (amount is not null) body["tax"] = amount.Stamp();
        }
        if (me is not null)
            body["waiter"] = new JsonObject { ["sub"] = me.Sub, ["name"] = me.Name, ["assignedAt"] = nowIso, ["source"] = "pos" };
        return body;
    }

    /// <summary>A fresh order id (12 base-36 characters).</summary>
    public static string NewOrderId() => SignalFile.RandomBase36(12);

    // ---- the send -------------------------------------------------------------------------------------

    /// <summary>Submits the check as ONE order: a brand-new order carries every line and is created once;
    /// sends to an existing order append the given lines one by one, stopping at the first failure.</summary>
    public static async Task<(string OrderId, SignalResult Result)> SubmitAsync(OrderActionsRepository actions,
        string domainFolder, string locationId, IReadOnlyList<TicketLine> lines, string? existingOrderId,
        Func<string, JsonObject> createBody, CancellationToken ct = default)
    {
        if (existingOrderId is null)
        {
            var orderId = NewOrderId();
            // The create body is built only after the id exists, so the body's orderId and the id
            // passed to the repository are the same value.
            var result = await actions.CreateOrderAsync(domainFolder, orderId, createBody(orderId), locationId, ct).ConfigureAwait(false);
            return (orderId, result);
        }

        var results = new List<SignalResult>();
        // Lines are appended in order and the loop stops at the first failure, so lines before it
        // stay on the order and later ones are not sent.
        foreach (var line in lines)
        {
            // Appended lines go through the same JSON shape as created orders' items.
            var r = await actions.AppendItemJsonAsync(domainFolder, existingOrderId, line.ToOrderItemJson(), ct).ConfigureAwait(false);
            results.Add(r);
            if (!r.Success) break;
        }
        // The returned id is the existing one even on failure, so a retry appends to the same
        // order; a retry with the same lines re-sends any that already succeeded.
        return (existingOrderId, SignalResults.Worst(results));
    }

    /// <summary>Maps a ticket line onto the <see cref="OrderItem"/> shape (variants/modifiers in their own fields,
    /// flat addons).</summary>
    public static OrderItem ToOrderItem(TicketLine l) => new()
    {
        LineId = l.LineId,
        ItemId = l.ItemId,
        ItemName = l.Name,
        Quantity = l.Quantity,
        ItemPrice = l.ItemPrice,
        TotalPrice = l.LineTotal,
        WorkflowStatus = l.WorkflowStatus,
        SoldByWeight = l.SoldByWeight ? true : null,
        Note = l.Note,
        Course = l.Course,
        Held = l.Held ? true : null,
        GuestNo = l.GuestNo,
        VariantId = l.VariantId,
        Variants = l.Variants.Count > 0 ? new Dictionary<string, string>(l.Variants) : null,
        Addons = l.Addons.Count > 0 ? [.. l.Addons] : null,
        Modifiers = l.Modifiers.Count > 0 ? l.Modifiers.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()) : null,
        ModifierPrices = l.ModifierPrices.Count > 0 ? new Dictionary<string, double>(l.ModifierPrices) : null,
        ModifierPrefixes = l.ModifierPrefixes.Count > 0 ? new Dictionary<string, string>(l.ModifierPrefixes) : null,
        InputValues = l.InputValues.Count > 0 ? [.. l.InputValues] : null,
        ParentLineId = l.IsCompanion ? l.ParentLineId : null,
    };
}
