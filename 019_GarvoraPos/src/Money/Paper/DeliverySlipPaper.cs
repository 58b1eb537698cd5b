using System.Globalization;
using System.Text.RegularExpressions;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money.Paper;

/// <summary>
/// One line of the delivery slip: name + qty only, no price.
/// </summary>
public sealed record DeliverySlipLine(string Name, double Qty);

/// <summary>
/// Everything the delivery slip prints, assembled by the caller. All optional
/// fields are nullable: absent/empty means the row is simply not printed.
/// </summary>
public sealed record DeliverySlipData(
    string OrderNumber, string Channel, DateTimeOffset At, string Total,
    string Lang, IReadOnlyList<DeliverySlipLine> Lines)
{
    /// <summary>Location name, printed as the first subtitle line.</summary>
    public string? LocationName { get; init; }
    /// <summary>Ready-by time; printed as HH:mm, with the date when it falls on another day than <see cref="At"/>.</summary>
    public DateTimeOffset? ReadyBy { get; init; }
    /// <summary>Time zone id of the point; absent or unknown → machine-local.</summary>
    public string? TimeZone { get; init; }
    public string? Address { get; init; }
    public string? Entrance { get; init; }
    public string? Floor { get; init; }
    public string? Apartment { get; init; }
    /// <summary>Keypad code, printed verbatim.</summary>
    public string? DoorCode { get; init; }
    public string? Phone { get; init; }
    public string? CustomerName { get; init; }
    /// <summary>Courier note.</summary>
    public string? Comment { get; init; }
    /// <summary>Display-only fee row; it is not added to Total.</summary>
    public string? DeliveryFee { get; init; }
    /// <summary>Paid → the "paid" total row and no payment/change rows; unpaid → "to pay".</summary>
    public bool Paid { get; init; }
    /// <summary>cash | card-on-delivery | online; anything else → no payment row.</summary>
    public string? PayMethod { get; init; }
    /// <summary>The amount the customer pays with; printed above the change.</summary>
    public string? ChangeFrom { get; init; }
    /// <summary>Pre-composed change text.</summary>
    public string? Change { get; init; }
    /// <summary>Route link printed as a QR code on delivery slips.</summary>
    public string? RouteUrl { get; init; }
}

