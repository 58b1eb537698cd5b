using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Hall;
using Garvora.Pos.Money;
using static Garvora.Pos.Money.MoneyApi;

namespace Garvora.Pos.Catalog;

/// <summary>PIN-gated editing of one catalog item's name and price: the payload
/// parsing and the typed outcomes, kept apart from the client that posts. It holds
/// no credential; the operator's ticket is passed per call.</summary>
public static class PosItemEdit
{
    /// <summary>The form's entry payload: the item's editable parameters. A payload
    /// without an <c>item</c> object is a failure.</summary>
    public static ItemEditOutcome ParseForm(JsonObject root)
    {
        // Missing name falls back to empty text and missing prices to zero, but overridePrice
        // stays null so "no override" differs from an override of zero.
        if (root["item"] is not JsonObject item) return new ItemEditOutcome.Failed();
        return new ItemEditOutcome.Form(new ItemEditForm(
            Content(item["name"]) ?? "",
            Flag(item, "nameIsTranslation"),
            Content(item["scope"]) == "location",
            Num(item, "price") ?? 0,
            Num(item, "basePrice") ?? 0,
            Flag(item, "hasOwnPrice"),
            Num(root, "overridePrice")));
    }

    /// <summary>A save's payload: the saved name, price and the list of changes.</summary>
    public static ItemEditOutcome ParseSaved(JsonObject root)
    {
        var name = Content(root["name"]);
        // Both name and a numeric price must be present, otherwise the save counts as failed even
        // if the server accepted it.
        if (name is null || Num(root, "price") is not { } price) return new ItemEditOutcome.Failed();
        // A missing or non-array changes field yields an empty list, and non-string entries are
        // dropped rather than failing the parse.
        var changes = (root["changes"] as JsonArray ?? new JsonArray())
            .Select(Content).OfType<string>().ToList();
        return new ItemEditOutcome.Saved(name, price, changes);
    }

    /// <summary>A refusal's error code onto the view's beat. An unknown code is
    /// <c>NotFound</c> on a 404 and <c>Failed</c> otherwise.</summary>
    public static ItemEditOutcome RefusalOf(int status, string error) => (error, status) switch
    {
        ("pin_required", _) => new ItemEditOutcome.PinRequired(),
        ("pin_rejected", _) => new ItemEditOutcome.PinRejected(),
        ("pin_no_right", _) => new ItemEditOutcome.PinNoRight(),
        ("forbidden", _) => new ItemEditOutcome.Forbidden(),
        ("bad-price" or "no-change" or "empty-name", _) => new ItemEditOutcome.Refused(error),
        (_, 404) => new ItemEditOutcome.NotFound(),
        _ => new ItemEditOutcome.Failed(),
    };

    /// <summary>The saved item's new name and price placed onto the catalogue the
    /// station already holds. Every other item, category and field is returned as is.</summary>
    public static CdnMenu PatchMenu(CdnMenu menu, string itemId, string name, double price)
    {
        // Every item whose id matches is patched, in each category and in the uncategorized list,
        // so an item listed twice is updated everywhere.
        List<CdnMenuItem> Patch(IEnumerable<CdnMenuItem> items) =>
            items.Select(i => i.Id == itemId ? i with { Name = name, Price = price } : i).ToList();
        return menu with
        {
            Categories = menu.Categories.Select(c => c with { Items = Patch(c.Items) }).ToList(),
            Uncategorized = Patch(menu.Uncategorized),
        };
    }

    /// <summary>
    /// A present key holding a non-number, such as a quoted price, reads as absent instead of
    /// throwing.
    /// </summary>
    private static double? Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : (double?)null;

    /// <summary>
    /// A flag is true only for a JSON true; a missing key, null or a string reads as false.
    /// </summary>
    private static bool Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
}

/// <summary>
/// The client for the owner's item-edit endpoint. Every call carries the owner id,
/// branch, item and locale; a <i>preview</i> reads the item's parameters, a
/// <i>save</i> writes them. A refusal is surfaced as the typed outcome, never retried.
/// </summary>
public sealed class PosItemEditClient(MoneyPost post)
{
    private const string Path = "/admin/tsd/catalog/item-edit";

    /// <summary>Read the item's editable parameters — no write. When a PIN is
    /// required the result is <c>PinRequired</c>, not a failure; the caller then asks
    /// for the PIN and calls this again with the <paramref name="ticket"/>.</summary>
    public Task<ItemEditOutcome> PreviewAsync(string ownerId, string locationId, string itemId,
        string locale, string ticket, CancellationToken ct = default)
    {
        var body = Base(ownerId, locationId, itemId, locale, ticket);
        // The preview flag marks the call as a read, so the same endpoint returns the form payload
        // instead of saving.
        body["preview"] = true;
        return CallAsync(body, PosItemEdit.ParseForm, ct);
    }

    /// <summary>Apply the owner's new name and price (or reset the price to base).
    /// A refusal is a beat, named by its code.</summary>
    public Task<ItemEditOutcome> SaveAsync(string ownerId, string locationId, string itemId,
        string locale, ItemEditDraft draft, string ticket, CancellationToken ct = default)
    {
        var body = Base(ownerId, locationId, itemId, locale, ticket);
        body["name"] = draft.Name;
        body["price"] = draft.Price;
        body["resetToBase"] = draft.ResetToBase;
        return CallAsync(body, PosItemEdit.ParseSaved, ct);
    }

    private static JsonObject Base(string ownerId, string locationId, string itemId, string locale,
        string ticket)
    {
        var body = new JsonObject
        {
            ["userId"] = ownerId, ["locationId"] = locationId, ["itemId"] = itemId, ["locale"] = locale,
        };
        // A blank or whitespace ticket leaves operatorTicket out entirely, so the server sees no
        // PIN attempt and can answer pin_required rather than pin_rejected.
        if (!string.IsNullOrWhiteSpace(ticket))
            body["operatorTicket"] = ticket;
        return body;
    }

    private async Task<ItemEditOutcome> CallAsync(JsonObject body,
        Func<JsonObject, ItemEditOutcome> parse, CancellationToken ct)
    {
        // Only StaffApiException becomes a typed outcome; any other exception, including
        // cancellation, propagates to the caller.
        try { return parse(await post(Path, body, ct).ConfigureAwait(false)); }
        catch (StaffApiException ex) { return PosItemEdit.RefusalOf(ex.Status, ex.ErrorCode); }
    }
}
