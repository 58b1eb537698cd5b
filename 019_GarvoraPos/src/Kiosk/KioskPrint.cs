using Garvora.Orders.Kiosk;
using Garvora.Pos.Money;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// A kiosk-placed order to print on the till's printers — the `cassa` order-number label and
/// guest receipt. Distinct from <see cref="KioskOrder"/>, which is the kiosk-sync upload DTO;
/// this one carries exactly what <see cref="KioskPrintJobs"/> needs to build the two jobs.
/// </summary>
/// <param name="OrderId">The order code (the kiosk idempotency key) — the receipt's
/// `@{Order.Code}` and both jobs' trace id.</param>
/// <param name="OrderNumber">The daily order number the guests call out, or <c>null</c> when
/// none was issued.</param>
/// <param name="LocationName">The location heading.</param>
/// <param name="Items">The lines the order prints (empty when none).</param>
/// <param name="ServiceFee">Service fee (0 when none).</param>
/// <param name="Packaging">Packaging charge (0 when none).</param>
/// <param name="Tip">Tip (0 when none).</param>
/// <param name="Total">Order total.</param>
/// <param name="Currency">ISO 4217 code (the till's, when none of its own is given).</param>
/// <param name="PaidAtKiosk">Whether the order is past its cash step.</param>
/// <param name="Language">BCP 47 string for the receipt's keyword labels; <c>null</c> = the
/// builder's default.</param>
public sealed record KioskPrintOrder(
    string OrderId,
    string? OrderNumber = null,
    string LocationName = "",
    IReadOnlyList<KioskPrintItem>? Items = null,
    double ServiceFee = 0,
    double Packaging = 0,
    double Tip = 0,
    double Total = 0,
    string Currency = "",
    bool PaidAtKiosk = false,
    string? Language = null)
{
    /// <summary>Adapts a sales receipt — the same receipt model the sales print uses.</summary>
    public static KioskPrintOrder FromReceipt(Receipt rc, string orderId, string locationName, string currency, string? language) =>
        new(orderId, rc.OrderNumber, locationName,
            [.. rc.Items.Select(i => new KioskPrintItem(i.Name, i.Qty, i.LineTotal, i.Options))],
            rc.ServiceFee, 0, rc.Tip, rc.Total,
            string.IsNullOrWhiteSpace(rc.Currency) ? currency : rc.Currency,
            PaidAtKiosk: true, language);

    /// <summary>The items, <see cref="Items"/> never null.</summary>
    public IReadOnlyList<KioskPrintItem> Lines => Items ?? [];
}

/// <summary>
/// The kiosk-print printer assignments — which printer id takes each output. Either may be
/// absent, in which case the output is inert (`no_printer`).
/// </summary>
/// <param name="OrderNumberPrinterId">The printer that collects the `cassa` order-number
/// label; <c>null</c>/blank = kiosk-print inert.</param>
/// <param name="GuestReceiptPrinterId">The printer that takes the guest receipt;
/// <c>null</c>/blank = inert.</param>
public sealed record KioskPrintBindings(string? OrderNumberPrinterId = null, string? GuestReceiptPrinterId = null)
{
    /// <summary>The printer for one output, or <c>null</c> when unbound (the output is inert).</summary>
    public string? PrinterFor(KioskOutputKind kind)
    {
        // A kind other than the two outputs gets no printer, even when both ids are set.
        string? raw = kind == KioskOutputKind.OrderNumber
            ? OrderNumberPrinterId
            : kind == KioskOutputKind.GuestReceipt ? GuestReceiptPrinterId : null;

        // Trimming makes a whitespace-only id count as unbound, and " p1 " resolves to "p1".
        string? id = raw?.Trim();
        // Null stands for "unbound", which the caller treats as inert rather than as an error.
        return string.IsNullOrEmpty(id) ? null : id;
    }
}

/// <summary>
/// One device the bridge knows about — an entry of a bridge `devices` reply, as the
/// provisioning screen needs it. This is the pure projection from the wire JSON
/// (`role` only on printers).
/// </summary>
public sealed record KioskBridgeDevice(string Id, string Name = "", string Kind = "", string Role = "")
{
    /// <summary>The printer kind token.</summary>
    public const string KindPrinter = "printer";

    /// <summary>The receipt printer role token.</summary>
    public const string RoleReceiptPrinter = "receipt_printer";

    /// <summary>The kitchen printer role token.</summary>
    public const string RoleKitchenPrinter = "kitchen_printer";

    /// <summary>Projects a bridge `devices` reply body into devices — entries without an id
    /// are skipped; a missing/odd `devices` value yields none.</summary>
    public static IReadOnlyList<KioskBridgeDevice> FromDevicesReply(JsonNode reply)
    {
        List<KioskBridgeDevice> result = [];
        // A reply that is not an object, or whose `devices` is missing or not an array, ends up
        // null here.
        JsonArray? arr = (reply as JsonObject)?["devices"] as JsonArray;
        // The caller gets an empty list, never null, so it needs no null check.
        if (arr is null) return result;

        // OfType drops null slots and non-object entries such as strings or nested arrays, so a
        // mixed array cannot throw here.
        foreach (JsonObject dev in arr.OfType<JsonObject>())
        {
            // A numeric id such as 5 reads as "", not "5", so that entry is skipped just like one
            // with no id. Only a JSON string counts.
            string id = Text(dev["id"]);
            if (id.Length == 0) continue;
            // Name, kind and role fall back to "" when absent or not strings. Non-printer entries
            // carry no `role`, so theirs is "".
            result.Add(new KioskBridgeDevice(id, Text(dev["name"]), Text(dev["kind"]), Text(dev["role"])));
        }
        return result;
    }

    /// <summary>Reads a JSON string scalar, trimmed; "" when absent or not a string.</summary>
    private static string Text(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>().Trim()
            : "";
}