/// <summary>
/// The delivery slip: header #{n} + location + type (+ ready-by); address,
/// access, phone, customer and comment rows; the cart lines; the payment
/// totals; and a QR code with the driving route for deliveries.
/// </summary>
public static partial class DeliverySlipPaper
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
    /// <summary>
    /// Any run of whitespace, including line breaks, becomes one space, so a value always prints as
    /// a single row. Null becomes "".
    /// </summary>
    private static string Clean(string? s) => Spaces().Replace(s ?? "", " ").Trim();
    /// <summary>The order number without a leading "#" (the title adds one).</summary>
    public static string Number(string? n) => (n ?? "").Trim().TrimStart('#');

    private static TimeZoneInfo Zone(string? tz)
    {
        try
        {
            // A blank id means machine-local. Any other id is looked up, and an unknown or invalid
            // one throws and is caught below.
            return string.IsNullOrWhiteSpace(tz) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(tz);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>"HH:mm" in the point's time zone, or "dd.MM HH:mm" when the ready-by day differs from the order's day; "" without a ready-by time.</summary>
    public static string ReadyByText(DateTimeOffset? readyBy, DateTimeOffset at, string? timeZone)
    {
        if (readyBy is not { } n) return "";
        var zone = Zone(timeZone);
        // A null ready-by yields an empty string, so ToInput prints no ready-by part in the
        // subtitle.
        var r = TimeZoneInfo.ConvertTime(n, zone);
        var now = TimeZoneInfo.ConvertTime(at, zone);
        var hm = r.ToString("HH:mm", CultureInfo.InvariantCulture);
        var rDay = r.ToString("dd.MM", CultureInfo.InvariantCulture);
        // Both times are compared in the point's zone, so an order at 23:50 that is ready by 00:20
        // prints the day and month before the time.
        return now.ToString("dd.MM", CultureInfo.InvariantCulture) == rDay ? hm : $"{rDay} {hm}";
    }

    /// <summary>"entrance 3 · floor 12 · apartment 56 · code 14" — only the parts that are present.</summary>
    public static string AccessLine(DeliverySlipData d, IReadOnlyDictionary<string, string> l)
    {
        var parts = new[]
        {
            Clean(d.Entrance) is { Length: > 0 } e ? $"{l["entrance"]} {e}" : "",
            Clean(d.Floor) is { Length: > 0 } f ? $"{l["floor"]} {f}" : "",
            Clean(d.Apartment) is { Length: > 0 } a ? $"{l["apartment"]} {a}" : "",
            Clean(d.DoorCode) is { Length: > 0 } c ? $"{l["doorCode"]} {c}" : "",
        }.Where(x => x.Length > 0);
        // The parts always come in the order entrance, floor, apartment, code. With none present
        // the result is "".
        return string.Join(" · ", parts);
    }
    /// <summary>
    /// Matching is exact and case-sensitive. Any other value gives "", which suppresses the payment
    /// row.
    /// </summary>
    private static string PayText(string? m, IReadOnlyDictionary<string, string> l) => m switch
    {
        "cash" => l["payCash"], "card-on-delivery" => l["payCard"], "online" => l["payOnline"], _ => ""
    };

    /// <summary>The items and route blocks; both on without a source.</summary>
    public static (bool Items, bool Route) Blocks(PrintDocApplied? ap)
        => (ap?.Block("items", true) ?? true, ap?.Block("route", true) ?? true);

    /// <summary>Structure only: title, subtitle, rows, totals, QR and footer, with resolved texts.</summary>
    public static PaperInput ToInput(DeliverySlipData d, (bool Items, bool Route) blocks)
    {
        var t = PaperTexts.For(PaperTexts.Delivery, d.Lang);
        var ready = ReadyByText(d.ReadyBy, d.At, d.TimeZone);
        // Only the exact value "pickup" gets the pickup label. Any other channel prints the
        // delivery label.
        var sub = new[] { Clean(d.LocationName), d.Channel == "pickup" ? t["slipPickup"] : t["slipDelivery"], ready is { Length: > 0 } r ? $"{t["readyBy"]} {r}" : "" }.Where(x => x.Length > 0);
        var items = new List<PaperItem> { };
        void Add(string label, string? value)
        {
            var v = Clean(value);
            // Empty or whitespace-only values add no row.
            if (v.Length > 0) items.Add(new(label + ": " + v, "", null, null));
        }
        // The address and access rows appear only when the channel is exactly "delivery".
        if (d.Channel == "delivery") Add(t["address"], d.Address);
        if (d.Channel == "delivery" && AccessLine(d, t) is { Length: > 0 } acc) items.Add(new(acc, "", null, null));
        Add(t["phone"], d.Phone);
        Add(t["customer"], d.CustomerName);
        Add(t["comment"], d.Comment);
        // Lines with blank names are dropped before both the count and the rows.
        var lines = d.Lines.Where(x => Clean(x.Name).Length > 0).ToList();
        if (blocks.Items && lines.Count > 0) // items block off: the cart lines are not drawn, the other rows stay.
        {
            // The header count sums the raw quantities, so 0.5 and 2 give 2.5, not the rounded row
            // values.
            var n = lines.Sum(x => x.Qty);
            items.Add(new(t["items"].Replace("{n}", PaperNum.Js(n), StringComparison.Ordinal), "", null, null));
            // Each row's quantity is rounded half away from zero and is never below 1, so 2.5
            // prints 3, 0.4 prints 1 and 0 prints 1.
            foreach (var x in lines) items.Add(new(Clean(x.Name), "", Math.Max(1, Math.Round(x.Qty == 0 ? 1 : x.Qty, MidpointRounding.AwayFromZero)), null));
        }
        // The delivery fee row is display-only; the total row is printed as given.

        List<PaperTotal> totals = [];
        if (Clean(d.DeliveryFee) is { Length: > 0 } fee) totals.Add(new(t["deliveryFee"], fee, false, false));
        // The total row is always added, even when Total is blank.
        totals.Add(new(d.Paid ? t["paid"] : t["toPay"], Clean(d.Total), true, true));
        // When paid, the payment method, pay-with amount and change are never printed.
        if (!d.Paid)
        {
            if (PayText(d.PayMethod, t) is { Length: > 0 } pay) totals.Add(new(t["payment"], pay, false, false));
            if (Clean(d.ChangeFrom) is { Length: > 0 } from) totals.Add(new(t["changeFrom"], from, false, false));
            if (Clean(d.Change) is { Length: > 0 } ch) totals.Add(new(t["change"], ch, false, false));
        }
        // A blank URL counts as absent. The footer caption depends on this value, so it never
        // prints without the QR.
        var qr = blocks.Route && d.Channel == "delivery" && !string.IsNullOrEmpty(d.RouteUrl) ? d.RouteUrl : null; // route block off: no QR and no caption.
        return new()
        {
            Title = "#" + Number(d.OrderNumber),
            Subtitle = string.Join("\n", sub),
            Items = items,
            Totals = totals,
            Qr = qr,
            Footer = qr is null ? null : t["routeCaption"],
        };
    }
    /// <summary>Builds the printable slip with the applied document settings.</summary>
    public static PrintDocument Build(DeliverySlipData d, PrintDocApplied ap) => ToInput(d, Blocks(ap)).Build(ap, true, null);
    /// <summary>Driving route to the coordinates (Yandex or Google Maps); null for missing, out-of-range or zero coordinates.</summary>
    public static string? RouteUrl(double? lat, double? lng, bool yandex)
        => lat is not { } la || lng is not { } ln || double.IsNaN(la) || double.IsNaN(ln) || Math.Abs(la) > 90 || Math.Abs(ln) > 180 || (la == 0 && ln == 0) ? null
            : yandex ? "https://yandex.ru/maps/?rtext=~" + la.ToString("F6", CultureInfo.InvariantCulture) + "," + ln.ToString("F6", CultureInfo.InvariantCulture) + "&rtt=auto"
            : "https://www.google.com/maps/dir/?api=1&destination=" + Math.Round(la, 6).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(ln, 6).ToString(CultureInfo.InvariantCulture) + "&travelmode=driving";
}
